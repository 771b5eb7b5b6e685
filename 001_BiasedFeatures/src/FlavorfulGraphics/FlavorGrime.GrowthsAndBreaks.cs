/*
 * Builds procedural growths and damage on level surfaces: low bumps, fungus and moss patches, and
 * veins as heightfield grids laid on a surface plane; roots, hanging strands and rebar as tubes;
 * cracks around craters; and rubble below collapses. Each generator takes a centre and normal and
 * builds a tangent frame with Frame. It checks the patch lies on the surface with Flush, fills a
 * height grid or point path, and passes it to the geometry bucket that _pile.For returns for a
 * material. Veins and Tendrils are coroutines that sample random points in a tile's bounds,
 * raycast to a surface, and skip spots too close to earlier ones kept in _veinSpots and
 * _tendrilSpots. They yield whenever SliceUp returns true. Texel finds the material and UV under a
 * point, keeping each mesh's vertex, triangle and UV arrays in _meshData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;
namespace BiasedFeatures.FlavorfulGraphics
{
    internal sealed partial class FlavorGrime
    {
        /// <summary>
        /// Finds the material and texture UV under a surface point. The ray starts 0.25 above the
        /// point and runs 0.5 against the normal, so it only finds surfaces within 0.25 of the
        /// point on either side. It uses the physics hit's UV first, then falls back to searching
        /// the render mesh's triangles.
        /// </summary>
        private bool Texel(Vector3 point, Vector3 normal, out Vector2 uv, out Material material)
        {
            uv = Vector2.zero;
            material = null;
            if (!Physics.Raycast(point + normal * 0.25f, -normal, out RaycastHit hit, 0.5f, SurfaceMask, QueryTriggerInteraction.Ignore))
                return false;
            Renderer renderer = hit.collider.GetComponentInParent<Renderer>();
            if (renderer == null)
                return false;
            Material[] sharedMaterials = renderer.sharedMaterials;
            // The physics UV is only used when the renderer lacks a MeshFilter or
            // FlavorAlign.IsAligned is false for its mesh; aligned meshes always take the triangle
            // search below.
            if (!(renderer.TryGetComponent<MeshFilter>(out MeshFilter aligned) && FlavorAlign.IsAligned(aligned.sharedMesh)))
            {
                // A textureCoord of exactly zero counts as no UV, so a real UV at the origin also
                // falls through to the triangle search.
                if (hit.collider is MeshCollider meshCollider && meshCollider.sharedMesh != null && hit.textureCoord != Vector2.zero)
                {
                    material = FlavorGrime.MaterialOf(meshCollider.sharedMesh, hit.triangleIndex, sharedMaterials);
                    if (material != null)
                    {
                        uv = hit.textureCoord;
                        return true;
                    }
                }
            }
            // The fallback needs a readable mesh on the renderer's own object, so its vertices
            // share the renderer's local space used below.
            if (!renderer.TryGetComponent<MeshFilter>(out MeshFilter filter) || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                return false;
            Mesh mesh = filter.sharedMesh;
            // Reading Mesh.vertices, triangles and uv returns new arrays on each access, so they
            // are read once per mesh and kept for later calls.
            if (!this._meshData.TryGetValue(mesh, out ValueTuple<Vector3[], int[], Vector2[]> cache))
            {
                cache = new ValueTuple<Vector3[], int[], Vector2[]>(mesh.vertices, mesh.triangles, mesh.uv);
                this._meshData[mesh] = cache;
            }
            // UVs must pair one-to-one with vertices; a mesh with no UVs has an empty array and is
            // rejected here.
            if (cache.Item3.Length != cache.Item1.Length)
                return false;
            Vector3 local = renderer.transform.InverseTransformPoint(hit.point);
            // Linear scan of every triangle; the first one whose plane passes near the point and
            // which contains it wins.
            for (int index = 0; index + 2 < cache.Item2.Length; index += 3)
            {
                Vector3 first = cache.Item1[cache.Item2[index]];
                Vector3 second = cache.Item1[cache.Item2[index + 1]];
                Vector3 third = cache.Item1[cache.Item2[index + 2]];
                Vector3 cross = Vector3.Cross(second - first, third - first);
                // Skips degenerate triangles and any triangle whose plane is more than 0.05 local
                // units from the point.
                if (cross.sqrMagnitude < 1e-10f || Mathf.Abs(Vector3.Dot(cross.normalized, local - first)) > 0.05f)
                    continue;
                Vector3 edge1 = second - first;
                Vector3 edge2 = third - first;
                Vector3 offset = local - first;
                float d11 = Vector3.Dot(edge1, edge1);
                float d12 = Vector3.Dot(edge1, edge2);
                float d22 = Vector3.Dot(edge2, edge2);
                float d01 = Vector3.Dot(offset, edge1);
                float d02 = Vector3.Dot(offset, edge2);
                // Barycentric weights by the dot-product method. At the first vertex d01 and d02
                // are 0, giving weights 1, 0, 0. At the second vertex offset equals edge1, so d01
                // = d11 and d02 = d12, which gives weight2 = 1 and weight3 = 0.
                float denominator = d11 * d22 - d12 * d12;
                if (Mathf.Abs(denominator) < 1e-12f)
                    continue;
                float weight2 = (d22 * d01 - d12 * d02) / denominator;
                float weight3 = (d11 * d02 - d12 * d01) / denominator;
                float weight1 = 1f - weight2 - weight3;
                // The -0.002 margin keeps points lying on a shared edge from failing both
                // neighbouring triangles through rounding.
                if (weight1 >= -0.002f && weight2 >= -0.002f && weight3 >= -0.002f)
                {
                    // The triangle number is index / 3. A null material here ends the search
                    // rather than trying later triangles.
                    material = FlavorGrime.MaterialOf(mesh, index / 3, sharedMaterials);
                    if (material == null)
                        return false;
                    uv = cache.Item3[cache.Item2[index]] * weight1 + cache.Item3[cache.Item2[index + 1]] * weight2 + cache.Item3[cache.Item2[index + 2]] * weight3;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Picks the material for a triangle. A single material covers the whole mesh. Otherwise
        /// the triangle's first index is compared with each submesh's index range: triangle 10 has
        /// index 30, which falls in a submesh with indexStart 24 and indexCount 12 (24 to 35).
        /// Returns null when no submesh matches or the submesh has no material slot.
        /// </summary>
        private static Material MaterialOf(Mesh mesh, int triangle, Material[] materials)
        {
            if (materials.Length == 1)
                return materials[0];
            for (int index = 0; index < mesh.subMeshCount && index < materials.Length; ++index)
            {
                UnityEngine.Rendering.SubMeshDescriptor subMesh = mesh.GetSubMesh(index);
                if (triangle * 3 >= subMesh.indexStart && triangle * 3 < subMesh.indexStart + subMesh.indexCount)
                    return materials[index];
            }
            return null;
        }
        /// <summary>
        /// Raises a low, grooved bump over an ellipse with radii rx and ry, textured with the
        /// surface's own material and UVs. The grid covers 5% beyond the ellipse, so its border is
        /// flat.
        /// </summary>
        private bool Warp(Vector3 centre, Vector3 normal, float rx, float ry, FlavorGrime.Supplies supplies, Random random)
        {
            if (this._pile == null)
                return false;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            float u = rx * 1.05f;
            float v = ry * 1.05f;
            // Flush may move the centre by ref before the texture lookup. WallTexture's texel is
            // treated as the UV at the centre, and texelRight and texelUp as UV change per unit
            // along right and up.
            if (!this.Flush(ref centre, right, up, u, v, normal, 0.12f) || !this.WallTexture(centre, right, up, normal, out Material material, out Vector2 texel, out Vector2 texelRight, out Vector2 texelUp) || material == null)
                return false;
            // Aims for 5 cm cells, clamped to 8 to 44 cells per side. With u = 0.5 that is 1.0 /
            // 0.05 = 20 columns of 0.05. With u = 0.1 the 4 columns clamp up to 8, each 0.025
            // wide.
            int columns = Mathf.Clamp(Mathf.CeilToInt(u * 2f / 0.05f), 8, 44);
            int rows = Mathf.Clamp(Mathf.CeilToInt(v * 2f / 0.05f), 8, 44);
            float cellX = u * 2f / columns;
            float cellY = v * 2f / rows;
            float[] heights = new float[(columns + 1) * (rows + 1)];
            float seed = (float) random.NextDouble() * 100f;
            float lift = FlavorGrime.Range(random, 0.06f, 0.13f);
            for (int row = 0; row <= rows; ++row)
            {
                for (int column = 0; column <= columns; ++column)
                {
                    float x = -u + column * cellX;
                    float y = -v + row * cellY;
                    // Elliptical distance: 0 at the centre and 1 on the ellipse, so grid corners
                    // beyond it get inside = 0 and stay flat.
                    float t = Mathf.Sqrt(x * x / (rx * rx) + y * y / (ry * ry));
                    float inside = Mathf.Clamp01(1f - t);
                    // The groove term depends on how far the stretched noise sits from 0.5. A
                    // groove of 1 cuts the height to 55%, giving streaks that run mostly along one
                    // axis.
                    float groove = 1f - FlavorGrime.Soft(0.015f, 0.07f, Mathf.Abs(Mathf.PerlinNoise(x * 1.1f + seed, y * 0.5f + seed) - 0.5f));
                    float height = Mathf.Pow(FlavorGrime.Soft(0f, 0.85f, inside), 1.4f) * lift * (1f - 0.45f * groove);
                    // Every sample is lowered by Buried, so flat cells sit that far beneath the
                    // surface plane.
                    heights[row * (columns + 1) + column] = height - Buried;
                }
            }
            Vector3 origin = centre - right * u - up * v;
            // The UV at the grid's corner is found by stepping back u along texelRight and v along
            // texelUp from the centre's UV.
            this._pile.For(material).AddHeightfield(origin, right, up, normal, columns, rows, cellX, cellY, heights, 1f, false, texel - texelRight * u - texelUp * v, texelRight, texelUp);
            return true;
        }
        /// <summary>
        /// Covers a small rectangle with overlapping round blobs. Moss uses more, lower, shallower
        /// blobs on a 2.5 cm grid; the other kind uses fewer, taller, domed blobs on a 2 cm grid.
        /// </summary>
        private bool Fungus(Vector3 centre, Vector3 normal, bool moss, FlavorGrime.Supplies supplies, Random random)
        {
            if (this._pile == null || supplies.Growth == null)
                return false;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            float halfWidth = FlavorGrime.Range(random, 0.25f, 0.45f);
            float halfHeight = FlavorGrime.Range(random, 0.2f, 0.35f);
            if (!this.Flush(ref centre, right, up, halfWidth, halfHeight, normal, 0.12f))
                return false;
            float step = moss ? 0.025f : 0.02f;
            int columns = Mathf.Clamp(Mathf.CeilToInt(halfWidth * 2f / step), 8, 40);
            int rows = Mathf.Clamp(Mathf.CeilToInt(halfHeight * 2f / step), 8, 40);
            float cellX = halfWidth * 2f / columns;
            float cellY = halfHeight * 2f / rows;
            int blobCount = moss ? random.Next(12, 20) : random.Next(4, 8);
            float[] blobX = new float[blobCount];
            float[] blobY = new float[blobCount];
            float[] blobRadius = new float[blobCount];
            float[] blobHeight = new float[blobCount];
            for (int index = 0; index < blobCount; ++index)
            {
                // Blob centres stay inside 70% of the half extents, which keeps most of each blob
                // on the grid.
                blobX[index] = FlavorGrime.Range(random, -halfWidth * 0.7f, halfWidth * 0.7f);
                blobY[index] = FlavorGrime.Range(random, -halfHeight * 0.7f, halfHeight * 0.7f);
                blobRadius[index] = moss ? FlavorGrime.Range(random, 0.04f, 0.1f) : FlavorGrime.Range(random, 0.04f, 0.12f);
                blobHeight[index] = moss ? FlavorGrime.Range(random, 0.012f, 0.03f) : FlavorGrime.Range(random, 0.04f, 0.09f);
            }
            float seed = (float) random.NextDouble() * 100f;
            float[] heights = new float[(columns + 1) * (rows + 1)];
            for (int row = 0; row <= rows; ++row)
            {
                for (int column = 0; column <= columns; ++column)
                {
                    float x = -halfWidth + column * cellX;
                    float y = -halfHeight + row * cellY;
                    float height = 0f;
                    for (int blob = 0; blob < blobCount; ++blob)
                    {
                        // Distance is in blob radii, so each blob affects only cells within its
                        // own radius.
                        float distance = Mathf.Sqrt((x - blobX[blob]) * (x - blobX[blob]) + (y - blobY[blob]) * (y - blobY[blob])) / blobRadius[blob];
                        if (distance < 1f)
                            height = Mathf.Max(height, blobHeight[blob] * (moss ? 1f - distance * distance : Mathf.Sqrt(1f - distance * distance)));
                    }
                    // The fine noise is added only where some blob covers the cell, so bare cells
                    // stay exactly flat.
                    height += height > 0f ? 0.004f * Mathf.PerlinNoise(x * 20f + seed, y * 20f + seed) : 0f;
                    // Adds up to 0.011 to any covered cell, ramping in over the first 0.004 of
                    // height, so patches rise with a lip at their edge.
                    heights[row * (columns + 1) + column] = 0.011f * FlavorGrime.Soft(0f, 0.004f, height) + height - Buried;
                }
            }
            // Growth slot 4 holds moss and slot 3 the other kind, so Growth needs at least five
            // entries. No UV vectors are passed, unlike the surface-textured patches.
            this._pile.For(supplies.Growth[moss ? 4 : 3]).AddHeightfield(centre - right * halfWidth - up * halfHeight, right, up, normal, columns, rows, cellX, cellY, heights, 3f, false, default(Vector2), default(Vector2), default(Vector2));
            return true;
        }
        /// <summary>
        /// Grows branching roots across a surface breadth-first. Each queue entry is a start point,
        /// heading, width and step count. At most 7 branches are drawn and at most 6 wait in the
        /// queue. Returns true if any branch produced a tube.
        /// </summary>
        private bool Roots(Vector3 centre, Vector3 normal, FlavorGrime.Supplies supplies, Random random)
        {
            if (this._pile == null || supplies.Growth == null)
                return false;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            FlavorGeometry geometry = this._pile.For(supplies.Growth[2]);
            float startAngle = FlavorGrime.Range(random, 0.0f, 6.28318548f);
            float startWidth = FlavorGrime.Range(random, 0.014f, 0.03f);
            bool grew = false;
            int branches = 0;
            Queue<ValueTuple<Vector3, float, float, int>> queue = new Queue<ValueTuple<Vector3, float, float, int>>();
            queue.Enqueue(new ValueTuple<Vector3, float, float, int>(centre, startAngle, startWidth, random.Next(12, 28)));
            while (queue.Count > 0 && branches < 7)
            {
                ValueTuple<Vector3, float, float, int> branch = queue.Dequeue();
                Vector3 start = branch.Item1;
                float angle = branch.Item2;
                float width = branch.Item3;
                int steps = branch.Item4;
                ++branches;
                List<Vector3> points = new List<Vector3>();
                List<float> radii = new List<float>();
                Vector3 to = start;
                for (int index = 0; index < steps; ++index)
                {
                    // Each step turns by up to 0.4 rad and moves 0.09 in the surface plane.
                    angle += FlavorGrime.Range(random, -0.4f, 0.4f);
                    to += (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * 0.09f;
                    // Radius tapers from the full width to 25% over the branch, scaled by noise
                    // between 0.8 and 1.3 that differs per branch.
                    float radius = width * Mathf.Lerp(1f, 0.25f, (float) index / steps) * (0.8f + 0.5f * Mathf.PerlinNoise(index * 0.9f + branches * 7f, 0.5f));
                    Vector3 hit;
                    // A branch stops at the first step where OnWall fails, so roots end at surface
                    // edges instead of floating.
                    if (!this.OnWall(to, normal, radius * 0.55f, out hit))
                        break;
                    points.Add(hit);
                    radii.Add(radius);
                    // After the third step there is a 10% chance per step to queue a side branch.
                    // It turns 0.5 to 1.1 rad to one side, has 65% of the width, and gets half the
                    // remaining steps plus 3. From a 20-step branch at step 5 that is 15 / 2 + 3 =
                    // 10 steps.
                    if (index > 2 && queue.Count < 6 && random.NextDouble() < 0.1)
                        queue.Enqueue(new ValueTuple<Vector3, float, float, int>(to, angle + (random.NextDouble() < 0.5 ? -1f : 1f) * FlavorGrime.Range(random, 0.5f, 1.1f), width * 0.65f, (steps - index) / 2 + 3));
                }
                // A branch needs at least three points to make a tube; shorter ones are dropped.
                if (points.Count >= 3)
                {
                    geometry.AddTube(points.ToArray(), radii.ToArray(), 6);
                    grew = true;
                }
            }
            return grew;
        }
        /// <summary>
        /// Coroutine that places up to DripsPerTile veins (at least one) in a tile, trying 20
        /// random samples per vein.
        /// </summary>
        private IEnumerator Veins(Bounds bounds, Random random, QualityPlan plan)
        {
            if (!FlavorFeatures.Has(FlavorFeature.Veins))
                yield break;
            int count = Mathf.Max(1, plan.DripsPerTile);
            if (this._pile == null || this._tile == null)
                yield break;
            int placed = 0;
            int attempts = count * 20;
            float gap = FlavorGrime.Spacing(bounds, count);
            for (int tries = 0; tries < attempts && placed < count; ++tries)
            {
                if (this.SliceUp())
                    yield return null;
                Vector3 sample = FlavorGrime.SamplePoint(bounds, random);
                double pick = random.NextDouble();
                Vector3 direction;
                RaycastHit hit;
                // 60% of samples look for a wall, and only from points at least 0.2 clear of any
                // surface. 20% look down for a floor and 20% up for a ceiling. The direction found
                // becomes the vein's normal.
                if (pick < 0.6)
                {
                    if (Physics.CheckSphere(sample, 0.2f, SurfaceMask, QueryTriggerInteraction.Ignore) || !FlavorGrime.HitWall(sample, random, out hit))
                        continue;
                    direction = FlavorGrime.Horizontal(hit.normal);
                }
                else if (pick < 0.8)
                {
                    if (!Physics.Raycast(sample, Vector3.down, out hit, 8f, SurfaceMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.9f)
                        continue;
                    direction = Vector3.up;
                }
                else
                {
                    if (!Physics.Raycast(sample, Vector3.up, out hit, 8f, SurfaceMask, QueryTriggerInteraction.Ignore) || hit.normal.y > -0.9f)
                        continue;
                    direction = Vector3.down;
                }
                // During the first half of the attempts spots must be a full gap apart; the second
                // half relaxes this to 55%, so crowded tiles still fill. A spot is recorded only
                // when Vein succeeds.
                if (FlavorGrime.Fixed(hit, this._tile) && !FlavorGrime.Crowded(this._veinSpots, hit.point, tries < attempts / 2 ? gap : gap * 0.55f) && this.Vein(hit.point, direction, this.Supply(hit.collider), random))
                {
                    this._veinSpots.Add(hit.point);
                    ++placed;
                }
            }
        }
        /// <summary>
        /// Lays a long, swelling ridge across a surface in segments of at most 0.8, keeping only
        /// the longest unbroken stretch where the segments lie flush.
        /// </summary>
        private bool Vein(Vector3 centre, Vector3 normal, FlavorGrime.Supplies supplies, Random random)
        {
            if (this._pile == null || supplies.Dirt == null)
                return false;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            Vector3 along;
            // On floors and ceilings the vein runs in any direction. On walls, 55% run within 50°
            // of the up axis and the rest within 25° of the right axis.
            if (Mathf.Abs(normal.y) > 0.9f)
            {
                float angle = FlavorGrime.Range(random, 0.0f, 6.28318548f);
                along = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
            }
            else
            {
                float tilt = FlavorGrime.Range(random, -50f, 50f) * ((float) Math.PI / 180f);
                along = random.NextDouble() < 0.55 ? up * Mathf.Cos(tilt) + right * Mathf.Sin(tilt) : Quaternion.AngleAxis(FlavorGrime.Range(random, -25f, 25f), normal) * right;
            }
            Vector3 across = Vector3.Cross(normal, along).normalized;
            float length = FlavorGrime.Range(random, 3f, 8f);
            float width = FlavorGrime.Range(random, 0.025f, 0.075f);
            float halfBand = width + 0.1f;
            // A length of 3 gives ceil(3 / 0.8) = 4 segments of 0.75 each, centred on the middle
            // of the vein.
            int count = Mathf.CeilToInt(length / 0.8f);
            float step = length / count;
            Vector3[] points = new Vector3[count];
            bool[] flush = new bool[count];
            for (int index = 0; index < count; ++index)
            {
                points[index] = centre + along * ((index + 0.5f) * step - length * 0.5f);
                // Flush may move each segment point by ref; the segment is tested over its half
                // length plus 0.02 and the full half band.
                flush[index] = this.Flush(ref points[index], along, across, step * 0.5f + 0.02f, halfBand, normal, 0.2f);
            }
            int runStart = 0;
            int run = 0;
            int bestStart = 0;
            int best = 0;
            // Finds the longest run of flush segments; the extra pass at index == count closes a
            // run that reaches the end. Flags T, T, F, T, T, T give best = 3 and bestStart = 3.
            for (int index = 0; index <= count; ++index)
            {
                if (index < count && flush[index])
                {
                    if (run == 0)
                        runStart = index;
                    ++run;
                }
                else
                {
                    if (run > best)
                    {
                        best = run;
                        bestStart = runStart;
                    }
                    run = 0;
                }
            }
            if (best == 0)
                return false;
            // The swell below follows sin(pi * s / span) over the chosen run only, so the vein
            // tapers to nothing at both ends of the run, not of the planned length.
            float span = best * step;
            float seed = (float) random.NextDouble() * 100f;
            // Floor veins (normal pointing up) are half as tall; ceilings keep full weight.
            float weight = FlavorGrime.Range(random, 0.015f, 0.04f) * (normal.y > 0.9f ? 0.5f : 1f);
            float side = random.NextDouble() < 0.5 ? -1f : 1f;
            bool twin = random.NextDouble() < 0.6;
            int columns = Mathf.Clamp(Mathf.CeilToInt(step / 0.05f), 8, 24);
            // Rows sample the band across the vein about every 1.2 cm, clamped to 8 to 40.
            int rows = Mathf.Clamp(Mathf.CeilToInt(halfBand * 2f / 0.012f), 8, 40);
            float cellX = step / columns;
            float cellY = halfBand * 2f / rows;
            for (int segment = bestStart; segment < bestStart + best; ++segment)
            {
                float[] heights = new float[(columns + 1) * (rows + 1)];
                // s is measured from the run's start across segments, so noise and swell line up
                // where segment grids meet.
                float offset = (segment - bestStart) * step;
                for (int row = 0; row <= rows; ++row)
                {
                    for (int column = 0; column <= columns; ++column)
                    {
                        float s = offset + column * cellX;
                        float x = -halfBand + row * cellY;
                        float swell = Mathf.Pow(Mathf.Max(0.0f, Mathf.Sin(3.14159274f * Mathf.Clamp01(s / span))), 0.8f) * (0.55f + 0.45f * Mathf.PerlinNoise(s * 1.3f + seed, 0.2f));
                        // Wander shifts the ridge's centreline by up to 0.06 to either side.
                        float wander = (Mathf.PerlinNoise(s * 0.5f + seed, 5f) - 0.5f) * 0.12f;
                        float halfWidth = Mathf.Max(0.003f, width * swell);
                        float distance = Mathf.Abs(x - wander) / halfWidth;
                        float profile = distance < 1f ? Mathf.Pow(1f - distance * distance, 0.7f) : 0.0f;
                        // Patchiness scales height between 35% and 100%, driven by finer noise.
                        float patchy = Mathf.Lerp(0.35f, 1f, FlavorGrime.Soft(0.2f, 0.5f, Mathf.PerlinNoise(s * 8f + seed, x * 8f)));
                        float height = weight * swell * profile * patchy;
                        // The twin is a thinner ridge on one chosen side with 60% of the weight,
                        // set just beyond the main ridge's edge.
                        if (twin)
                        {
                            float twinWidth = Mathf.Max(0.003f, halfWidth * 0.4f * (0.5f + Mathf.PerlinNoise(s * 2f + seed, 9f)));
                            float twinDistance = Mathf.Abs(x - wander - side * (halfWidth + twinWidth + 0.02f)) / twinWidth;
                            if (twinDistance < 1f)
                                height = Mathf.Max(height, weight * 0.6f * swell * Mathf.Pow(1f - twinDistance * twinDistance, 0.7f) * patchy);
                        }
                        heights[row * (columns + 1) + column] = height - Buried;
                    }
                }
                Vector3 at = points[segment];
                Vector3 origin = at - along * (step * 0.5f) - across * halfBand;
                // Each segment looks up its own material and UV. A segment that gets none is
                // skipped, and the vein still counts as placed.
                if (this.WallTexture(at, along, across, normal, out Material material, out Vector2 texel, out Vector2 texelRight, out Vector2 texelUp) && material != null)
                    this._pile.For(material).AddHeightfield(origin, along, across, normal, columns, rows, cellX, cellY, heights, 1f, false, texel - texelRight * (step * 0.5f) - texelUp * halfBand, texelRight, texelUp);
            }
            return true;
        }
        /// <summary>
        /// Coroutine that hangs bundles of strands from ceilings in a tile, with about two thirds
        /// as many bundles as the vein count and 10 samples per bundle.
        /// </summary>
        private IEnumerator Tendrils(Bounds bounds, Random random, QualityPlan plan)
        {
            if (!FlavorFeatures.Has(FlavorFeature.BlackRoots))
                yield break;
            int count = Mathf.Max(1, plan.DripsPerTile * 2 / 3);
            if (this._pile == null || this._tile == null || count <= 0)
                yield break;
            int placed = 0;
            int attempts = count * 10;
            float gap = FlavorGrime.Spacing(bounds, count);
            for (int tries = 0; tries < attempts && placed < count; ++tries)
            {
                if (this.SliceUp())
                    yield return null;
                // Accepts only a ceiling (normal.y of -0.8 or less) found within 8 above the
                // sample. The spacing gap relaxes to 80% in the second half of the attempts.
                if (Physics.Raycast(FlavorGrime.SamplePoint(bounds, random), Vector3.up, out RaycastHit hanging, 8f, SurfaceMask, QueryTriggerInteraction.Ignore) && hanging.normal.y <= -0.8f && FlavorGrime.Fixed(hanging, this._tile) && !FlavorGrime.Crowded(this._tendrilSpots, hanging.point, tries < attempts / 2 ? gap : gap * 0.8f))
                {
                    FlavorGrime.Supplies supplies = this.Supply(hanging.collider);
                    if (supplies.Growth != null && FlavorGrime.Grows(hanging, false))
                    {
                        float room;
                        // Room is the free drop below the ceiling. It is 4 when nothing lies
                        // within 12, and a drop under 0.3 skips the spot.
                        if (Physics.Raycast(hanging.point - Vector3.up * 0.05f, Vector3.down, out RaycastHit below, 12f, SurfaceMask, QueryTriggerInteraction.Ignore))
                            room = below.distance - 0.05f;
                        else
                            room = 4f;
                        float edge = FlavorGrime.EdgeWeight(hanging.point);
                        if (room >= 0.3f)
                        {
                            FlavorGeometry flavorGeometry = this._pile.For(supplies.Growth[2]);
                            int strands = random.Next(6, 13);
                            float spread = FlavorGrime.Range(random, 0.7f, 1.2f);
                            for (int index = 0; index < strands; ++index)
                            {
                                float angle = FlavorGrime.Range(random, 0.0f, 6.28318548f);
                                // Taking the square root of the random value spreads strand roots
                                // evenly over the disc's area instead of bunching them at its
                                // centre.
                                float distance = spread * Mathf.Sqrt((float) random.NextDouble());
                                Vector3 at = hanging.point + new Vector3(Mathf.Cos(angle) * distance, 0.0f, Mathf.Sin(angle) * distance);
                                Vector3 from;
                                if (this.Ground(at, Vector3.down, out from))
                                {
                                    // Moves the strand's top up by Buried, into the ceiling.
                                    from -= Vector3.down * Buried;
                                    // Length is 65% of HangLength, but never more than 0.05 short
                                    // of whatever lies straight below, and at least 0.1.
                                    float length = Mathf.Min(FlavorGrime.HangLength(room, 0.2f, edge, random) * 0.65f, Mathf.Max(0.1f, FlavorGrime.Clearance(from, Vector3.down) - 0.05f));
                                    Vector2 sway = new Vector2(FlavorGrime.Range(random, -1f, 1f), FlavorGrime.Range(random, -1f, 1f)) * FlavorGrime.Range(random, 0.04f, 0.14f);
                                    float thickness = FlavorGrime.Range(random, 0.007f, 0.02f);
                                    Vector3[] path = new Vector3[10];
                                    float[] radii = new float[10];
                                    for (int point = 0; point <= 9; ++point)
                                    {
                                        float t = point / 9f;
                                        // Sideways sway grows with t², so each strand leaves the
                                        // ceiling straight down and bends near its tip.
                                        path[point] = from + new Vector3(sway.x * t * t, -length * t, sway.y * t * t) + new Vector3((Mathf.PerlinNoise(point * 0.8f + index * 5f, 0.3f) - 0.5f) * 0.03f, 0.0f, 0.0f);
                                        // Radius tapers to 35% by about three quarters of the way
                                        // down, and the last point is 2.2 times wider, forming a
                                        // knob.
                                        radii[point] = Mathf.Lerp(thickness, thickness * 0.35f, Mathf.Min(1f, t * 1.3f)) * (point == 9 ? 2.2f : 1f);
                                    }
                                    flavorGeometry.AddTube(path, radii, 5);
                                }
                            }
                            // The spot is recorded and counted even if Ground failed for every
                            // strand.
                            this._tendrilSpots.Add(hanging.point);
                            ++placed;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns a polyline into a ribbed tube. Each segment is cut into pieces no longer than
        /// 0.028, so a 0.1 segment gives ceil(3.57) = 4 pieces. Later segments skip piece 0 so
        /// shared corners are not duplicated. Radii alternate between full and 82% from point to
        /// point.
        /// </summary>
        private static void AddBar(FlavorGeometry geometry, Vector3[] path, float radius)
        {
            List<Vector3> points = new List<Vector3>();
            List<float> radii = new List<float>();
            int counter = 0;
            for (int segment = 0; segment + 1 < path.Length; ++segment)
            {
                float distance = Vector3.Distance(path[segment], path[segment + 1]);
                int pieces = Mathf.Max(1, Mathf.CeilToInt(distance / 0.028f));
                for (int piece = (segment == 0 ? 0 : 1); piece <= pieces; ++piece)
                {
                    points.Add(Vector3.Lerp(path[segment], path[segment + 1], (float) piece / pieces));
                    radii.Add(radius * ((counter++ & 1) == 0 ? 1f : 0.82f));
                }
            }
            geometry.AddTube(points.ToArray(), radii.ToArray(), 6);
        }
        private bool Rebar(Vector3 centre, Vector3 normal, float rx, float ry, FlavorGrime.Supplies supplies, Random random)
        {
            // Rebar is laid only after Hollow succeeds. The bars are then placed using _holeCentre
            // and _holeOutline, in the wall's right and up plane.
            if (supplies.Growth == null || supplies.Rocks == null || !this.Hollow(centre, normal, rx, ry, true, 1f, supplies, random, 1f, supplies.Rocks[1]) || this._pile == null || this._holeOutline == null)
                return false;
            Vector3 hole = this._holeCentre;
            FlavorGrime.Outline outline = this._holeOutline;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            FlavorGeometry steel = this._pile.For(supplies.Growth[1]);
            float radius = FlavorGrime.Range(random, 0.014f, 0.02f);
            // Bars sit 0.021 out along the normal from the hole centre.
            float level = 0.021f;
            // The scan reach is 1.3 times the outline's largest radius, so the line tests run past
            // every part of the outline.
            float reachX = rx * outline.Max * 1.3f;
            float reachY = ry * outline.Max * 1.3f;
            bool laid = false;
            // Two to four near-vertical bars, starting 30% to 70% of rx left of centre and
            // stepping right by 0.12 to 0.34.
            int uprights = random.Next(2, 5);
            float x = -rx * FlavorGrime.Range(random, 0.3f, 0.7f);
            for (int index = 0; index < uprights; ++index)
            {
                float tilt = FlavorGrime.Range(random, -0.1f, 0.1f);
                Vector2 from = new Vector2(x, 0.0f);
                Vector2 direction = new Vector2(tilt, 1f).normalized;
                float enter;
                float leave;
                if (Enter(from, direction, reachY, out enter, out leave))
                {
                    Steel(from, direction, enter, leave, FlavorGrime.Range(random, -0.012f, 0.012f));
                    laid = true;
                }
                x += FlavorGrime.Range(random, 0.12f, 0.34f);
            }
            int crossings = random.Next(1, 4);
            for (int index = 0; index < crossings; ++index)
            {
                Vector2 from = new Vector2(0.0f, FlavorGrime.Range(random, -ry * 0.65f, ry * 0.65f));
                Vector2 direction = new Vector2(1f, FlavorGrime.Range(random, -0.08f, 0.08f)).normalized;
                float enter;
                float leave;
                if (Enter(from, direction, reachX, out enter, out leave))
                {
                    // 60% of cross bars are cut short by 15% to 45% at one end.
                    if (random.NextDouble() < 0.6)
                    {
                        float span = leave - enter;
                        float cut = FlavorGrime.Range(random, 0.15f, 0.45f) * span;
                        if (random.NextDouble() < 0.5)
                            enter += cut;
                        else
                            leave -= cut;
                    }
                    Steel(from, direction, enter, leave, FlavorGrime.Range(random, -0.012f, 0.012f));
                    laid = true;
                }
            }
            return laid;

            // Where a line through the hole, in the wall's plane, is inside the broken outline.
            bool Enter(Vector2 start, Vector2 along, float reach, out float first, out float last)
            {
                // Starting with first above last means a line that never enters the outline fails
                // the length check below.
                first = float.MaxValue;
                last = float.MinValue;
                // Samples every 0.02 along the line. Points are inside when their elliptical
                // radius is under 95% of the outline at that angle. Only the first and last inside
                // samples are kept, so a gap in the middle does not split the bar.
                for (float t = -reach; t <= reach; t += 0.02f)
                {
                    Vector2 at = start + along * t;
                    float angle = Mathf.Atan2(at.y / ry, at.x / rx);
                    if (Mathf.Sqrt(at.x * at.x / (rx * rx) + at.y * at.y / (ry * ry)) / outline.At(angle) < 0.95f)
                    {
                        first = Mathf.Min(first, t);
                        last = Mathf.Max(last, t);
                    }
                }
                return last - first > 0.1f;
            }

            // One bar across the hole, just proud of its floor.
            void Steel(Vector2 start, Vector2 along, float first, float last, float wobble)
            {
                // The middle point is offset by wobble along the normal, so bars bow slightly in
                // or out.
                Vector2 a = start + along * first;
                Vector2 b = start + along * last;
                AddBar(steel, new[]
                {
                    hole + right * a.x + up * a.y + normal * level,
                    hole + right * (a.x + b.x) * 0.5f + up * (a.y + b.y) * 0.5f + normal * (level + wobble),
                    hole + right * b.x + up * b.y + normal * level,
                }, radius);
            }
        }
        /// <summary>
        /// Digs a roughly round hole, then sends 4 to 7 cracks outward at evenly spread angles with
        /// up to 0.3 of a slot's jitter. Each crack is centred far enough out that it starts 1.3
        /// times the hole size from the centre.
        /// </summary>
        private bool Crater(Vector3 centre, Vector3 normal, FlavorGrime.Supplies supplies, Random random)
        {
            float size = FlavorGrime.Range(random, 0.45f, 0.85f);
            if (!this.Hollow(centre, normal, size, size * FlavorGrime.Range(random, 0.85f, 1.15f), true, 1.6f, supplies, random, 1f, null))
                return false;
            Vector3 right;
            Vector3 up;
            FlavorGrime.Frame(normal, out right, out up);
            int cracks = random.Next(4, 8);
            float startAngle = FlavorGrime.Range(random, 0.0f, 6.28318548f);
            for (int index = 0; index < cracks; ++index)
            {
                float angle = startAngle + (index + FlavorGrime.Range(random, -0.3f, 0.3f)) / cracks * 2f * 3.14159274f;
                Vector3 direction = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                float length = FlavorGrime.Range(random, 0.5f, 1.4f);
                this.Crack(centre + direction * (size * 1.3f + length * 0.5f), normal, direction, length, FlavorGrime.Range(random, 0.008f, 0.02f), 0.24f, FlavorGrime.Range(random, 0.025f, 0.045f), 0.014f, supplies, random);
            }
            return true;
        }
        /// <summary>
        /// Digs a hole taller than it is wide, then drops rubble onto a floor found up to 6 below a
        /// point 0.25 in front of the wall. The result is true even when no floor is found.
        /// </summary>
        private bool Collapse(Vector3 centre, Vector3 normal, FlavorGrime.Supplies supplies, Random random)
        {
            float width = FlavorGrime.Range(random, 0.45f, 0.9f);
            float height = width * FlavorGrime.Range(random, 1.1f, 1.6f);
            if (!this.Hollow(centre, normal, width, height, true, 1.4f, supplies, random, 1f, null) || this._pile == null || supplies.Rocks == null)
                return false;
            if (Physics.Raycast(centre + normal * 0.25f, Vector3.down, out RaycastHit landing, 6f, SurfaceMask, QueryTriggerInteraction.Ignore) && landing.normal.y > 0.8f)
            {
                Vector3 right;
                Vector3 up;
                FlavorGrime.Frame(normal, out right, out up);
                // Random.Next excludes its upper bound, so there are from 8 to MinCellDecals - 1
                // lumps.
                int lumps = random.Next(8, MinCellDecals);
                for (int index = 0; index < lumps; ++index)
                {
                    float radius = FlavorGrime.Range(random, 0.04f, 0.2f);
                    // Lumps land 0.08 to 0.6 out from the wall and up to 1.1 times the hole's
                    // width to either side, lifted by 60% of their radius.
                    Vector3 point = landing.point + normal * FlavorGrime.Range(random, 0.08f, 0.6f) + right * FlavorGrime.Range(random, -width * 1.1f, width * 1.1f);
                    this._pile.For(supplies.Rocks[random.Next(0, 3)]).AddLump(point + Vector3.up * (radius * 0.6f), Vector3.up, radius, random, 1f);
                }
            }
            return true;
        }
        /// <summary>nearer a corner or seam of the ceiling it was picked from the more likely it is that a root hanging off it will find the rock - 0 out in the middle, 1 sitting right next to one</summary>
        private static float EdgeWeight(Vector3 ceilingPoint)
        {
            // Casts from 0.6 below the ceiling along the four horizontal axes up to 4. A wall 1
            // away gives 1 - 1 / 4 = 0.75, and no hit gives 0.
            Vector3 from = ceilingPoint + Vector3.down * 0.6f;
            float nearest = 4f;
            foreach (Vector3 direction in new Vector3[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                if (Physics.Raycast(from, direction, out RaycastHit raycastHit, 4f, SurfaceMask, QueryTriggerInteraction.Ignore))
                    nearest = Mathf.Min(nearest, raycastHit.distance);
            }
            return 1f - nearest / 4f;
        }
        /// <summary>how long a root hanging down from here is allowed to be: the minimum, plus a power-curved share of whatever room there is - wide open stays short, what lies next to a wall rides that out towards all of it</summary>
        private static float HangLength(float room, float minimum, float edge, Random random)
        {
            // The exponent falls from 4.5 in the open to 1.3 next to a wall. With room 2, minimum
            // 0.2 and a roll of 0.5, edge 0 gives 0.2 + 1.8 × 0.044 × 0.4 ≈ 0.23, while edge 1
            // gives 0.2 + 1.8 × 0.406 ≈ 0.93.
            float share = Mathf.Pow((float) random.NextDouble(), Mathf.Lerp(4.5f, 1.3f, edge));
            return minimum + Mathf.Max(0.0f, room - minimum) * share * Mathf.Lerp(0.4f, 1f, edge);
        }
        /// <summary>what a root running straight down hits - the distance, measured from a little way in, as 8 out in the open</summary>
        private static float Clearance(Vector3 from, Vector3 direction)
        {
            // The 0.05 head start is not added back into the returned distance.
            return Physics.Raycast(from + direction * 0.05f, direction, out RaycastHit raycastHit, 8f, SurfaceMask, QueryTriggerInteraction.Ignore) ? raycastHit.distance : 8f;
        }
        /// <summary>a point anywhere in a tile's box</summary>
        private static Vector3 SamplePoint(Bounds bounds, Random random)
        {
            // Height stays 0.4 above the box bottom and 0.4 below its top. For a box from 0 to 3
            // that is 0.4 to 2.6; for a box under 0.9 tall the top becomes bottom + 0.5.
            return new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, (float) random.NextDouble()), Mathf.Lerp(bounds.min.y + 0.4f, Mathf.Max(bounds.min.y + 0.5f, bounds.max.y - 0.4f), (float) random.NextDouble()), Mathf.Lerp(bounds.min.z, bounds.max.z, (float) random.NextDouble()));
        }
    }
}
