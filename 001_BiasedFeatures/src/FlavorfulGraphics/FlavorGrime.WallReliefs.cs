using BepInEx;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace BiasedFeatures.FlavorfulGraphics;

internal sealed partial class FlavorGrime
{
    IEnumerator Reliefs(Bounds bounds, Random random, QualityPlan plan)
    {
        // Integer arithmetic, so 5 drips give 7 reliefs, 1 gives 1, and 0 ends the coroutine here.
        var count = plan.DripsPerTile * 3 / 2;
        if (_pile == null || _tile == null || count <= 0 ||
            !Has(FlavorFeature.WallHollows | FlavorFeature.WallCraters | FlavorFeature.WallCollapses |
                 FlavorFeature.WallRebar | FlavorFeature.WallBlisters | FlavorFeature.WallWarps |
                 FlavorFeature.WallFissures | FlavorFeature.WallHairlines | FlavorFeature.WallRoots |
                 FlavorFeature.WallFungus | FlavorFeature.WallMoss))
            yield break;

        var placed = 0;
        // Ten tries per wanted relief bound the loop, so a tile with few usable walls still
        // finishes. Example: count 7 gives 70 attempts.
        var attempts = count * 10;
        var gap = Spacing(bounds, count);
        for (var attempt = 0; attempt < attempts && placed < count; attempt++)
        {
            // Yielding here spreads the raycasting over frames.
            if (SliceUp()) yield return null;

            _stage = "Reliefs aim";
            var point = SamplePoint(bounds, random);
            if (Physics.CheckSphere(point, 0.2f, SurfaceMask, QueryTriggerInteraction.Ignore) ||
                !HitWall(point, random, out var hit) || !Fixed(hit, _tile) || NearDoor(hit.point, 1.2f) ||
                Crowded(_reliefSpots, hit.point, attempt < attempts / 2 ? gap : gap * 0.55f))
                continue;

            _stage = "Reliefs supply";
            var supplies = Supply(hit.collider);
            // Dirt and rocks are required even for features that end up in the wall's own texture.
            if (supplies.Dirt == null || supplies.Rocks == null) continue;
            var normal = Horizontal(hit.normal);

            // The one roll picks both the stage label and the feature. The bands are 4% hollow, 8%
            // blister, 12% fissure, 9% hairline, 5% warp, 25% roots, 11% fungus, 11% moss and 5%
            // each for rebar, crater and collapse. The label list reports moss as fungus.
            var roll = random.NextDouble();
            _stage = roll switch
            {
                < 0.04 => "Reliefs hollow",
                < 0.12 => "Reliefs blister",
                < 0.24 => "Reliefs fissure",
                < 0.33 => "Reliefs hairline",
                < 0.38 => "Reliefs warp",
                < 0.63 => "Reliefs roots",
                < 0.85 => "Reliefs fungus",
                < 0.90 => "Reliefs rebar",
                < 0.95 => "Reliefs crater",
                _ => "Reliefs collapse",
            };
            // A disabled feature makes this attempt fail without a reroll, so it still uses up one
            // of the attempts.
            var placedHere = roll switch
            {
                < 0.04 => Has(FlavorFeature.WallHollows) && Hollow(hit.point, normal, Range(random, 0.15f, 0.38f), Range(random, 0.12f, 0.32f), true, 1f, supplies, random),
                < 0.12 => Has(FlavorFeature.WallBlisters) && Blister(hit.point, normal, Range(random, 0.45f, 0.95f), Range(random, 0.35f, 0.8f), supplies, random),
                < 0.24 => Has(FlavorFeature.WallFissures) && Fissure(hit.point, normal, supplies, random),
                < 0.33 => Has(FlavorFeature.WallHairlines) && Hairline(hit.point, normal, supplies, random),
                < 0.38 => Has(FlavorFeature.WallWarps) && Warp(hit.point, normal, Range(random, 0.7f, 1.4f), Range(random, 0.5f, 1.1f), supplies, random),
                < 0.63 => Has(FlavorFeature.WallRoots) && Roots(hit.point, normal, supplies, random),
                < 0.74 => Has(FlavorFeature.WallFungus) && Fungus(hit.point, normal, false, supplies, random),
                < 0.85 => Has(FlavorFeature.WallMoss) && Fungus(hit.point, normal, true, supplies, random),
                < 0.90 => Has(FlavorFeature.WallRebar) && Rebar(hit.point, normal, Range(random, 0.5f, 0.9f), Range(random, 0.4f, 0.7f), supplies, random),
                < 0.95 => Has(FlavorFeature.WallCraters) && Crater(hit.point, normal, supplies, random),
                _ => Has(FlavorFeature.WallCollapses) && Collapse(hit.point, normal, supplies, random),
            };
            if (placedHere)
            {
                // Only placed reliefs count toward crowding. A failed attempt leaves no spot
                // behind.
                _reliefSpots.Add(hit.point);
                placed++;
            }
        }
    }

