using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BiasedFeatures.FlavorfulGraphics
{
    // Weathering for a dungeon tile: rubble and litter along the walls, things
    // hanging under openings, breaks along ceiling corners, holes through
    // surfaces and mould patches on walls.
    internal sealed partial class FlavorGrime
    {
        // Whether anything may grow on this hit: never on metal, glass, grates
        // or vents — and, unless lenient, not on wood, planks, ceramic or
        // carpet either. Tags where the collider has one, the surface's own
        // material where it does not.
        private static bool Grows(RaycastHit hit, bool lenient = false)
        {
            Collider c = hit.collider;
            if (c == null) return false;
            string tag = c.tag;
            FloorKind kind;
            // A tag missing from SoundKinds falls through to the material checks. Metal always
            // blocks; wood and carpet block only when not lenient.
            if (!string.IsNullOrEmpty(tag) && SoundKinds.TryGetValue(tag, out kind))
                if (kind == FloorKind.Metal || (!lenient && (kind == FloorKind.Wood || kind == FloorKind.Carpet)))
                    return false;
            // The material of the triangle that was hit, not the first one on
            // the object: a mesh may carry several surfaces.
            Renderer r = c.GetComponentInParent<Renderer>();
            if (r == null) return true;
            Material[] all = r.sharedMaterials;
            Material m = null;
            // With one material there is no triangle lookup. With several on a collider that is
            // not a mesh collider, m stays null and the hit is allowed to grow.
            if (all.Length == 1) m = all[0];
            else if (c is MeshCollider mc && mc.sharedMesh != null)
                m = MaterialOf(mc.sharedMesh, hit.triangleIndex, all);
            if (m == null) return true;
            // The name is lowercased so the word checks ignore case.
            string front = m.name.ToLowerInvariant();
            if (HasWord(front, new[] { "metal", "steel", "iron", "pipe", "grate", "alumin", "copper", "tread", "glass", "vent" })
                || (!lenient && HasWord(front, new[] { "wood", "plank", "ceramic" }))) return false;
            if (m.HasProperty("_Metallic"))
            {
                // When a mask map is assigned and a remap maximum exists, that maximum is compared
                // to 0.5 instead of the plain metallic value.
                float metallic = m.HasProperty("_MaskMap") && m.GetTexture("_MaskMap") != null && m.HasProperty("_MetallicRemapMax")
                    ? m.GetFloat("_MetallicRemapMax")
                    : m.GetFloat("_Metallic");
                if (metallic > 0.5f) return false;
            }
            return true;
        }

        // True for a collider broad enough to be structure: at least 1.2 m
        // across and 2 m long on the ground plane.
        private static bool IsStructure(Collider collider)
        {
            // A 1 × 3 m collider fails (1 < 1.2); a 1.5 × 2 m one passes.
            Vector3 size = collider.bounds.size;
            return Mathf.Min(size.x, size.z) >= 1.2f && Mathf.Max(size.x, size.z) >= 2f;
        }

        // A point settled onto the surface below it along -up, on this tile
        // only; the hit is kept for the growth check.
        private bool Ground(Vector3 point, Vector3 up, out Vector3 snapped)
        {
            snapped = point;
            if (_tile == null) return false;
            RaycastHit hit;
            // The ray starts 0.25 m above the point and runs 0.5 m, so only surfaces within 0.25 m
            // either side along up are found.
            if (!Physics.Raycast(point + up * 0.25f, -up, out hit, 0.5f, SurfaceMask, QueryTriggerInteraction.Ignore))
                return false;
            // A dot of 0.8 accepts normals within about 37° of up.
            if (Vector3.Dot(hit.normal, up) < 0.8f || !Fixed(hit, _tile)) return false;
            // _groundHit is set before the structure test, so after a false return it can still
            // hold this ray's hit.
            _groundHit = hit;
            // On a floor, only on broad structure.
            if (up.y > 0.8f && !IsStructure(hit.collider)) return false;
            snapped = hit.point;
            return true;
        }

        // Rubble on the floor along a wall: rock chunks, drifting grit, long
        // strips, cans, crushed debris and sheets.
        private void Litter(Vector3 start, Vector3 axis, float length, Vector3 wallOut, Vector3 up, int count, in Supplies supplies, Random random)
        {
            if (_pile == null) return;
            float anchor = Range(random, 0f, length);
            for (int i = 0; i < count; i++)
            {
                // most pieces cluster near the previous one, the rest scatter
                // along the run
                anchor = random.NextDouble() < 0.6
                    ? Mathf.Clamp(anchor + Range(random, -0.35f, 0.35f), 0f, length)
                    : Range(random, 0f, length);
                Vector3 at = start + axis * anchor;
                Quaternion orient = FlavorGeometry.Facing(up) * Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
                Quaternion lean = Quaternion.AngleAxis(Range(random, -18f, 18f), Vector3.Cross(up, wallOut));
                // The branches form one else-if chain, so a draw whose supply is null falls
                // through to the next kind whose supply exists. Rocks take 46% of draws, grit 16%,
                // strips 10%, cans 9%, crushed debris 9% and sheets 10%.
                double kind = random.NextDouble();
                if (kind < 0.46 && supplies.Rocks != null)
                {
                    // chunks against the wall, small ones scattered further out,
                    // larger ones now and then with smaller companions
                    double size = random.NextDouble();
                    // 60% of rocks are 2–5 cm, 32% are 5–11 cm and 8% are 12–24 cm.
                    float scale = size < 0.6 ? Range(random, 0.02f, 0.05f) : size < 0.92 ? Range(random, 0.05f, 0.11f) : Range(random, 0.12f, 0.24f);
                    // Pieces under 6 cm slide up to 0.7 m out. Larger ones start at least 0.4 ×
                    // scale from the wall: a 0.2 m rock goes 0.08–0.6 m out.
                    float slide = scale < 0.06f ? Range(random, 0.02f, 0.7f) : Range(random, scale * 0.4f, 0.6f);
                    Vector3 point;
                    if (Ground(at + wallOut * slide, up, out point))
                    {
                        FlavorGeometry lump = _pile.For(supplies.Rocks[random.Next(0, supplies.Rocks.Length)]);
                        lump.AddLump(point + up * (scale * 0.3f), up, scale, random);
                        // Only pieces over 6 cm get companions, zero to three of them. Each is
                        // 25–55% of the size and lies within ±scale of the rock.
                        int pairing = scale > 0.06f ? random.Next(0, 4) : 0;
                        for (int p = 0; p < pairing; p++)
                        {
                            float half = scale * Range(random, 0.25f, 0.55f);
                            Vector3 sat = point + axis * Range(random, -scale, scale) + wallOut * Range(random, -scale, scale);
                            Vector3 at2;
                            if (Ground(sat, up, out at2)) lump.AddLump(at2 + up * (half * 0.3f), up, half, random);
                        }
                    }
                }
                else if (kind < 0.62 && supplies.Dirt != null)
                {
                    // drifting grit, hugging the wall
                    Vector3 size = new Vector3(Range(random, 0.04f, 0.12f), Range(random, 0.012f, 0.025f), Range(random, 0.04f, 0.1f));
                    Vector3 point;
                    if (Ground(at + wallOut * Range(random, 0.05f, 0.6f), up, out point))
                        _pile.For(supplies.Dirt).AddSlab(point + up * (size.y * 1.3f + Buried), lean * orient, size, 0.3f, random);
                }
                else if (kind < 0.72 && supplies.Trash != null)
                {
                    // a long strip laid roughly along the wall, only where the
                    // ground holds under both ends
                    Vector3 laid = Quaternion.AngleAxis(Range(random, -40f, 40f), up) * axis;
                    float pitch = Range(random, -12f, 12f);
                    Vector3 size = new Vector3(Range(random, 0.025f, 0.05f), Range(random, 0.008f, 0.014f), Range(random, 0.25f, 0.55f));
                    Quaternion orientation = Quaternion.AngleAxis(pitch, Vector3.Cross(up, laid)) * Quaternion.LookRotation(laid, up);
                    // The tilt lifts one end by |sin pitch| × length. For 12° and 0.55 m that is
                    // about 0.11 m, added to the height so the strip clears the ground.
                    float rise = Mathf.Abs(Mathf.Sin(pitch * Mathf.Deg2Rad)) * size.z;
                    Vector3 point = at + wallOut * Range(random, 0.06f, 0.5f);
                    Vector3 a2, b;
                    // The centre and both ends, size.z either way along the strip, must all find
                    // ground.
                    if (Ground(point, up, out a2) && Ground(point + laid * size.z, up, out b) && Ground(point - laid * size.z, up, out b))
                        _pile.For(supplies.Trash[0]).AddSlab(a2 + up * (size.y + rise + 0.005f), orientation, size, 0.08f, random);
                }
                else if (kind < 0.81 && supplies.Trash != null)
                {
                    // cans
                    float size = Range(random, 0.03f, 0.045f);
                    Vector3 point;
                    if (Ground(at + wallOut * Range(random, 0.05f, 0.7f), up, out point))
                        _pile.For(supplies.Trash[random.Next(1, 3)]).AddCan(point + up * size, orient, size, Range(random, 0.04f, 0.09f), random);
                }
                else if (kind < 0.9 && supplies.Trash != null)
                {
                    // crushed debris
                    float size = Range(random, 0.03f, 0.06f);
                    Vector3 point;
                    if (Ground(at + wallOut * Range(random, 0.03f, 0.7f), up, out point))
                        _pile.For(supplies.Trash[3]).AddLump(point + up * (size * 0.4f), up, size, random, 1.9f);
                }
                else if (supplies.Trash != null)
                {
                    // sheets
                    Vector3 size = new Vector3(Range(random, 0.05f, 0.12f), 0.003f, Range(random, 0.04f, 0.09f));
                    Vector3 point;
                    if (Ground(at + wallOut * Range(random, 0.05f, 0.7f), up, out point))
                        _pile.For(supplies.Trash[1]).AddSlab(point + up * 0.008f, lean * orient, size, 0.25f, random);
                }
            }
        }

        // Under openings: now and then a dripstone hanging from the surface
        // where there is headroom below, cloth strips over the edge, and
        // splinters.
        private void Hanging(Vector3 start, Vector3 axis, float length, Vector3 wallOut, Vector3 down, int count, in Supplies supplies, Random random)
        {
            if (_pile == null) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 at;
                if (!Ground(start + axis * Range(random, 0f, length) + wallOut * Range(random, 0.03f, 0.35f), down, out at)) continue;
                // Moving against down sinks the anchor Buried into the surface it hangs from.
                at -= down * Buried;
                double kind = random.NextDouble();
                if (kind < 0.7 && supplies.Dirt != null)
                {
                    float floor = Range(random, 0.25f, 0.95f);
                    // Reach is the smaller of a 0.25–0.95 m draw and the clearance less Headroom.
                    // Under 12 cm nothing hangs.
                    float reach = Mathf.Min(floor, Clearance(at, down) - Headroom);
                    if (reach >= 0.12f)
                    {
                        // _groundHit here is the ceiling hit from the Ground call at the top of
                        // this loop.
                        if (random.NextDouble() < DripShare && Has(FlavorFeature.Dripstones) && Grows(_groundHit, lenient: true))
                            Stalactite(supplies, _groundHit, at, down, reach, reach * Range(random, 0.1f, 0.2f) + 0.02f, random);
                    }
                }
                else if (kind < 0.8 && supplies.Trash != null)
                {
                    // a strip of cloth over the edge: long and thin, hung at an
                    // angle away from the wall
                    Vector3 lean = (down * 0.85f + wallOut * Range(random, 0.2f, 0.7f)).normalized;
                    Vector3 size = new Vector3(Range(random, 0.08f, 0.22f), 0.008f, Range(random, 0.1f, 0.22f));
                    Quaternion orientation = Quaternion.LookRotation(lean, Vector3.Cross(lean, axis));
                    // The centre is pushed size.z along the lean, so the slab hangs from the
                    // anchor instead of being centred on it.
                    _pile.For(supplies.Trash[random.Next(0, 2)]).AddSlab(at + lean * size.z, orientation, size, 0.2f, random);
                }
                else if (supplies.Trash != null)
                {
                    // splinters
                    _pile.For(supplies.Trash[0]).AddShard(at, (down + wallOut * Range(random, 0f, 0.5f)).normalized, Range(random, 0.15f, 0.5f), Range(random, 0.015f, 0.04f), random);
                }
            }
        }

        // A break along a ceiling corner: a ragged opening cut into the
        // ceiling and the wall under it, slabs loosened along its edges and
        // shards hanging from them.
        private void CornerBreak(Vector3 joint, Vector3 axis, Vector3 wallOut, float negative, float positive, Supplies supplies, Random random)
        {
            // Rocks[2] and Growth[2] are used below, so both need at least three entries.
            if (_pile == null || supplies.Dirt == null || supplies.Rocks == null || supplies.Rocks.Length < 3
                || supplies.Growth == null || supplies.Growth.Length < 3) return;
            Vector3 floor = Vector3.down, ceiling = Vector3.up;

            // How far the break runs along the seam: mostly under a metre and a
            // half, sometimes up to three, rarely up to five and a half, and
            // never longer than the seam allows.
            double draw = random.NextDouble();
            float widen = draw < 0.4 ? Range(random, 0.8f, 1.6f) : draw < 0.8 ? Range(random, 1.6f, 3.0f) : Range(random, 3.0f, 5.5f);
            // The cap leaves 0.15 m at each end of the seam. A break narrower than 0.7 m is
            // skipped.
            widen = Mathf.Min(widen, negative + positive - 0.3f);
            if (widen < 0.7f) return;
            // centred somewhere along the seam where the whole width fits
            float reach = -negative + widen * 0.5f;
            float limit = positive - widen * 0.5f;
            // Example: with negative 2, positive 3 and widen 1.5, the centre falls between -1.25
            // and 2.25. If the bounds meet, it takes their midpoint.
            float along = reach < limit ? Range(random, reach, limit) : (reach + limit) * 0.5f;
            // how deep the break reaches into each of the two faces
            int shape = random.Next(0, 5);
            float outLimit, upLimit;
            switch (shape)
            {
                case 0: outLimit = Range(random, 0.9f, 2.4f); upLimit = Range(random, 0.25f, 0.9f); break;
                case 1: outLimit = Range(random, 0.25f, 0.8f); upLimit = Range(random, 0.9f, 2.2f); break;
                // This shape also widens the break by 30%, under the same cap.
                case 2: outLimit = Range(random, 0.35f, 0.8f); upLimit = Range(random, 0.35f, 0.8f); widen = Mathf.Min(widen * 1.3f, negative + positive - 0.3f); break;
                case 3: outLimit = Range(random, 0.5f, 1.6f); upLimit = Range(random, 0.5f, 1.6f); break;
                default: outLimit = Range(random, 1f, 2f); upLimit = Range(random, 0.8f, 1.6f); break;
            }
            outLimit = Mathf.Min(outLimit, 2.5f);
            upLimit = Mathf.Min(upLimit, 2.2f);
            // Both faces must lie flush against solid surface. The chosen spot
            // is tried first, then three others along the seam, each with the
            // depths shrunk once if they do not fit.
            Vector3 breakOut = Vector3.zero, breakUp = Vector3.zero;
            Vector3 formOut = Vector3.zero, formUp = Vector3.zero;
            bool braced = false;
            float stayU = outLimit, stayV = upLimit;
            // Pass 0 keeps the chosen spot, so the first entry is never read. The other passes try
            // the middle of the free range, then 12% and 88% along it.
            float[] cuts = { -1f, 0.5f, 0.12f, 0.88f };
            for (int pass = 0; pass < cuts.Length && !braced; pass++)
            {
                if (pass > 0)
                {
                    // no room to move along the seam
                    if (reach >= limit) break;
                    along = Mathf.Lerp(reach, limit, cuts[pass]);
                }
                // The depths are reset on every pass, so shrinking at one position does not carry
                // over to the next.
                outLimit = stayU;
                upLimit = stayV;
                for (int shrink = 0; shrink < 2 && !braced; shrink++)
                {
                    float outR = outLimit + 0.15f, upR = upLimit + 0.15f;
                    // Each form spans from 6 cm off the seam to the depth plus 0.15 m, centred
                    // halfway.
                    formOut = joint + axis * along + wallOut * ((0.06f + outR) * 0.5f);
                    formUp = joint + axis * along + floor * ((0.06f + upR) * 0.5f);
                    Vector3 slideOut = formOut, slideUp = formUp;
                    if (Flush(ref formOut, axis, wallOut, widen * 0.5f + 0.15f, (outR - 0.06f) * 0.5f, floor, 0.12f)
                        && Flush(ref formUp, axis, floor, widen * 0.5f + 0.15f, (upR - 0.06f) * 0.5f, wallOut, 0.12f))
                    {
                        // The shift Flush applied to each form is kept and added to the face
                        // origins and loose slabs, so they follow the same move.
                        breakOut = formOut - slideOut;
                        breakUp = formUp - slideUp;
                        braced = true;
                    }
                    else { outLimit *= 0.6f; upLimit *= 0.6f; }
                }
            }
            // A fit is also dropped when both depths have shrunk under 30 cm.
            if (!braced || (outLimit < 0.3f && upLimit < 0.3f)) return;
            float phase = (float)random.NextDouble() * 100f;
            // two breaks in five have stepped, sawn-looking edges
            bool tilted = random.NextDouble() < 0.4;
            float opening = widen + 0.3f;
            // a grid of cells of about 6 cm over each face
            int columns = Mathf.Clamp(Mathf.CeilToInt(opening / 0.06f), 8, 100);
            float stepU = opening / columns;
            int rows = Mathf.Clamp(Mathf.CeilToInt((outLimit + 0.15f) / 0.06f), 6, 60);
            int ceilRows = Mathf.Clamp(Mathf.CeilToInt((upLimit + 0.15f) / 0.06f), 6, 60);
            float stepOut = (outLimit + 0.15f) / rows;
            float stepUp = (upLimit + 0.15f) / ceilRows;
            float[] reaches = BreakReach(columns, stepU, 0.15f, widen, outLimit, random.Next(0, 4), Range(random, 0.2f, 0.8f), tilted, phase);
            // The two profiles draw their own shape and peak, and their noise phases are 40 apart,
            // so the lips differ.
            float[] lips = BreakReach(columns, stepU, 0.15f, widen, upLimit, random.Next(0, 4), Range(random, 0.2f, 0.8f), tilted, phase + 40f);
            float low = along - widen * 0.5f - 0.15f;
            Vector3 ceiledOrigin = joint + axis * low + breakOut;
            // The wall face is built upward from its lowest row, so its origin sits ceilRows *
            // stepUp below the seam. With fromTop false, the row at the seam has zero taper.
            Vector3 floorOrigin = joint + axis * low + floor * (ceilRows * stepUp) + breakUp;
            // cut both faces; nothing more if neither has a broken cell
            bool ceilMade = BreakFace(ceiledOrigin, axis, wallOut, floor, formOut, columns, rows, stepU, stepOut, reaches, true, supplies, random);
            bool floorMade = BreakFace(floorOrigin, axis, ceiling, wallOut, formUp, columns, ceilRows, stepU, stepUp, lips, false, supplies, random);
            if (!ceilMade && !floorMade) return;
            _cornerBreaksThisTile++;
            FlavorGeometry loose = _pile.For(supplies.Rocks[2]);
            // slabs loosened along the lips, one every ten to twenty centimetres
            float chunk = Range(random, 0.11f, 0.17f);
            float walk = Range(random, 0.05f, chunk);
            while (walk < widen)
            {
                // The 0.15 m margin turns the walk distance into a grid column.
                int column = Mathf.Clamp(Mathf.RoundToInt((walk + 0.15f) / stepU), 0, columns);
                float fromStart = low + column * stepU;
                float depth = Range(random, 0.016f, 0.034f);
                // most steps leave a slab on the ceiling's lip, the wall's lip
                // or both
                double rim = random.NextDouble();
                // In a fifth of steps no slab is placed. In the rest, rim above 0.35
                // puts slabs on both lips, and rim from 0.2 to 0.27 puts one on the wall lip only.
                if (rim >= 0.2)
                {
                    if (reaches[column] > 0.15f && rim > 0.35)
                    {
                        float crack = reaches[column] * Range(random, 0.7f, 1.05f);
                        Vector3 at = joint + axis * fromStart + wallOut * (crack * 0.5f) + floor * 0.03f + breakOut;
                        loose.AddSlab(at, Quaternion.LookRotation(wallOut, floor), new Vector3(depth, Range(random, 0.006f, 0.011f), crack * 0.5f), 0.1f, random);
                    }
                    if (lips[column] > 0.15f && (rim > 0.35 || rim < 0.27))
                    {
                        float crack = lips[column] * Range(random, 0.6f, 1.05f);
                        Vector3 at = joint + axis * fromStart + floor * (crack * 0.5f) + wallOut * 0.03f + breakUp;
                        loose.AddSlab(at, Quaternion.LookRotation(floor, wallOut), new Vector3(depth, Range(random, 0.006f, 0.011f), crack * 0.5f), 0.1f, random);
                    }
                }
                walk += chunk * Range(random, 0.8f, 1.25f);
            }
            // and shards hanging from the lips, where there is headroom below
            FlavorGeometry small = _pile.For(supplies.Growth[2]);
            // Next excludes its upper bound, so this gives 1 to 2 + round(widen × 1.5)
            // shards.
            int pieces = random.Next(1, 3 + Mathf.RoundToInt(widen * 1.5f));
            for (int p = 0; p < pieces; p++)
            {
                int column = random.Next(0, columns + 1);
                float fromStart = low + column * stepU;
                // A shard hangs from the ceiling lip when that lip is deeper than 0.2 m and the
                // wall lip is not. When both are deep enough, the ceiling lip gets six in ten.
                bool frontier = reaches[column] > 0.2f && (lips[column] <= 0.2f || random.NextDouble() < 0.6);
                Vector3 at = frontier
                    ? joint + axis * fromStart + wallOut * reaches[column] + floor * 0.02f + breakOut
                    : joint + axis * fromStart + floor * lips[column] + wallOut * 0.02f + breakUp;
                if (!frontier && lips[column] <= 0.2f) continue;
                // Ceiling shards leave Headroom below them and wall shards 0.4 m. A shard shorter
                // than 15 cm is skipped.
                float length = Mathf.Min(Range(random, 0.3f, 1.3f), Clearance(at, floor) - (frontier ? Headroom : 0.4f));
                if (length < 0.15f) continue;
                Vector3 leaning = (floor + wallOut * Range(random, 0f, 0.35f) + axis * Range(random, -0.1f, 0.1f)).normalized;
                small.AddShard(at, leaning, length, Range(random, 0.012f, 0.028f), random);
            }
        }

        // A ragged depth profile for a broken edge: zero outside the break's
        // width, inside one of four shapes — an arch, a single peak, two humps
        // or a flat-topped plateau — roughened with noise, optionally stepped,
        // and zero where too shallow.
        private static float[] BreakReach(int columns, float step, float margin, float width, float amplitude, int shape, float peak, bool stepped, float seed)
        {
            float[] profile = new float[columns + 1];
            for (int column = 0; column <= columns; column++)
            {
                // t runs 0 to 1 across the break width once the margin is removed; columns outside
                // stay zero.
                float t = (column * step - margin) / width;
                if (t <= 0f || t >= 1f) continue;
                float rise;
                switch (shape)
                {
                    case 0: rise = Mathf.Pow(Mathf.Sin(Mathf.PI * t), 0.7f); break;
                    // A straight-sided peak at t = peak, between 0.2 and 0.8.
                    case 1: rise = t < peak ? t / peak : (1f - t) / (1f - peak); break;
                    // The second hump reaches 70% of the first.
                    case 2: rise = Mathf.Max(Mathf.Sin(Mathf.PI * Mathf.Clamp01(t * 2f)), 0.7f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t * 2f - 1f))); break;
                    // It rises over the first and last 20% of the width and is flat in between.
                    default: rise = Mathf.SmoothStep(0f, 1f, Mathf.Min(t, 1f - t) * 5f); break;
                }
                // The broad noise scales reach by 0.7 to 1.3, and the fine noise adds up to ±0.06.
                float wobble = 0.7f + 0.6f * Mathf.PerlinNoise(t * width * 3.2f + seed, seed * 0.37f)
                    + 0.12f * (Mathf.PerlinNoise(t * width * 14f + seed, 5.1f) - 0.5f);
                float reach = amplitude * rise * wobble;
                if (stepped) reach = Mathf.Round(reach / 0.11f) * 0.11f;   // steps of 11 cm
                // Stepping rounds to multiples of 0.11, so 0.06 becomes 0.11 and 0.05 becomes 0.
                // Anything left under 7 cm is zeroed.
                profile[column] = reach < 0.07f ? 0f : reach;
            }
            return profile;
        }

        // One broken face: a heightfield cut in along the reach profile,
        // textured like the wall where its material can be found and like
        // dirt otherwise, with a thin growth layer over the broken cells.
        private bool BreakFace(Vector3 origin, Vector3 axisU, Vector3 axisV, Vector3 normal, Vector3 textureCentre,
            int columns, int rows, float stepU, float stepV, float[] reach, bool fromTop, Supplies supplies, Random random)
        {
            float[] vertices = new float[(columns + 1) * (rows + 1)];
            float[] depths = new float[vertices.Length];
            float seed = (float)random.NextDouble() * 100f;
            float depth = Range(random, 0.05f, 0.1f);
            // Depth falls off past the lip; cells inside the reach get growth.
            bool anyCells = false;
            for (int row = 0; row <= rows; row++)
            {
                float taper = fromTop ? row * stepV : (rows - row) * stepV;
                for (int column = 0; column <= columns; column++)
                {
                    int i = row * (columns + 1) + column;
                    float limit = reach[column];
                    // A cell takes the deepest of its own and its two neighbours' reach, so
                    // columns beside a break are shaped too. Only cells with all three under 7 cm
                    // get the flat -0.01.
                    float facing = Mathf.Max(limit, Mathf.Max(reach[Mathf.Max(column - 1, 0)], reach[Mathf.Min(column + 1, columns)]));
                    float worked = limit - taper;
                    float u = column * stepU;
                    float face = Soft(0.22f, 0.5f, Mathf.PerlinNoise(u * 8f + seed, taper * 8f + seed));
                    float chip = Soft(0.55f, 0.72f, Mathf.PerlinNoise(u * 11f + seed + 30f, taper * 11f + seed));
                    depths[i] = facing < 0.07f ? -0.01f
                        : Ridge(worked, 0f, 0.1f) * depth * Mathf.Lerp(0.3f, 1f, face)
                        + Ridge(worked, -0.1f, 0.08f) * depth * 0.4f * chip
                        - Buried;
                    // A vertex of -1 marks a cell with no growth. Broken cells get a layer 1.2 to
                    // 2.4 cm thick.
                    if (worked > 0.02f)
                    {
                        vertices[i] = 0.012f + 0.012f * Mathf.PerlinNoise(u * 14f + seed, taper * 14f);
                        anyCells = true;
                    }
                    else vertices[i] = -1f;
                }
            }
            if (!anyCells) return false;
            Material surface;
            Vector2 offset, span, side;
            if (WallTexture(textureCentre, axisU, axisV, normal, out surface, out offset, out span, out side) && surface != null)
            {
                Vector3 facedCorner = origin - textureCentre;
                // This projects the corner's offset from textureCentre onto both axes through span
                // and side, so the broken face continues the wall's texture coordinates.
                Vector2 mapped = offset + span * Vector3.Dot(facedCorner, axisU) + side * Vector3.Dot(facedCorner, axisV);
                _pile.For(surface).AddHeightfield(origin, axisU, axisV, normal, columns, rows, stepU, stepV, depths, 1f, false, mapped, span, side);
            }
            else _pile.For(supplies.Dirt).AddHeightfield(origin, axisU, axisV, normal, columns, rows, stepU, stepV, depths, 2f);
            _pile.For(supplies.Growth[2]).AddHeightfield(origin, axisU, axisV, normal, columns, rows, stepU, stepV, vertices, 2f);
            return true;
        }

        // Mould patches on walls: random points in the tile, clear of nearby
        // surfaces, each a decal of 1.8 to 4.6 metres kept apart from the
        // patches already placed.
        private System.Collections.IEnumerator Moulds(Tile tile, Bounds bounds, Random random, List<GameObject> made, QualityPlan plan)
        {
            // Only when the mould feature is on.
            if (!FlavorFeatures.Has(FlavorFeature.Mould)) yield break;
            // 40% of MoldPerTile, at least one: 5 gives 2. Each wanted patch gets 24 tries.
            int target = Mathf.Max(1, plan.MoldPerTile * 4 / 10);
            int placed = 0;
            int attempts = target * 24;
            for (int i = 0; i < attempts && placed < target; i++)
            {
                if (SliceUp()) yield return null;
                Vector3 point = SamplePoint(bounds, random);
                // The sampled point needs 0.2 m of free space around it.
                if (Physics.CheckSphere(point, 0.2f, SurfaceMask, QueryTriggerInteraction.Ignore)) continue;
                RaycastHit hit;
                if (!HitWall(point, random, out hit) || !Fixed(hit, tile)) continue;
                float width = Range(random, 1.8f, 4.6f);
                float depth = width * Range(random, 0.7f, 1.3f);
                float removed = Mathf.Max(width, depth) * 0.5f;
                bool near = false;
                for (int j = 0; j < _moldSpots.Count; j++)
                {
                    // Patches keep 1.1 × the sum of their half-sizes apart: two 4 m patches stay
                    // 4.4 m apart.
                    float reach = (removed + _moldRadii[j]) * 1.1f;
                    if ((_moldSpots[j] - hit.point).sqrMagnitude < reach * reach) { near = true; break; }
                }
                if (near) continue;
                int before = _decalsThisTile;
                PlaceOnFace(tile, made, Pick(_molds, random), hit.point, hit.normal, width, depth, plan, Range(random, 0.8f, 1f), random);
                // A patch counts, and its spot is kept, only if the decal count rose.
                if (_decalsThisTile <= before) continue;
                placed++;
                _moldSpots.Add(hit.point);
                _moldRadii.Add(removed);
            }
        }

        /// <summary>
        /// Three to five cracks run out from a hole's rim, spread evenly around it with jitter.
        /// </summary>
        private void Radiate(Vector3 centre, Vector3 normal, float hole, Supplies supplies, Random random)
        {
            Vector3 a, b;
            Frame(normal, out a, out b);
            float phase = Range(random, 0f, Mathf.PI * 2f);
            int rays = random.Next(3, 6);
            for (int r = 0; r < rays; r++)
            {
                // Each ray stays within ±0.3 of its slot: with four rays, 90° apart ±27°.
                float angle = phase + (r + Range(random, -0.3f, 0.3f)) / rays * Mathf.PI * 2f;
                Vector3 dir = a * Mathf.Cos(angle) + b * Mathf.Sin(angle);
                float length = Range(random, 1.2f, 3f);
                // Centring each crack half its length past half the hole makes it start at the
                // rim, with hole taken as a diameter.
                Crack(centre + dir * (hole * 0.5f + length * 0.5f), normal, dir, length,
                    Range(random, 0.012f, 0.035f), 0.3f, Range(random, 0.025f, 0.04f), 0.02f, supplies, random);
            }
        }

        // A hole through a surface, bridged by slivers standing across it and
        // a lattice of slats over the gap.
        private bool Opening(Vector3 centre, Vector3 normal, float radius, Supplies supplies, Random random)
        {
            // 70–100% of the size
            float outer = radius * Range(random, 0.7f, 1.0f);
            if (!Hollow(centre, normal, radius, outer, true, 1.3f, supplies, random)
                || _pile == null || supplies.Trash == null || supplies.Trash.Length == 0) return false;
            Vector3 tangentA, tangentB;
            Frame(normal, out tangentA, out tangentB);
            FlavorGeometry slivers = _pile.For(supplies.Trash[0]);
            // slivers across the gap, standing on edge — chords so the
            // silhouette never pokes past the hole
            {
                // One sliver for every 0.4 m of diameter, at least two: radius 1 gives five.
                int count = Mathf.Max(2, Mathf.RoundToInt(radius * 2f / 0.4f));
                for (int i = 0; i < count; i++)
                {
                    float across = Mathf.Lerp(-radius * 0.8f, radius * 0.8f, (float)i / (count - 1));
                    // Half of the chord at offset across. At 80% of the radius that is 0.6 ×
                    // outer.
                    float half = outer * Mathf.Sqrt(Mathf.Max(0f, 1f - across * across / (radius * radius)));
                    if (half < 0.1f) continue;
                    if (random.NextDouble() < 0.12) continue;   // one or two missing
                    slivers.AddSlab(centre + tangentA * across + normal * 0.075f, Quaternion.LookRotation(tangentB, normal),
                        new Vector3(0.035f, 0.03f, half), 0.05f, random);
                }
            }
            // slats across the hole the other way, shorter than the chord they
            // lie on
            {
                // One slat for every 14 cm across the hole, at least two.
                int count = Mathf.Max(2, Mathf.RoundToInt(outer * 2f / 0.14f));
                for (int i = 0; i < count; i++)
                {
                    float along = Mathf.Lerp(-outer * 0.85f, outer * 0.85f, (float)i / (count - 1));
                    // The chord of an ellipse with axes outer and radius. Each slat is 60–100% of
                    // it, shifted only as far as keeps it within the chord.
                    float drop = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along / (outer * outer)));
                    if (drop < 0.1f) continue;
                    if (random.NextDouble() < 0.3) continue;    // three in ten are missing: a lattice, not a slab
                    float half = drop * Range(random, 0.6f, 1f);
                    slivers.AddSlab(centre + tangentB * along + tangentA * Range(random, -drop + half, drop - half) + normal * 0.026f,
                        Quaternion.LookRotation(tangentA, normal), new Vector3(0.018f, 0.007f, half), 0.08f, random);
                }
            }
            return true;
        }
    }
}
