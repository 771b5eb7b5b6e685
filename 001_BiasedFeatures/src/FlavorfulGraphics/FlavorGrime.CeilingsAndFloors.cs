/*
 * Adds grime to one dungeon tile. Roof, Drips, Waters and Cracks are enumerators that share the
 * same stepping pattern: each yields null whenever SliceUp returns true, so a caller stepping them
 * can spread the work over frames. Each also probes the scene with raycasts against SurfaceMask or
 * FloorMask and adds geometry through the shared _pile, keyed by a material taken from the
 * Supplies that Supply returns for the collider that was hit. Roof picks one ceiling feature per
 * grid point and, for openings and tears, drops rubble through Chunks. Cracks finds the floor kind
 * with FloorOf, places pieces through FloorPiece and FloorUnder, and scatters Debris beside each
 * piece.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics;

/// <summary>Grime for the dungeon: damaged ceilings, stalactites, algae in water, worn floor
/// pieces and rubble.</summary>
internal sealed partial class FlavorGrime
{
    /// <summary>Damage overhead: seams, openings, tears and tiling hollows in the ceilings above
    /// the tile, with debris hanging below or lying on the floor.</summary>
    private IEnumerator Roof(Tile tile, Bounds bounds, System.Random random, List<GameObject> made, QualityPlan plan)
    {
        // The whole pass is gated by one feature flag and needs the shared pile; without either,
        // nothing is placed.
        if (!FlavorFeatures.Has(FlavorFeature.RoofDamage)) yield break;
        if (_pile == null) yield break;
        var down = Vector3.down;
        // Probes start 1.2m above the bottom of the tile bounds, so the upward rays begin inside
        // the room rather than under its floor.
        var level = bounds.min.y + 1.2f;
        // Ceilings are sampled on a 3m grid, each point jittered within its cell.
        for (float cx = bounds.min.x + 1.5f; cx < bounds.max.x; cx += 3f)
            for (float cz = bounds.min.z + 1.5f; cz < bounds.max.z; cz += 3f)
            {
                // Checked once per grid point, before any random draw, so pausing does not change
                // the sequence of random numbers.
                if (SliceUp()) yield return null;
                if (random.NextDouble() < 0.33) continue; // a third of the grid stays untouched
                _stage = "Roof aim";
                // Jitter of ±1.2m around a cell centre 1.5m into a 3m cell keeps each point inside
                // its own cell, 0.3m clear of its neighbours.
                var point = new Vector3(cx + Range(random, -1.2f, 1.2f), level, cz + Range(random, -1.2f, 1.2f));
                // The 0.2m sphere rejects start points embedded in geometry, and the upward ray
                // has to find a surface within 14m.
                if (Physics.CheckSphere(point, 0.2f, SurfaceMask, QueryTriggerInteraction.Ignore)
                    || !Physics.Raycast(point, Vector3.up, out var hit, 14f, SurfaceMask,
                        QueryTriggerInteraction.Ignore)) continue; // open sky above, or inside structure
                // A normal.y above -0.8 means the surface tilts more than about 37° from facing
                // straight down, so walls and slopes are skipped. Hits that Fixed rejects for this
                // tile are skipped too.
                if (hit.normal.y > -0.8f || !Fixed(hit, tile)) continue;
                _stage = "Roof supply";
                var supplies = Supply(hit.collider);
                // One roll picks the feature: below 0.3 a crack (30%), up to 0.45 an opening
                // (15%), up to 0.57 a tear (12%), up to 0.66 a tiling hollow (9%), and the
                // remaining 34% places nothing.
                var feature = random.NextDouble();
                // _stage is set before each step, so its last value names the step in progress;
                // "Roof other" covers tears, tiling and the empty case alike.
                _stage = feature < 0.3 ? "Roof crack"
                    : feature < 0.45 ? "Roof opening" : "Roof other";
                if (feature < 0.3)
                {
                    // A disabled sub-feature skips this grid point entirely; the roll is not
                    // passed on to another feature.
                    if (!FlavorFeatures.Has(FlavorFeature.RoofCracks)) continue;
                    // A seam in the ceiling, running off across the tile in a random direction.
                    var length = Range(random, 4f, 7f);
                    // The heading is drawn in radians, and cos/sin turn it into a unit vector on
                    // the horizontal plane.
                    var direction = Range(random, 0f, 2f * Mathf.PI);
                    Crack(hit.point, down,
                        new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)),
                        length, Range(random, 0.05f, 0.1f), 0.8f, Range(random, 0.04f, 0.07f),
                        0.06f, supplies, random);
                }
                else if (feature < 0.45)
                {
                    if (!FlavorFeatures.Has(FlavorFeature.RoofOpenings)) continue;
                    // An opening through the ceiling, with cracks radiating from it.
                    var diameter = Range(random, 1.5f, 2.8f);
                    // The radius passed is half the diameter, for example 1.0m for a 2.0m opening.
                    // Radiating cracks, shards and rubble follow only when Opening reports
                    // success.
                    if (Opening(hit.point, down, diameter * 0.5f, supplies, random))
                    {
                        Radiate(hit.point, down, diameter, supplies, random);
                        // Shards hanging down around the opening
                        if (supplies.Trash != null && supplies.Trash.Length > 1)
                            for (var n = random.Next(1, 3); n > 0; n--)
                            {
                                // Shards spread over a 1m square centred on the opening.
                                var offset = hit.point + new Vector3(Range(random, -0.5f, 0.5f), 0f,
                                        Range(random, -0.5f, 0.5f));
                                if (!Ground(offset, down, out var at)) continue;
                                // The drawn length is capped by the room below minus Headroom.
                                // With 1.5m of clearance after Headroom, a roll of 2.0 becomes
                                // 1.5; a shard shorter than 0.3m is dropped.
                                var height = Mathf.Min(Range(random, 0.8f, 2.2f), Clearance(at, down) - Headroom);
                                if (height < 0.3f) continue;
                                // Tilt is straight down plus a small horizontal jitter,
                                // renormalised so that shards lean only slightly.
                                var tilt = (down + new Vector3(Range(random, -0.15f, 0.15f), 0f,
                                    Range(random, -0.15f, 0.15f))).normalized;
                                // Next(0, 2) gives index 0 or 1, which is why at least two trash
                                // materials are required above.
                                _pile.For(supplies.Trash[random.Next(0, 2)])
                                    .AddShard(at, tilt, height, Range(random, 0.008f, 0.02f), random);
                            }
                        // The floor under the opening must lie within 16m, face mostly up
                        // (normal.y above 0.8) and pass Fixed for this tile before rubble is
                        // added.
                        if (Physics.Raycast(hit.point, Vector3.down, out var floor, 16f, SurfaceMask,
                            QueryTriggerInteraction.Ignore) && floor.normal.y > 0.8f && Fixed(floor, tile))
                            Chunks(floor.collider, floor.point, random, plan);
                    }
                }
                else if (feature < 0.57)
                {
                    if (!FlavorFeatures.Has(FlavorFeature.RoofTears)) continue;
                    // A sagging tear: the ceiling hollowed and peeling down around its centre
                    var diameter = Range(random, 1.8f, 3.6f);
                    // Both sizes scale with the diameter. For a 3m tear, the first is 1.5 and the
                    // second lies between 1.14 and 1.5.
                    if (Hollow(hit.point, down, diameter * 0.5f, diameter * Range(random, 0.38f, 0.5f),
                        true, 1.8f, supplies, random))
                    {
                        Radiate(hit.point, down, diameter, supplies, random);
                        // More and shorter shards, spread wider than under an opening
                        if (supplies.Trash != null && supplies.Trash.Length > 1)
                            for (var n = random.Next(4, 9); n > 0; n--)
                            {
                                // The unit square is scaled by 0.35 of the diameter; for a 3m
                                // tear, shards land within ±1.05m of the centre.
                                var offset = hit.point + new Vector3(Range(random, -1f, 1f), 0f,
                                        Range(random, -1f, 1f)) * (diameter * 0.35f);
                                if (!Ground(offset, down, out var at)) continue;
                                var height = Mathf.Min(Range(random, 0.4f, 1.3f), Clearance(at, down) - Headroom);
                                if (height < 0.2f) continue;
                                var tilt = (down + new Vector3(Range(random, -0.35f, 0.35f), 0f,
                                    Range(random, -0.35f, 0.35f))).normalized;
                                // Tears use only the second trash material, yet still require two
                                // to be present.
                                _pile.For(supplies.Trash[1])
                                    .AddShard(at, tilt, height, Range(random, 0.012f, 0.022f), random);
                            }
                        if (Physics.Raycast(hit.point, Vector3.down, out var floor, 16f, SurfaceMask,
                            QueryTriggerInteraction.Ignore) && floor.normal.y > 0.8f && Fixed(floor, tile))
                            Chunks(floor.collider, floor.point, random, plan);
                    }
                }
                else if (feature < 0.66)
                {
                    if (!FlavorFeatures.Has(FlavorFeature.RoofTiling)) continue;
                    // A shallow hollow where ceiling tiles have come away
                    var diameter = Range(random, 1.1f, 2f);
                    // The result of Hollow is ignored here, so slabs can be placed even if no
                    // hollow was made.
                    Hollow(hit.point, down, diameter * 0.4f, diameter * Range(random, 0.3f, 0.4f),
                        true, 0.8f, supplies, random);
                    if (supplies.Dirt != null)
                        for (var n = random.Next(1, 4); n > 0; n--)
                        {
                            // loose slabs hanging tilted below the hollow
                            var offset = hit.point + new Vector3(Range(random, -0.8f, 0.8f), 0f,
                                Range(random, -0.8f, 0.8f));
                            if (!Ground(offset, down, out var at)) continue;
                            // A slab needs at least 0.45m of room below it after Headroom; its
                            // height is not clamped, so the slab is simply skipped.
                            if (Clearance(at, down) - Headroom < 0.45f) continue;
                            // A random horizontal heading that the slab leans along; side is
                            // perpendicular to it on the horizontal plane.
                            var falling = new Vector3(Range(random, -1f, 1f), 0f, Range(random, -1f, 1f)).normalized;
                            var side = Vector3.Cross(falling, Vector3.up).normalized;
                            // The slab face points mostly down and is tipped sideways by 0.3 to
                            // 0.7 of the side vector before normalising.
                            var face = (down * 0.8f + side * Range(random, 0.3f, 0.7f)).normalized;
                            var size = new Vector3(Range(random, 0.22f, 0.32f), 0.01f, Range(random, 0.22f, 0.32f));
                            var rotation = Quaternion.LookRotation(face, Vector3.Cross(face, falling));
                            // The slab is pushed out along its face by its own z size, so it hangs
                            // clear of the surface it came from.
                            _pile.For(supplies.Dirt).AddSlab(at + face * size.z, rotation, size, 0.15f, random);
                        }
                }
            }

        yield break;
    }

    /// <summary>
    /// Hangs stalactites from downward-facing ceilings above random points in the tile. Patches
    /// follow Perlin noise, and wall-side ceilings get clusters while open mid-ceiling gets sparse
    /// single columns.
    /// </summary>
    private IEnumerator Drips(Tile tile, Bounds bounds, System.Random random, QualityPlan plan)
    {
        if (!FlavorFeatures.Has(FlavorFeature.Dripstones)) yield break;
        if (_pile == null || _surfaceMaterials == null) yield break;
        // Integer arithmetic: a DripsPerTile of 5 gives 7 attempts, and 1 gives 1.
        for (var n = 0; n < plan.DripsPerTile * 3 / 2; n++)
        {
            if (SliceUp()) yield return null;
            if (random.NextDouble() > DripShare) continue;
            var seed = SamplePoint(bounds, random);
            // Perlin noise: wet ceilings form patches, not a uniform sprinkle
            var cell = 0.5f + 0.5f * Mathf.PerlinNoise(seed.x * 0.045f + 17.3f, seed.z * 0.045f + 3.1f);
            if (random.NextDouble() > cell) continue;
            // The ceiling straight above, facing down, where growth is allowed
            if (!Physics.Raycast(seed, Vector3.up, out var ceiling, 30f, SurfaceMask,
                QueryTriggerInteraction.Ignore)) continue;
            // Only surfaces facing within about 37° of straight down take growth.
            if (ceiling.normal.y > -0.8f) continue;
            if (!Fixed(ceiling, tile) || !Grows(ceiling, true)) continue;
            // A ceiling with no wall within reach is mid-ceiling; those are thinned out.
            var mid = true;
            // The wall probe starts 0.4m below the ceiling so the horizontal rays do not graze the
            // ceiling itself.
            var origin = ceiling.point + Vector3.down * 0.4f;
            // Eight rays at 45° steps; the loop stops at the first wall found within
            // MidCeilingReach.
            for (var r = 0; r < 8 && mid; r++)
            {
                var angle = r * Mathf.PI / 4f;
                if (Physics.Raycast(origin, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)),
                    MidCeilingReach, SurfaceMask, QueryTriggerInteraction.Ignore)) mid = false;
            }
            if (mid && random.NextDouble() > MidCeilingShare) continue;
            var supplies = Supply(ceiling.collider);
            if (supplies.Dirt == null && supplies.Rocks == null)
                continue;
            // Mid-ceiling gets 1 or 2. Elsewhere it is 1 + floor(cell × 3.2 × r + 0.5); with cell
            // 1 and r near 1 that is 1 + 3 = 4, and with r near 0 it is 1.
            var count = mid ? 1 + random.Next(0, 2) // a column, not a cluster
                : 1 + Mathf.FloorToInt(cell * 3.2f * (float)random.NextDouble() + 0.5f);
            for (var k = 0; k < count; k++)
            {
                var drop = ceiling.point + new Vector3(Range(random, -0.45f, 0.45f), 0f,
                    Range(random, -0.45f, 0.45f));
                if (!Ground(drop, Vector3.down, out var floor)) continue;
                // Mid-ceiling stalactites are short; near walls the first of a cluster is the
                // longest, and the rest are 0.2 to 0.8m.
                var length = mid ? Range(random, 0.15f, 0.5f)
                    : k == 0 ? Range(random, 0.4f, 1.4f) : Range(random, 0.2f, 0.8f);
                // The length is capped by the clearance below minus Headroom, and anything under
                // 0.12m is skipped.
                length = Mathf.Min(length, Clearance(floor, Vector3.down) - Headroom);
                if (length < 0.12f) continue; // keep standing room below
                // The root is shifted by Buried against the hanging direction. Width is 10–20% of
                // the length plus 0.02m, so a 1m stalactite is 0.12 to 0.22m wide.
                Stalactite(supplies, ceiling, floor - Vector3.down * Buried, Vector3.down,
                    length, length * Range(random, 0.1f, 0.2f) + 0.02f, random);
            }
        }
    }

    /// <summary>Places a stalactite in the supply's dirt material, its UVs projected from the
    /// ceiling's texture frame so the texture is not stretched; without dirt or a frame, in
    /// the supply's first rock material.</summary>
    private void Stalactite(in Supplies supplies, RaycastHit surface, Vector3 root, Vector3 down,
        float length, float width, System.Random random)
    {
        // With dirt but no frame from TryFrame, placement falls through to the rock branch; with
        // neither, nothing is placed.
        if (_pile == null || _surfaceMaterials == null) return;
        if (supplies.Dirt != null
            && _surfaceMaterials.TryFrame(surface,
            out var frame))
        {
            // Planar UV projection: the offset of each vertex from the frame origin, dotted with
            // the U and V gradients, is added to the frame's base UV, so the stalactite continues
            // the ceiling texture at the same scale.
            Func<Vector3, Vector2> uv = point => frame.Uv + new Vector2(
                Vector3.Dot(frame.GradientU, point - frame.Origin),
                Vector3.Dot(frame.GradientV, point - frame.Origin));
            _pile.For(supplies.Dirt).AddStalactite(root, down, length, width, random, uv);
        }
        else if (supplies.Rocks != null && supplies.Rocks.Length > 0)
            _pile.For(supplies.Rocks[0]).AddStalactite(root, down, length, width, random, null);
    }

    /// <summary>
    /// Scatters floating algae over the tile's water renderers, denser at the edges and in noise
    /// patches, with the number per surface scaled by its footprint.
    /// </summary>
    private IEnumerator Waters(Tile tile, Bounds bounds, System.Random random, QualityPlan plan)
    {
        if (!Has(FlavorFeature.Algae) || _pile == null || _surfaceMaterials == null) yield break;
        // Algae floats on the tile's own water surfaces, in the material the tile offers.
        var renderers = tile.GetComponentsInChildren<MeshRenderer>(false);
        // Keeps the first non-null result of Algae over every material of every renderer, water or
        // not, including disabled renderers; without one, no algae is placed on any surface.
        Material[] algae = null;
        foreach (var renderer in renderers)
            if (renderer != null) foreach (var material in renderer.sharedMaterials)
                if (algae == null) algae = _surfaceMaterials.Algae(material);
        foreach (var renderer in renderers)
        {
            // Disabled renderers are skipped here even though they were searched for algae above.
            if (renderer == null || !renderer.enabled) continue;
            var water = false;
            foreach (var material in renderer.sharedMaterials)
                if (FlavorMaterials.IsWater(renderer, material)) water = true;
            if (!water || algae == null) continue;
            var area = renderer.bounds;
            var top = area.max.y;
            // The count is 30% of the footprint in square metres, clamped to 6–45. For example, a
            // 10×8m surface gives 24.
            var count = Mathf.Clamp(Mathf.RoundToInt(area.size.x * area.size.z * 0.3f), 6, 45);
            // Each placement decrements count, which also shrinks the attempt bound of count × 4,
            // so the total number of tries falls as the surface fills up.
            for (var n = 0; n < count * 4 && count > 0; n++)
            {
                if (SliceUp()) yield return null;
                // Points are inset 0.2m from the renderer bounds.
                var x = Mathf.Lerp(area.min.x + 0.2f, area.max.x - 0.2f, (float)random.NextDouble());
                var z = Mathf.Lerp(area.min.z + 0.2f, area.max.z - 0.2f, (float)random.NextDouble());
                // The distance to the nearest bounds edge, which drives the edge bonus below.
                var margin = Mathf.Min(Mathf.Min(x - area.min.x, area.max.x - x),
                    Mathf.Min(z - area.min.z, area.max.z - z));
                // Thinning gradient: plants grow thicker at the edges — the
                // middle of a wide open puddle stays more open
                var density = 0.35f + 0.65f * Mathf.PerlinNoise(x * 0.18f + 5.7f, z * 0.18f + 9.3f)
                    + Mathf.Clamp01(1f - margin / 2f) * 0.3f;
                if (random.NextDouble() > density) continue;
                var point = new Vector3(x, top, z);
                // The ray from 0.3m above must hit within 4m below, so points with nothing under
                // them are skipped.
                if (!Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, 4f, SurfaceMask,
                    QueryTriggerInteraction.Ignore)) continue; // the basin has to contain its plants
                // A 0.3m sphere just above the water rejects spots crowded by walls or props.
                if (Physics.CheckSphere(point + Vector3.up * 0.15f, 0.3f, SurfaceMask,
                    QueryTriggerInteraction.Ignore)) continue;
                // Algae sits 0.03m above the top of the bounds, in a random material from the
                // list.
                _pile.For(algae[random.Next(0, algae.Length)])
                    .AddAlgae(point + Vector3.up * 0.03f, Range(random, 0.4f, 1.2f), random);
                if (--count <= 0) break;
            }
        }
    }

    /// <summary>The surface mask plus the level's walkable-surface mask.</summary>
    private static int FloorMask =>
        SurfaceMask | (StartOfRound.Instance != null ? StartOfRound.Instance.walkableSurfacesMask : 0);

    /// <summary>What a floor is made of. The level's footstep surfaces decide by the collider's
    /// tag and the names of that surface's clips, cached per tag; without a match, the names of
    /// the collider, its renderer and its materials decide, a metallic material counting as metal.</summary>
    private static FloorKind FloorOf(RaycastHit hit)
    {
        // Without a collider the kind is Other.
        var collider = hit.collider;
        if (collider == null) return FloorKind.Other;
        var surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
        if (surfaces != null)
        {
            var tag = collider.tag;
            // An empty tag skips the cache, and the loop below skips surfaces with empty tags, so
            // such colliders go straight to the name checks.
            if (!string.IsNullOrEmpty(tag) && SoundKinds.TryGetValue(tag, out var known)) return known;
            // Only the first surface with a matching tag is used. Its tag and clip names are
            // lowercased and joined with spaces, for example "catwalk step1 step2".
            foreach (var surface in surfaces)
            {
                if (surface == null || string.IsNullOrEmpty(surface.surfaceTag) || surface.surfaceTag != tag) continue;
                var sound = surface.surfaceTag.ToLowerInvariant();
                if (surface.clips != null)
                    foreach (var clip in surface.clips)
                        if (clip != null) sound = sound + " " + clip.name.ToLowerInvariant();
                var kind = KindOfSound(sound);
                // Only matched tags are cached; an unmatched tag is searched again on every call.
                SoundKinds[tag] = kind;
                return kind;
            }
        }

        var text = collider.name.ToLowerInvariant();
        var metallic = false;
        var renderer = collider.GetComponentInParent<Renderer>();
        if (renderer != null)
        {
            text = text + " " + renderer.name.ToLowerInvariant();
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                text = text + " " + material.name.ToLowerInvariant();
                // A _Metallic value above 0.35 on any material marks the floor as metal, but wood
                // words are checked first and still win.
                if (material.HasProperty("_Metallic") && material.GetFloat("_Metallic") > 0.35f) metallic = true;
            }
        }
        // The checks run in order and match substrings, so the first group whose word appears
        // anywhere in the joined names decides the kind.
        if (HasWord(text, "wood", "plank", "parquet", "laminate", "floorboard")) return FloorKind.Wood;
        if (metallic || HasWord(text, "metal", "steel", "grate", "tread", "aluminum", "catwalk")) return FloorKind.Metal;
        if (HasWord(text, "carpet", "linoleum", "vinyl", "rubber")) return FloorKind.Carpet;
        if (HasWord(text, "tile", "ceramic", "marble", "checker")) return FloorKind.Tile;
        if (HasWord(text, "stone", "brick", "rock", "gravel")) return FloorKind.Rock;
        if (HasWord(text, "grass", "dirt", "mud", "snow", "water", "glass")) return FloorKind.Other;
        // Names that match nothing count as concrete.
        return FloorKind.Concrete;
    }

    /// <summary>
    /// Maps a lowercased "tag clip clip..." string to a floor kind. Unlike FloorOf's name checks,
    /// metal words are tested before wood words here. Anything unmatched falls back to Concrete.
    /// </summary>
    private static FloorKind KindOfSound(string sound)
    {
        if (HasWord(sound, "metal", "catwalk", "aluminum", "steel", "grate", "clang")) return FloorKind.Metal;
        if (HasWord(sound, "wood", "plank", "parquet", "creak")) return FloorKind.Wood;
        if (HasWord(sound, "carpet", "rug", "cloth", "fabric")) return FloorKind.Carpet;
        if (HasWord(sound, "tile", "ceramic", "marble", "porcelain")) return FloorKind.Tile;
        if (HasWord(sound, "rock", "stone", "gravel", "brick", "pebble")) return FloorKind.Rock;
        if (HasWord(sound, "concrete", "cement", "asphalt", "default")) return FloorKind.Concrete;
        if (HasWord(sound, "grass", "snow", "water", "puddle", "mud", "sand", "dirt", "leaf", "slime", "glass"))
            return FloorKind.Other;
        return FloorKind.Concrete;
    }

    /// <summary>
    /// Concrete, Tile and Rock count as breakable.
    /// </summary>
    private static bool IsBreakable(FloorKind kind) =>
        kind == FloorKind.Concrete || kind == FloorKind.Tile || kind == FloorKind.Rock;

    /// <summary>
    /// Plain substring test, case-sensitive, so callers lowercase the text first. Any one match is
    /// enough, and an empty word list gives false.
    /// </summary>
    private static bool HasWord(string text, params string[] words)
    {
        foreach (var word in words)
            if (text.Contains(word)) return true;
        return false;
    }

    /// <summary>Whether the centre and the four corners of a piece all stand on level floor of
    /// the same kind.</summary>
    private static bool FloorUnder(Vector3 centre, Vector2 size, FloorKind kind)
    {
        // The first sample is the centre. Samples 1 to 4 take bit 0 for the sign of x and bit 1
        // for the sign of z, giving the corners (+,-), (-,+), (+,+) and (-,-).
        for (var n = 0; n < 5; n++)
        {
            var offset = n == 0 ? Vector3.zero
                : new Vector3((n & 1) == 0 ? -size.x : size.x, 0f, (n & 2) == 0 ? -size.y : size.y) * 0.45f;
            // Each ray starts 0.8m up and must hit within 2m, on a surface with normal.y of at
            // least 0.9, of the same kind; one failing point rejects the piece.
            if (!Physics.Raycast(centre + offset + Vector3.up * 0.8f, Vector3.down, out var hit, 2f, FloorMask,
                    QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.9f || FloorOf(hit) != kind) return false;
        }
        return true;
    }

    /// <summary>A worn piece lying on the floor: cinder blocks on concrete, rust on metal.</summary>
    private bool FloorPiece(Tile tile, List<GameObject> made, FloorKind kind, Vector3 centre, bool alongX,
        System.Random random, in QualityPlan plan)
    {
        Material material;
        Vector2 size;
        // The piece faces straight down onto the floor.
        var rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        var blend = 0.3f;
        var depth = 0.09f;
        switch (kind)
        {
            case FloorKind.Concrete:
                if (!FlavorFeatures.Has(FlavorFeature.CinderBlocks) || _cinderWide.Count == 0) return false;
                // Only _cinderWide is checked for emptiness, but when the piece does not run along
                // x it is picked from _cinderTall.
                material = alongX ? Pick(_cinderWide, random) : Pick(_cinderTall, random);
                // The footprint is 2.4×1.6m along x, or turned the other way.
                size = alongX ? new Vector2(2.4f, 1.6f) : new Vector2(1.6f, 2.4f);
                blend = 0.2f;
                depth = 0.04f;
                break;
            case FloorKind.Metal:
                if (!FlavorFeatures.Has(FlavorFeature.Rust)) return false;
                material = Pick(_corrodes, random);
                size = new Vector2(1.6f, 1.6f);
                // Rust patches are square and get a random spin about their facing axis.
                rotation *= Quaternion.Euler(0f, 0f, Range(random, 0f, 360f));
                break;
            default:
                return false;
        }
        // The footprint check runs last, after the material is picked.
        if (material == null || !FloorUnder(centre, size, kind)) return false;
        Place(tile, made, material, centre, rotation, size, plan, 1f, blend, depth);
        return true;
    }

    /// <summary>Worn floor pieces along the tile's walking routes, or along its long axis where
    /// it has none, each with debris beside it.</summary>
    private IEnumerator Cracks(Tile tile, Bounds bounds, System.Random random,
        List<GameObject> made, QualityPlan plan)
    {
        // Places worn floor pieces along the tile's walking routes, or along its longer axis when
        // there are none, up to CracksPerTile per tile, with debris beside each piece.
        if (!FlavorFeatures.Has(FlavorFeature.CinderBlocks)
            && !FlavorFeatures.Has(FlavorFeature.Rust)) { yield break; }
        // Returns early when _cinderWide is empty, whichever of the two flags is on.
        if (_cinderWide.Count == 0) yield break;
        if (plan.CracksPerTile <= 0) yield break;

        // Routes: the tile's own walking routes, or a single run along its longer axis
        var runs = new List<List<(Vector3 point, Vector3 axis, float standing)>>();
        // Otherwise Collect fills runs with the routes inside the bounds.
        if (_traffic.HasRoutes) _traffic.Collect(bounds, runs);
        else
        {
            // The fallback run goes through the tile centre, 0.5m above the bottom of the bounds,
            // with samples every 0.5m over ±45% of the longer side. A 10m tile gives -4.5m to
            // 4.5m, 19 samples with a standing of 0.5.
            var axis = bounds.size.x >= bounds.size.z ? Vector3.right : Vector3.forward;
            var span = Mathf.Max(bounds.size.x, bounds.size.z) * 0.45f;
            var fallback = new List<(Vector3, Vector3, float)>();
            for (var s = -span; s <= span; s += 0.5f)
                fallback.Add((new Vector3(bounds.center.x, bounds.min.y + 0.5f, bounds.center.z) + axis * s,
                    axis, 0.5f));
            runs.Add(fallback);
        }
        // Grid cells already used, shared by all runs, so overlapping routes do not stack pieces.
        var placed = new HashSet<Vector3Int>();
        var count = 0;
        foreach (var run in runs)
        {
        // The cap on pieces is shared across runs.
        if (SliceUp()) yield return null;
        var gap = 0; // after a skipped sample, a few more samples are skipped
        // Every fourth sample is considered, so about every 2m on the fallback spacing.
        for (var i = 0; i < run.Count && count < plan.CracksPerTile; i += 4)
        {
            var sample = run[i];
            // The skip chance is 0.2 × (1.1 − standing): 12% at 0.5 and 2% at 1.0. A skip then
            // starts a gap of 1 to 3 further considered samples.
            if (gap > 0 || random.NextDouble() < 0.2 * (1.1 - sample.standing))
            {
                if (gap <= 0) gap = random.Next(1, 4);
                else gap--;
                continue;
            }

            // sideways is true when the run heads mostly along x; the piece is then laid wide
            // along x and any lateral shift goes along z.
            var sideways = Mathf.Abs(sample.axis.x) >= Mathf.Abs(sample.axis.z);
            // Pieces snap to a 0.4m grid and may shift one slot sideways of the run
            var lateral = random.NextDouble() < 0.35 ? random.Next(-1, 2) : 0;
            // Snapping to 0.4m: an x of 3.13 becomes round(7.825) × 0.4 = 3.2.
            var cx = Mathf.Round(sample.point.x / 0.4f) * 0.4f + (sideways ? 0f : lateral * 0.4f);
            var cz = Mathf.Round(sample.point.z / 0.4f) * 0.4f + (sideways ? lateral * 0.4f : 0f);
            // The third component records orientation, so the same spot can hold one piece per
            // orientation.
            var cell = new Vector3Int(Mathf.RoundToInt(cx / 0.4f),
                Mathf.RoundToInt(cz / 0.4f), sideways ? 1 : 0);
            if (!placed.Add(cell)) continue;

            // The ray starts 0.8m above the sample and must hit within 3m; the floor must be
            // nearly level (normal.y of at least 0.9) and pass Fixed.
            if (!Physics.Raycast(new Vector3(cx, sample.point.y + 0.8f, cz), Vector3.down,
                out var hit, 3f, FloorMask, QueryTriggerInteraction.Ignore)) continue;
            if (hit.normal.y < 0.9f || !Fixed(hit, tile)) continue;

            var kind = FloorOf(hit);
            var surface = new Vector3(cx, hit.point.y, cz);
            // Debris follows only a piece that was actually placed, and only placed pieces count
            // toward the cap.
            if (FloorPiece(tile, made, kind, surface, sideways, random, plan))
            {
                count++;
                Debris(kind, hit.collider, surface, random, plan);
            }
        }
        }
        yield break;
    }

    /// <summary>Rubble on the floor below a broken ceiling: dirt slabs or rock lumps from the
    /// ceiling's supplies, fewer than the plan's clutter per joint.</summary>
    private void Chunks(Collider source, Vector3 centre, System.Random random, in QualityPlan plan)
    {
        // Needs the Rubble flag and the pile, and then runs on only 60% of calls.
        if (!FlavorFeatures.Has(FlavorFeature.Rubble)) return;
        if (_pile == null || random.NextDouble() > 0.6) return;
        var supplies = Supply(source);
        // With ClutterPerJoint at 24, count is Next(1, 4), so 1 to 3. Below 16 the bound is
        // Next(1, 2), which always gives 1.
        var count = random.Next(1, 1 + Mathf.Max(1, plan.ClutterPerJoint / 8));
        for (var n = 0; n < count; n++)
        {
            // Spread is ±1.1m on world x and ±0.7m on world z, with no regard to the opening's
            // shape.
            var offset = new Vector3(Range(random, -1.1f, 1.1f), 0f, Range(random, -0.7f, 0.7f));
            if (!Ground(centre + offset, Vector3.up, out var point)) continue;
            // 55% dirt slabs when dirt exists; otherwise rocks, if any.
            if (random.NextDouble() < 0.55 && supplies.Dirt != null)
            {
                var size = new Vector3(Range(random, 0.06f, 0.18f), Range(random, 0.015f, 0.04f),
                    Range(random, 0.05f, 0.14f));
                // The slab faces up with a random yaw, then tips up to 15° about a random
                // horizontal axis.
                var rotation = FlavorGeometry.Facing(Vector3.up) * Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
                var tilt = Quaternion.AngleAxis(Range(random, -15f, 15f), new Vector3(Range(random, -1f, 1f), 0f,
                    Range(random, -1f, 1f)).normalized);
                // It is raised by 1.3 times its thickness so it rests on the ground rather than
                // inside it.
                _pile.For(supplies.Dirt).AddSlab(point + Vector3.up * (size.y * 1.3f), tilt * rotation, size,
                    0.3f, random);
            }
            else if (supplies.Rocks != null)
            {
                var span = Range(random, 0.03f, 0.12f);
                // The lump is lifted by 0.3 of its span and uses a random rock material.
                _pile.For(supplies.Rocks[random.Next(0, supplies.Rocks.Length)])
                    .AddLump(point + Vector3.up * (span * 0.3f), Vector3.up, span, random);
            }
        }
    }

    /// <summary>Rubble and litter scattered around a broken floor piece, from the floor's own
    /// supplies, half the plan's clutter per joint at most.</summary>
    private void Debris(FloorKind kind, Collider source, Vector3 centre, System.Random random, in QualityPlan plan)
    {
        if (!FlavorFeatures.Has(FlavorFeature.BrokenFloors) || _pile == null) return;
        var supplies = Supply(source);
        if (!supplies.Any) return;
        // A 1.2m run through the piece at a random heading, littered to one side.
        var axis = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f) * Vector3.forward;
        // With ClutterPerJoint at 24 this is Next(6, 13), so 6 to 12. At 0 it is Next(0, 1) = 0,
        // raised to 1.
        var count = Mathf.Max(1, random.Next(plan.ClutterPerJoint / 4, plan.ClutterPerJoint / 2 + 1));
        // The run starts 0.6m behind the centre along the heading and spans 1.2m, so it is centred
        // on the piece; the side direction is up crossed with the heading.
        Litter(centre - axis * 0.6f, axis, 1.2f, Vector3.Cross(Vector3.up, axis), Vector3.up, count, in supplies, random);
    }

}