    // Slides a patch along its normal so it sits flush with the wall. Fails if any sample point
    // misses the tile, stands too far off the surface or meets it at a different angle.
    bool Flush(ref Vector3 centre, Vector3 axisU, Vector3 axisV, float halfU, float halfV, Vector3 normal,
               float finest = 0.12f)
    {
        if (_tile == null) return false;
        var slide = float.MinValue;
        // The grid has about 21 samples per side at most, and is no finer than finest. Example:
        // halves 0.5 by 0.3 give a step of 0.12, 9 by 5 intervals and 60 raycasts.
        var step = Mathf.Max(finest, Mathf.Max(halfU, halfV) * 2f / 20f);
        var columns = Mathf.CeilToInt(halfU * 2f / step);
        var rows = Mathf.CeilToInt(halfV * 2f / step);
        for (var row = 0; row <= rows; row++)
            for (var column = 0; column <= columns; column++)
            {
                // Max(1, ...) covers a zero half-size, which leaves one sample at the centre
                // rather than dividing by zero.
                var u = -halfU + 2f * halfU * column / Mathf.Max(1, columns);
                var v = -halfV + 2f * halfV * row / Mathf.Max(1, rows);
                // Each ray starts 0.25 off the wall and runs 0.5, so the wall must lie within 0.02
                // of the patch plane and within about 14 degrees of its facing.
                if (!Physics.Raycast(centre + axisU * u + axisV * v + normal * 0.25f, -normal,
                        out var cast, 0.5f, SurfaceMask, QueryTriggerInteraction.Ignore) ||
                    Mathf.Abs(cast.distance - 0.25f) > 0.02f || Vector3.Dot(cast.normal, normal) < 0.97f ||
                    !Fixed(cast, _tile)) return false;
                // The plane moves to the deepest sample, so no sampled point of the wall lies
                // behind the patch. The rest of the wall can stand up to 0.04 in front of it.
                slide = Mathf.Max(slide, cast.distance - 0.25f);
            }
        centre -= normal * slide;
        return true;
    }

    // One rising ridge at distance centre of width width.
    static float Ridge(float distance, float centre, float width)
    {
        // This is 1 at centre, falling smoothly to 0 at width away. Example: distance 1.13, centre
        // 0.98, width 0.3 gives t 0.5 and 0.5.
        var t = Mathf.Clamp01(1f - Mathf.Abs(distance - centre) / width);
        return t * t * (3f - 2f * t);
    }

    // A clamped smooth step.
    static float Soft(float edge0, float edge1, float value) =>
        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((value - edge0) / (edge1 - edge0)));

    bool Hollow(Vector3 centre, Vector3 normal, float rx, float ry, bool withFloor, float lipScale,
                Supplies supplies, Random random, float floorScale = 1f, Material core = null)
    {
        if (_pile == null || supplies.Dirt == null || supplies.Rocks == null) return false;
        Frame(normal, out var axisU, out var axisV);

        // The outline is drawn first, so the patch is sized by its widest point rather than its
        // radius.
        var outline = new Outline(random);
        var span = outline.Max * 1.5f + 0.1f;
        var halfU = rx * span;
        var halfV = ry * span;
        // Flush may move centre, so everything after it, the stored hole centre included, uses the
        // flushed position.
        if (!Flush(ref centre, axisU, axisV, halfU, halfV, normal)) return false;
        _holeCentre = centre;
        _holeOutline = outline;

        // The lip is its own sheet, with its own density.
        const float wallStep = 0.04f;
        // Vertex counts are clamped to 8..64 intervals. Example: halfU 0.5 gives ceil(1 / 0.04) =
        // 25.
        var resU = Mathf.Clamp(Mathf.CeilToInt(halfU * 2f / wallStep), 8, 64);
        var resV = Mathf.Clamp(Mathf.CeilToInt(halfV * 2f / wallStep), 8, 64);
        var stepU = halfU * 2f / resU;
        var stepV = halfV * 2f / resV;
        var heights = new float[(resU + 1) * (resV + 1)];
        var seed = (float)random.NextDouble() * 100f;
        var lip = Range(random, 0.05f, 0.1f) * lipScale;

        for (var row = 0; row <= resV; row++)
            for (var column = 0; column <= resU; column++)
            {
                var u = -halfU + column * stepU;
                var v = -halfV + row * stepV;
                var distance = Mathf.Sqrt(u * u / (rx * rx) + v * v / (ry * ry));
                var angle = Mathf.Atan2(v / ry, u / rx);
                // This is elliptical distance divided by the outline radius at this angle, wobbled
                // up to 15% either way. A value of 1 marks the drawn rim, not the plain ellipse.
                distance /= outline.At(angle) * (1f + 0.3f * (Mathf.PerlinNoise(
                    Mathf.Cos(angle) * 2.4f + seed, Mathf.Sin(angle) * 2.4f + seed) - 0.5f));

                // Two broad noise masks vary the height of the inner lip and the outer ring.
                var dirtMask = Soft(0.22f, 0.5f, Mathf.PerlinNoise(u * 8f + seed, v * 8f + seed));
                var rockMask = Soft(0.55f, 0.72f, Mathf.PerlinNoise(u * 11f + seed + 30f, v * 11f + seed));
                // The inner lip peaks just inside the rim. The outer ring at 1.3 spans 1.1 to 1.5,
                // past the rim.
                var height = Ridge(distance, 0.98f, 0.3f) * lip * Mathf.Lerp(0.3f, 1f, dirtMask)
                    + Ridge(distance, 1.3f, 0.2f) * lip * 0.4f * rockMask;
                // Every height is lowered by Buried, so flat margins stay below the flushed plane.
                heights[row * (resU + 1) + column] = height - Buried;
            }

        var textured = WallTexture(centre, axisU, axisV, normal, out var wall, out var texel,
                                   out var perU, out var perV) && wall != null;
        var origin = centre - axisU * halfU - axisV * halfV;
        var baseMaterial = textured ? wall : supplies.Dirt;
        // The UV at the patch corner is the centre UV less half the extent times the per-metre
        // rate along each axis.
        if (textured)
            _pile.For(baseMaterial).AddHeightfield(origin, axisU, axisV, normal, resU, resV, stepU, stepV,
                heights, 1f, false, texel - perU * halfU - perV * halfV, perU, perV);
        else
            _pile.For(baseMaterial).AddHeightfield(origin, axisU, axisV, normal, resU, resV, stepU, stepV,
                heights, 2f);
        // Without a floor the hollow is only its lip.
        if (!withFloor) return true;

        var floorResolution = 0.025f;
        var floorU = Mathf.Clamp(Mathf.CeilToInt(halfU * 2f / floorResolution), 8, 90);
        var floorV = Mathf.Clamp(Mathf.CeilToInt(halfV * 2f / floorResolution), 8, 90);
        var floorStepU = halfU * 2f / floorU;
        var floorStepV = halfV * 2f / floorV;
        var floorHeights = new float[(floorU + 1) * (floorV + 1)];
        var coreHeights = core == null ? null : new float[floorHeights.Length];

        // A jittered grid of stones, each with its own size and height, so the floor reads as a
        // litter of rounded stones sitting proud of the ground rather than a continuous rise.
        var cell = core == null ? Mathf.Clamp(Mathf.Min(rx, ry) * 0.5f, 0.1f, 0.22f)
                                : Mathf.Clamp(Mathf.Min(rx, ry) * 0.9f, 0.18f, 0.3f);
        // The stone grid reaches two cells past the patch on each side, so the 3x3 search still
        // finds real stones at the edge. Example: halfU 0.5 and cell 0.2 give minC -5 and 10
        // columns.
        var minC = Mathf.FloorToInt(-halfU / cell) - 2;
        var minR = Mathf.FloorToInt(-halfV / cell) - 2;
        var columns = Mathf.FloorToInt(halfU / cell) + 2 - minC + 1;
        var rows = Mathf.FloorToInt(halfV / cell) + 2 - minR + 1;
        var centres = new float[columns * rows];
        var tops = new float[columns * rows];
        var shadowsTo = new float[columns * rows];
        var shadowsFrom = new float[columns * rows];
        var bigness = new float[columns * rows];
        var flats = new bool[columns * rows];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                var ix = minC + c;
                var iy = minR + r;
                var index = r * columns + c;
                // Jitter stays within 0.15..0.85 of the cell, so each stone centre lies in its own
                // cell and a 3x3 neighbourhood holds the nearest one.
                centres[index] = (ix + 0.15f + 0.7f * Hash(ix, iy, seed)) * cell;
                tops[index] = (iy + 0.15f + 0.7f * Hash(ix, iy, seed + 17f)) * cell;
                bigness[index] = Hash(ix, iy, seed + 31f);
                // About 30% of stones are flat. Only the core branch reads this.
                flats[index] = Hash(ix, iy, seed + 83f) < 0.3f;

                // Each stone's surface tilts a little off straight up by its own amount.
                shadowsTo[index] = (Hash(ix, iy, seed + 47f) - 0.5f) * 0.5f;
                shadowsFrom[index] = (Hash(ix, iy, seed + 61f) - 0.5f) * 0.5f;
            }

        // Inclusive: the final row and column belong to the floor as well.
        for (var row = 0; row <= floorV; row++)
            for (var column = 0; column <= floorU; column++)
            {
                var u = -halfU + column * floorStepU;
                var v = -halfV + row * floorStepV;

                var distance = Mathf.Sqrt(u * u / (rx * rx) + v * v / (ry * ry));
                var angle = Mathf.Atan2(v / ry, u / rx);
                distance /= outline.At(angle) * (1f + 0.3f * (Mathf.PerlinNoise(
                    Mathf.Cos(angle) * 2.4f + seed, Mathf.Sin(angle) * 2.4f + seed) - 0.5f));

                // The nearest and second-nearest stone centres; the floor fades out with the bowl
                // rather than meeting the ground in a straight line.
                var column_ = Mathf.FloorToInt(u / cell);
                var row_ = Mathf.FloorToInt(v / cell);
                var nearest = float.MaxValue;
                var second = float.MaxValue;
                var nearestIndex = 0;
                var nearestOffU = 0f;
                var nearestOffV = 0f;
                var isFlat = false;
                for (var dr = -1; dr <= 1; dr++)
                    for (var dc = -1; dc <= 1; dc++)
                    {
                        // The clamp keeps every lookup inside the grid.
                        var ix = Mathf.Clamp(column_ + dc - minC, 0, columns - 1);
                        var iy = Mathf.Clamp(row_ + dr - minR, 0, rows - 1);
                        var index = iy * columns + ix;
                        var sU = centres[index];
                        var sV = tops[index];
                        var d = Mathf.Sqrt((u - sU) * (u - sU) + (v - sV) * (v - sV));
                        // When nearest and second are close, the point lies on the border between
                        // two stones.
                        if (d < nearest) { second = nearest; nearest = d; nearestIndex = index;
                            isFlat = flats[index];
                            nearestOffU = shadowsTo[index] * (u - sU); nearestOffV = shadowsFrom[index] * (v - sV); }
                        else if (d < second) second = d;
                    }

                // The edges run high to low, so this is 1 inside 0.82 of the rim and 0 from the
                // rim outward.
                var wallBlend = Soft(1f, 0.82f, distance);

                if (core != null)
                {
                    var stone = isFlat ? 0.003f
                        : 0.040f + 0.055f * bigness[nearestIndex] + nearestOffU + nearestOffV - nearest * 0.2f;
                    // Fading on second minus nearest drops the height to zero along stone borders,
                    // which splits the floor into separate stones.
                    coreHeights[row * (floorU + 1) + column] = (Mathf.Max(0.004f, stone)
                        * Soft(0f, 0.035f, second - nearest)
                        + 0.004f * Mathf.PerlinNoise(u * 22f + seed, v * 22f)) * wallBlend - Buried;
                    floorHeights[row * (floorU + 1) + column] = (0.014f + 0.01f * Mathf.PerlinNoise(u * 9f + seed, v * 9f)) * wallBlend - Buried;
                }
                else
                {
                    // Squaring bigness makes most stones small, with few large ones.
                    var stone = 0.014f + 0.06f * bigness[nearestIndex] * bigness[nearestIndex]
                        + nearestOffU + nearestOffV - nearest * 0.3f;
                    var height = Mathf.Max(0.004f, stone * floorScale)
                        * Soft(0f, 0.012f, second - nearest);
                    height += 0.006f * Mathf.PerlinNoise(u * 22f + seed, v * 22f);
                    floorHeights[row * (floorU + 1) + column] = height * wallBlend - Buried;
                }
            }

        if (core != null)
        {
            _pile.For(core).AddHeightfield(origin, axisU, axisV, normal, floorU, floorV, floorStepU, floorStepV,
                coreHeights, 2f);
            if (textured)
                _pile.For(baseMaterial).AddHeightfield(origin, axisU, axisV, normal, floorU, floorV, floorStepU,
                    floorStepV, floorHeights, 1f, false, texel - perU * halfU - perV * halfV, perU, perV);
            else _pile.For(supplies.Rocks[2]).AddHeightfield(origin, axisU, axisV, normal, floorU, floorV,
                floorStepU, floorStepV, floorHeights, 2f);
        }
        else if (textured)
            _pile.For(baseMaterial).AddHeightfield(origin, axisU, axisV, normal, floorU, floorV, floorStepU,
                floorStepV, floorHeights, 1f, false, texel - perU * halfU - perV * halfV, perU, perV);
        else
            _pile.For(supplies.Rocks[2]).AddHeightfield(origin, axisU, axisV, normal, floorU, floorV,
                floorStepU, floorStepV, floorHeights, 2f);
        return true;
    }

    // A single stone's own seed within a cell, 0 to 1.
    static float Hash(int a, int b, float seed) =>
        Mathf.Abs(Mathf.Sin(a * 12.9898f + b * 78.233f + seed) * 43758.5453f) % 1f;

    // A smooth, low mound pushed out from the wall in the wall's own texture. It deliberately
    // lacks the hole and lip of a rock fall, so it never reads as crushed in.
    bool Blister(Vector3 centre, Vector3 normal, float rx, float ry, Supplies supplies, Random random)
    {
        if (_pile == null) return false;
        Frame(normal, out var axisU, out var axisV);
        var outline = new Outline(random);
        // The patch reaches a little past the outline's widest point.
        var span = outline.Max * 1.2f + 0.1f;
        var halfU = rx * span;
        var halfV = ry * span;
        if (!Flush(ref centre, axisU, axisV, halfU, halfV, normal) ||
            !WallTexture(centre, axisU, axisV, normal, out var material, out var texel, out var perU, out var perV) ||
            material == null) return false;

        const float wallStep = 0.05f;
        var resU = Mathf.Clamp(Mathf.CeilToInt(halfU * 2f / wallStep), 8, 64);
        var resV = Mathf.Clamp(Mathf.CeilToInt(halfV * 2f / wallStep), 8, 64);
        var stepU = halfU * 2f / resU;
        var stepV = halfV * 2f / resV;
        var heights = new float[(resU + 1) * (resV + 1)];
        var seed = (float)random.NextDouble() * 100f;
        var lift = Range(random, 0.03f, 0.065f);
        // The dome rises in a few plateaux, each stepping down toward the wall.
        var stages = random.Next(2, 4);
        for (var row = 0; row <= resV; row++)
            for (var column = 0; column <= resU; column++)
            {
                var u = -halfU + column * stepU;
                var v = -halfV + row * stepV;
                var distance = Mathf.Sqrt(u * u / (rx * rx) + v * v / (ry * ry));
                var angle = Mathf.Atan2(v / ry, u / rx);
                distance /= outline.At(angle) * (1f + 0.3f * (Mathf.PerlinNoise(
                    Mathf.Cos(angle) * 1.8f + seed, Mathf.Sin(angle) * 1.8f + seed) - 0.5f));
                var falloff = Mathf.Clamp01(1f - distance);
                var dome = Mathf.Pow(Soft(0f, 1f, falloff), 1.3f);
                // Where the noise dips it crosses the next stage early, which rounds that stage's
                // edge - the plateaux keep their step down to the wall without being stencilled.
                var stage = dome * stages + 0.3f * (Mathf.PerlinNoise(u * 4f + seed, v * 4f + seed) - 0.5f);
                // Floor keeps the whole plateau and Soft rounds the step into the next one.
                // Example: 3 stages and stage 1.5 give (1 + 0.5) / 3 = 0.5.
                var plateau = (Mathf.Floor(stage) + Soft(0.2f, 0.8f, stage - Mathf.Floor(stage))) / stages;
                var crack = Mathf.Abs(Mathf.PerlinNoise(u * 3f + seed + 50f, v * 3f + seed) - 0.5f);
                var cracked = 1f - Soft(0.01f, 0.035f, crack);
                // The plateaux are mixed in at 45%. Cracks lower the mound by up to half at its
                // peak and not at all at the rim, where dome is 0.
                heights[row * (resU + 1) + column] = lift
                    * Mathf.Lerp(dome, Mathf.Clamp01(plateau), 0.45f)
                    * (1f - 0.5f * cracked * dome) - Buried;
            }
        _pile.For(material).AddHeightfield(centre - axisU * halfU - axisV * halfV, axisU, axisV, normal, resU, resV, stepU, stepV,
            heights, 1f, false, texel - perU * halfU - perV * halfV, perU, perV);
        return true;
    }

    // A dark split in the wall, with a thin lip of pushed up material opening along its length.
    bool Fissure(Vector3 centre, Vector3 normal, Supplies supplies, Random random)
    {
        Frame(normal, out var axisU, out var axisV);
        Vector3 along;
        float length, opening;
        // Sixty percent of fissures run within 35 degrees of the wall's up axis. The rest lie
        // nearly level and run longer and wider.
        if (random.NextDouble() < 0.6)
        {
            // Near the wall's upward axis most of the time, so cracks don't all read alike.
            var yaw = Range(random, -35f, 35f) * Mathf.Deg2Rad;
            along = axisV * Mathf.Cos(yaw) + axisU * Mathf.Sin(yaw);
            length = Range(random, 0.9f, 2.4f);
            opening = Range(random, 0.025f, 0.055f);
        }
        else
        {
            along = Quaternion.AngleAxis(Range(random, -8f, 8f), normal) * axisU;
            length = Range(random, 1.2f, 2.6f);
            opening = Range(random, 0.035f, 0.07f);
        }
        return Crack(centre, normal, along, length, opening, 0.36f,
                     Range(random, 0.045f, 0.08f), 0.026f, supplies, random);
    }

    // A single hairline split, deliberately quiet, with one or two offshoots.
    bool Hairline(Vector3 centre, Vector3 normal, Supplies supplies, Random random)
    {
        Frame(normal, out var axisU, out var axisV);
        var yaw = Range(random, -60f, 60f) * Mathf.Deg2Rad;
        var along = random.NextDouble() < 0.7
            ? axisV * Mathf.Cos(yaw) + axisU * Mathf.Sin(yaw)
            : Quaternion.AngleAxis(Range(random, -15f, 15f), normal) * axisU;
        var length = Range(random, 1.5f, 3.4f);
        // If the main split can't be placed, no offshoots are tried.
        if (!Crack(centre, normal, along, length, Range(random, 0.006f, 0.012f), 0.18f,
                   Range(random, 0.02f, 0.032f), 0.011f, supplies, random)) return false;

        // One or two offshoots branch off the main split at an angle.
        var branches = random.Next(1, 3);
        for (var branch = 0; branch < branches; branch++)
        {
            var from = centre + along * (Range(random, -0.35f, 0.35f) * length);
            var split = Quaternion.AngleAxis((random.NextDouble() < 0.5 ? -1f : 1f) * Range(random, 25f, 55f),
                                             normal) * along;
            var reach = Range(random, 0.4f, 1f);
            // The offshoot is centred half its reach out, so it starts at from. Its result is
            // ignored, so the hairline counts as placed either way.
            Crack(from + split * (reach * 0.5f), normal, split, reach, Range(random, 0.004f, 0.009f),
                  0.14f, Range(random, 0.015f, 0.025f), 0.01f, supplies, random);
        }
        return true;
    }

    // One split centred where asked, running along along, its centre line wandering with noise and
    // its ends tapering shut. A pair of ridges runs along its lips, and a pebbled strip lines its
    // bottom.
    bool Crack(Vector3 centre, Vector3 normal, Vector3 along, float length, float gap, float width,
               float height, float lipWidth, Supplies supplies, Random random)
    {
        if (_pile == null || supplies.Dirt == null || supplies.Rocks == null) return false;
        // across is perpendicular to both, and Flush treats along as the long axis.
        var across = Vector3.Cross(normal, along).normalized;
        if (!Flush(ref centre, along, across, length * 0.5f, width * 0.5f, normal)) return false;
        // Column and row counts are capped at 110 and 34. Example: length 2 with lipWidth 0.026
        // gives 39 columns, and width 0.36 gives 28 rows. lipWidth must be positive.
        var columns = Mathf.Clamp(Mathf.CeilToInt(length / Mathf.Max(0.03f, lipWidth * 2f)), 12, 110);
        var rows = Mathf.Clamp(Mathf.CeilToInt(width / (lipWidth * 0.5f)), 12, 34);
        var stepU = length / columns;
        var stepV = width / rows;
        var heights = new float[(columns + 1) * (rows + 1)];
        var floor = new float[heights.Length];
        var seed = (float)random.NextDouble() * 100f;
        for (var row = 0; row <= rows; row++)
            for (var column = 0; column <= columns; column++)
            {
                // u runs from 0 to length, not centred, which the origin below allows for.
                var u = column * stepU;
                var v = -width * 0.5f + row * stepV;
                // The crack closes at both ends and is fully open 0.35 m in.
                var taper = Mathf.SmoothStep(0f, 1f,
                    Mathf.Min(u, length - u) / 0.35f);
                // The centre line wanders by up to half of min(0.16, 0.45 × width). Example: width
                // 0.36 gives ±0.08.
                var crookedness =
                    (Mathf.PerlinNoise(u * 1.5f + seed, 0.5f) - 0.5f) *
                    Mathf.Min(0.16f, width * 0.45f);
                var distance = Mathf.Abs(v - crookedness);
                var halfGap = gap * 0.5f * taper * (0.75f + 0.5f * Mathf.PerlinNoise(u * 5f + seed, 2f));
                var depth = height * taper * (0.55f + 0.9f * Mathf.PerlinNoise(u * 3.1f + seed, 7f));
                var rubble = Soft(0.2f, 0.5f, Mathf.PerlinNoise(u * 7f + seed, 3.3f));
                var index = row * (columns + 1) + column;
                // The lip ridges peak just outside the gap, and the gap itself stays at zero
                // height.
                heights[index] = Ridge(distance, halfGap + lipWidth * 0.85f, lipWidth)
                                     * depth * Mathf.Lerp(0.35f, 1f, rubble) - Buried;
                // The floor strip is 0.014 high where the crack is open, and absent near the shut
                // ends.
                floor[index] = (distance < halfGap + lipWidth * 0.45f && taper > 0.05f
                                    ? 0.014f : 0f) - Buried;
            }

        var origin = centre - along * (length * 0.5f) - across * (width * 0.5f);
        _pile.For(supplies.Dirt).AddHeightfield(origin, along, across, normal,
                                                columns, rows, stepU, stepV, heights, 2f);

        // A pebbled floor lines the crack's bottom, left out where the crack tapers shut.
        _pile.For(supplies.Rocks[2]).AddHeightfield(origin, along, across, normal,
                                                    columns, rows, stepU, stepV, floor, 2f);
        return true;
    }

    static void Frame(Vector3 normal, out Vector3 right, out Vector3 up)
    {
        // For a near-vertical normal, a cross with up would degenerate, so world right is used
        // instead. Otherwise right is horizontal and up completes the frame.
        right = Mathf.Abs(normal.y) > 0.9f ? Vector3.right
            : Vector3.Cross(Vector3.up, normal).normalized;
        up = Vector3.Cross(normal, right).normalized;
    }

    // The point on the wall straight behind point along normal, lifted off it by lift. False if
    // the wall there is missing, stands too far off, faces another way or is not part of the tile.
    bool OnWall(Vector3 point, Vector3 normal, float lift, out Vector3 surface)
    {
        surface = point;
        if (_tile == null || !Physics.Raycast(point + normal * 0.25f, -normal, out var cast, 0.5f,
                                              SurfaceMask, QueryTriggerInteraction.Ignore) ||
            Mathf.Abs(cast.distance - 0.25f) > 0.03f || Vector3.Dot(cast.normal, normal) < 0.97f ||
            !Fixed(cast, _tile)) return false;
        surface = cast.point + normal * lift;
        return true;
    }

    // The sheet's material and its UV mapping at a point, for giving a scattered piece the same
    // texture as the wall it stands on. The point must lie flat on a single material, or the
    // sampled colours would belong to another surface.
    bool WallTexture(Vector3 centre, Vector3 right, Vector3 up, Vector3 normal,
                     out Material material, out Vector2 uvCentre, out Vector2 perRight, out Vector2 perUp)
    {
        material = null;
        perUp = perRight = uvCentre = default;
        // All three samples must hit one material, 0.4 apart, so the UV rates below are measured
        // on a single surface.
        if (!Texel(centre, normal, out var here, out var material0) ||
            !Texel(centre + right * 0.4f, normal, out var beyond, out var material1) ||
            !Texel(centre + up * 0.4f, normal, out var above, out var material2) ||
            material0 != material1 || material0 != material2) return false;
        // These are UV change per metre. Example: u moving 0.2 over 0.4 m gives 0.5.
        perRight = (beyond - here) / 0.4f;
        perUp = (above - here) / 0.4f;
        // A mapping that barely changes across the wall gives no usable texture scale.
        if (perRight.sqrMagnitude < 1e-8f || perUp.sqrMagnitude < 1e-8f || material0 == null) return false;

        if (!Textured(material0))
        {
            // Without a texture bound there is nothing to carve relief out of; each such material
            // is reported once.
            if (_untextured.Add(material0.name))
                BiasedFeatures.Logger.LogInfo($"Flavorful Graphics: the surface material \"{material0.name}\" (shader \"{(material0.shader != null ? material0.shader.name : "none")}\") has no texture, so relief is not drawn with it.");
            return false;
        }
        material = material0;
        uvCentre = here;
        return true;
    }

    // Whether a material has a texture bound under a working shader: the base colour map first,
    // then the older main texture.
    static bool Textured(Material material)
    {
        var shader = material.shader;
        if (shader == null || !shader.isSupported || shader.name.Contains("Error")) return false;
        // The base colour map is tried before the main texture.
        foreach (var property in new[] { "_BaseColorMap", "_MainTex" })
            if (material.HasProperty(property) && material.GetTexture(property) != null) return true;
        return false;
    }
}
