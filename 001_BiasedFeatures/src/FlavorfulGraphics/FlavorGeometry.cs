/*
 * Builds procedural meshes by appending soft, noise-deformed shapes (fillets, lumps, slabs,
 * heightfields, tubes, cans, shards, stalactites and algae patches) to four parallel lists of
 * positions, normals, UVs and triangle indices, then turns those lists into a Unity Mesh. Each
 * shape method writes its vertices first and then hands each triangle to AddTriangle. AddTriangle
 * picks the winding from the vertex normals and drops degenerate triangles, so shape code only has
 * to get its normals right. BuildMesh repairs non-finite vertices before creating the mesh, Build
 * wraps that mesh in a hidden GameObject, and BuildCombined merges several such meshes into one
 * object with several materials. Randomness comes only from the System.Random passed in and from
 * Unity Perlin noise, so the same calls with an identically seeded Random rebuild the same
 * geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Small procedural meshes — soft blobs instead of low-poly primitives.
    /// Each lump has its own outline and a noise-broken surface, so nothing
    /// reads as a standard shape.
    /// </summary>
    internal sealed class FlavorGeometry
    {
        /// <summary>
        /// The first three lists stay the same length, because every shape method adds exactly one
        /// normal and one UV per position; _triangles holds indices into them in groups of three.
        /// Shapes record _vertices.Count before adding anything, so their indices stay valid
        /// however many shapes came before. Nothing here clears the lists, so each Add call grows
        /// the same mesh.
        /// </summary>
        private readonly List<Vector3> _vertices = new();
        private readonly List<Vector3> _normals = new();
        private readonly List<Vector2> _uvs = new();
        private readonly List<int> _triangles = new();

        /// <summary>
        /// Counts triangles, not vertices. A shape whose triangles were all degenerate leaves its
        /// vertices behind but keeps the builder empty, and BuildMesh then returns null.
        /// </summary>
        public bool IsEmpty => _triangles.Count == 0;

        // A quarter-round bead laid into the corner between two surfaces,
        // tapering to nothing at both ends and broken up by noise, so it
        // reads as filler rather than as a drawn line.
        public void AddFillet(Vector3 start, Vector3 axis, float length, Vector3 n1, Vector3 n2, float radius, System.Random random)
        {
            // One ring per 0.08 of length, held to 4..110. For length 1.0, ceil(12.5) gives 13
            // rings, so 14 rows of 9 vertices are written.
            int rings = Mathf.Clamp(Mathf.CeilToInt(length / 0.08f), 4, 110);
            const int Sides = 8;
            // Three seeds, drawn in this order, so bulge, breaks and surface relief follow
            // different stretches of noise.
            float bulgeSeed = (float)random.NextDouble() * 50.0f;
            float breakSeed = (float)random.NextDouble() * 50.0f;
            float seed = (float)random.NextDouble() * 50.0f;
            int firstVertex = _vertices.Count;
            // This is the distance over which each end swells from zero to full girth. It is
            // capped at half the length, so on a short bead the two tapers meet in the middle: for
            // length 1.0 the taper is 0.5, and girth reaches 1 only at the midpoint.
            float taper = Mathf.Min(0.6f, length * 0.5f);
            for (int ring = 0; ring <= rings; ring++)
            {
                float along = (float)ring / rings;
                Vector3 centre = start + axis * (length * along);
                // Distance to the nearer end divided by taper, eased by SmoothStep, which clamps
                // its input to 0..1, so the girth is 0 at both ends.
                float girth = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Min(along * length, (1.0f - along) * length) / taper);
                // One long shallow bulge so the bead has a belly
                // rather than a tube, plus breaks along its length
                // where it thins out or vanishes.
                float bulge = 0.55f + 0.95f * Mathf.PerlinNoise(along * length * 1.3f + bulgeSeed, 0.31f);
                // Noise below 0.12 maps to 0 and noise above 0.28 maps to 1. SmoothStep then eases
                // from 0.05, so a break thins the bead to 5% of its radius rather than to nothing.
                float unbroken = Mathf.SmoothStep(0.05f, 1.0f, Mathf.Clamp01((Mathf.PerlinNoise(along * length * 2.2f + breakSeed, 0.77f) - 0.12f) / 0.16f));
                float ringRadius = radius * girth * bulge * unbroken;
                // Centre of the quarter circle, offset one ring radius along both normals. When
                // start lies on the corner line and n1 and n2 are perpendicular unit normals, the
                // arc touches both surfaces tangentially and forms a concave cove.
                Vector3 wallPoint = centre + (n1 + n2) * ringRadius;
                for (int i = 0; i <= Sides; i++)
                {
                    float spin = Mathf.PI * 0.5f * i / Sides;
                    // The normal sweeps from n1 at spin 0 to n2 at 90 degrees and points from the
                    // bead's surface toward the arc centre. The spin-0 vertex lands at centre + n2
                    // * ringRadius, on the face whose normal is n1.
                    Vector3 normal = n1 * Mathf.Cos(spin) + n2 * Mathf.Sin(spin);
                    Vector3 point = wallPoint - normal * ringRadius;
                    // Two scales of relief rather than one: a broad slow
                    // swell for the soft whole-ring undulation and a tight
                    // fast one so we get little pebbling across a ring.
                    float relief = (Mathf.PerlinNoise(ring * 0.7f + seed, i * 1.3f) - 0.5f) * 0.040f
                                 + (Mathf.PerlinNoise(ring * 2.1f + seed, i * 3.7f + 9.0f) - 0.5f) * 0.020f;
                    // Relief spans about ±0.03. It is scaled down on rings thinner than 0.05, so
                    // the noise cannot push a nearly vanished ring inside out.
                    point += normal * (relief * Mathf.Min(1.0f, ringRadius / 0.05f));
                    // Pulled back slightly where the bead meets each
                    // surface, so its edges tuck in.
                    point -= (n1 * Mathf.Pow(Mathf.Cos(spin), 6.0f) + n2 * Mathf.Pow(Mathf.Sin(spin), 6.0f)) * 0.010f;
                    _vertices.Add(point);
                    _normals.Add(normal);
                    // U comes from the position along the axis, so fillets laid along the same
                    // line continue one texture. V spans only 0.10..0.40 across the arc.
                    _uvs.Add(new Vector2(Vector3.Dot(point, axis) * 0.8f, 0.10f + 0.3f * i / Sides));
                }
            }
            // Each ring holds Sides + 1 vertices because the arc is open. Quad (ring, i) joins
            // vertices i and i + 1 of this ring to the same pair on the next ring.
            int ringStride = Sides + 1;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int i = 0; i < Sides; i++)
                {
                    int a = firstVertex + ring * ringStride + i;
                    int b = a + 1;
                    int c = a + ringStride;
                    int d = c + 1;
                    // The order passed here is only a starting point: AddTriangle flips it when it
                    // disagrees with the vertex normals.
                    AddTriangle(a, c, b);
                    AddTriangle(b, c, d);
                }
            }
        }

        /// <summary>
        /// Makes a squashed, noise-displaced UV sphere whose local y follows up, with a random spin
        /// about that axis. rough scales only the noise part of the radius factor. At 0 the lump is
        /// an ellipsoid of 0.55 * radius times the flatten factors. At 1 the factor 0.55 + 0.55 *
        /// P1 + 0.25 * P2 spans roughly 0.55..1.35.
        /// </summary>
        public void AddLump(Vector3 centre, Vector3 up, float radius, System.Random random, float rough = 1.0f)
        {
            // Smaller lumps get coarser grids: a 3x6 grid under 0.05, a 4x8 grid under 0.12, and
            // 6x10 otherwise.
            int rings = radius < 0.05f ? 3 : (radius < 0.12f ? 4 : 6);
            int longitudinal = radius < 0.05f ? 6 : (radius < 0.12f ? 8 : 10);
            int firstVertex = _vertices.Count;
            Quaternion orient = Facing(up) * Quaternion.Euler(0.0f, (float)random.NextDouble() * 360.0f, 0.0f);
            float seed = (float)random.NextDouble() * 50.0f;
            // Per-lump stretch, with x and z in [0.8, 1.5) and y in [0.5, 1.0).
            Vector3 flatten = new(0.8f + (float)random.NextDouble() * 0.7f, 0.5f + (float)random.NextDouble() * 0.5f, 0.8f + (float)random.NextDouble() * 0.7f);
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = Mathf.PI * ring / rings;
                for (int i = 0; i <= longitudinal; i++)
                {
                    float theta = 2.0f * Mathf.PI * i / longitudinal;
                    Vector3 unit = new(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                    // Both noise samples are taken from the unit direction, not the stretched
                    // point. The columns at theta 0 and 2pi have almost the same direction, so
                    // they land together and the seam closes.
                    float noise = 0.55f + 0.55f * rough * Mathf.PerlinNoise(unit.x * 2.0f + seed, (unit.y + unit.z) * 2.0f + seed)
                                + 0.25f * rough * Mathf.PerlinNoise(unit.x * 5.0f + seed, (unit.y - unit.z) * 5.0f + seed);
                    Vector3 local = Vector3.Scale(unit, flatten) * (radius * noise);
                    // Points below the equator are pressed to a quarter of their depth, which
                    // gives the lump a flattened underside.
                    if (local.y < 0.0f)
                    {
                        local.y *= 0.25f;
                    }

                    _vertices.Add(centre + orient * local);
                    // Normals are the undeformed sphere directions, so shading stays smooth and
                    // ignores both the noise bumps and the flattening.
                    _normals.Add(orient * unit);
                    _uvs.Add(new Vector2((float)i / longitudinal, (float)ring / rings));
                }
            }

            // Rows 0 and rings collapse to the poles. One triangle of each quad there has two
            // coincident corners, and AddTriangle drops it, which leaves a fan at each pole.
            int stride = longitudinal + 1;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int i = 0; i < longitudinal; i++)
                {
                    int a = firstVertex + ring * stride + i;
                    int b = a + 1;
                    int c = a + stride;
                    int d = c + 1;
                    AddTriangle(a, c, b);
                    AddTriangle(b, c, d);
                }
            }
        }

        /// <summary>
        /// Builds a jittered box from eight corners. Each corner moves by a random offset of up to
        /// jitter times half along each local axis: with jitter 0.1 and half (1, 0.5, 1), a corner
        /// moves at most 0.1, 0.05 and 0.1. The six faces get separate vertices, so the edges stay
        /// hard.
        /// </summary>
        public void AddSlab(Vector3 centre, Quaternion rotation, Vector3 half, float jitter, System.Random random)
        {
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side, so corner 0
                // is (-,-,-) and corner 7 is (+,+,+).
                Vector3 signed = new((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                Vector3 shake = new((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f);
                corners[i] = centre + rotation * (signed + Vector3.Scale(shake * (2.0f * jitter), half));
            }

            // Each face lists its corners so that (b - a) x (c - a) points into the box, and
            // AddFace negates that into an outward normal. For the -x face 0,2,6,4 the cross
            // product lies along +x. Jittered faces need not be planar, yet each still gets a
            // single normal.
            AddFace(corners[0], corners[2], corners[6], corners[4]);
            AddFace(corners[1], corners[5], corners[7], corners[3]);
            AddFace(corners[0], corners[4], corners[5], corners[1]);
            AddFace(corners[2], corners[3], corners[7], corners[6]);
            AddFace(corners[0], corners[1], corners[3], corners[2]);
            AddFace(corners[4], corners[6], corners[7], corners[5]);
        }

        /// <summary>
        /// Triangulates a (nu + 1) by (nv + 1) grid of heights stored row by row, with sample (i,
        /// j) at j * (nu + 1) + i. Each sample is displaced along normal from the plane spanned by
        /// axisU and axisV. A height below -0.5 marks a missing sample. With doubleSided set, the
        /// grid is emitted twice, once for each facing.
        /// </summary>
        public void AddHeightfield(Vector3 origin, Vector3 axisU, Vector3 axisV, Vector3 normal, int nu, int nv, float stepU, float stepV, float[] heights, float uvPerMetre, bool doubleSided = false, Vector2 uvOrigin = default, Vector2 uvU = default, Vector2 uvV = default)
        {
            // A nonzero uvU or uvV switches the UVs to the caller's affine mapping. Otherwise the
            // UVs are the planar distance along the axes times uvPerMetre.
            bool mapped = uvU != Vector2.zero || uvV != Vector2.zero;
            void Emit(bool back)
            {
                int stride = nu + 1;
                // Vertices are shared between quads and created on first
                // use, so unused samples never reach the mesh.
                int[] index = new int[stride * (nv + 1)];

                // Returns the mesh index for sample (i, j). The vertex is created on first request
                // and its index cached in index.
                int Vertex(int i, int j)
                {
                    int key = j * stride + i;
                    if (index[key] >= 0)
                    {
                        return index[key];
                    }

                    float height = heights[key];
                    // Normals come from the surface's own slope, using the
                    // neighbouring samples; missing neighbours count as
                    // level with this one.
                    int left = Mathf.Max(i - 1, 0);
                    // Neighbour indices clamp at the grid border. Interior samples therefore use a
                    // central difference over two steps, and edge samples a one-sided difference
                    // over one step: at i = 0, left = 0 and right = 1.
                    int right = Mathf.Min(i + 1, nu);
                    int down = Mathf.Max(j - 1, 0);
                    int up = Mathf.Min(j + 1, nv);
                    float du = (Neighbour(j * stride + right, height) - Neighbour(j * stride + left, height)) / ((right - left) * stepU);
                    float dv = (Neighbour(up * stride + i, height) - Neighbour(down * stride + i, height)) / ((up - down) * stepV);
                    // The plane normal tilted against each slope. It matches the true surface when
                    // axisU, axisV and normal are mutually perpendicular unit vectors.
                    Vector3 surface = (normal - axisU * du - axisV * dv).normalized;
                    index[key] = _vertices.Count;
                    // The back sheet sits a touch below the front one.
                    _vertices.Add(origin + axisU * (i * stepU) + axisV * (j * stepV) + normal * (height - (back ? 0.004f : 0.0f)));
                    // The back sheet reverses its normals, and AddTriangle follows them, so its
                    // triangles are wound the opposite way and face down.
                    _normals.Add(back ? -surface : surface);
                    _uvs.Add(mapped ? uvOrigin + uvU * (i * stepU) + uvV * (j * stepV) : new Vector2(i * stepU, j * stepV) * uvPerMetre);
                    return index[key];
                }

                // Runs after the local functions are declared but before any call to Vertex, so
                // every slot starts at -1, meaning not yet created. Each Emit has its own table,
                // so the back sheet never reuses front vertices.
                System.Array.Fill(index, -1);

                float Neighbour(int key, float own)
                {
                    // A missing neighbour counts as level with the vertex. That gives zero slope
                    // in that direction instead of a jump to the sentinel value.
                    return heights[key] < -0.5f ? own : heights[key];
                }

                for (int j = 0; j < nv; j++)
                {
                    for (int i = 0; i < nu; i++)
                    {
                        float h00 = heights[j * stride + i];
                        float h10 = heights[j * stride + i + 1];
                        float h01 = heights[(j + 1) * stride + i];
                        float h11 = heights[(j + 1) * stride + i + 1];
                        // Skipped when any corner is a missing sample.
                        if (Mathf.Min(Mathf.Min(h00, h10), Mathf.Min(h01, h11)) < -0.5f)
                        {
                            continue;
                        }

                        // Skipped when the whole quad lies below the plane.
                        if (Mathf.Max(Mathf.Max(h00, h10), Mathf.Max(h01, h11)) < -0.001f)
                        {
                            continue;
                        }

                        // Heights between -0.5 and -0.001 are real samples. Only a quad lying
                        // wholly below the plane is skipped, so a quad with some corners slightly
                        // below still passes.
                        int v00 = Vertex(i, j);
                        int v10 = Vertex(i + 1, j);
                        int v01 = Vertex(i, j + 1);
                        int v11 = Vertex(i + 1, j + 1);
                        // Both triangles are split along the v00-v11 diagonal.
                        AddTriangle(v00, v01, v11);
                        AddTriangle(v00, v11, v10);
                    }
                }
            }

            Emit(false);
            if (doubleSided)
            {
                // A second sheet facing the other way, so the ground
                // is visible from below as well.
                Emit(true);
            }
        }

        /// <summary>
        /// Sweeps a ring of sides segments along the polyline, with radius radii[k] at points[k],
        /// and closes both ends with flat fans. Nothing is added when there are fewer than two
        /// points or when radii is shorter than points.
        /// </summary>
        public void AddTube(Vector3[] points, float[] radii, int sides)
        {
            int count = points.Length;
            if (count < 2 || radii.Length < count)
            {
                return;
            }

            int firstVertex = _vertices.Count;
            Vector3 heading = (points[1] - points[0]).normalized;
            // Direction of the last segment, used only for the end cap's normal.
            Vector3 tailHeading = (points[^1] - points[^2]).normalized;
            // Frame carried along with minimal twisting: each new ring's
            // u axis is the previous one projected off the new tangent.
            Vector3 u = Vector3.Cross(heading, Mathf.Abs(heading.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            // Arc length from the first point. U uses it, so the texture repeats three times per
            // unit of length along the tube.
            float traversed = 0.0f;
            for (int ring = 0; ring < count; ring++)
            {
                // Forward difference at the first ring, backward difference at the last, and
                // central difference in between. A zero-length tangent from repeated points falls
                // back to the first heading.
                Vector3 tangent = ring == 0 ? points[1] - points[0] : (ring == count - 1 ? points[ring] - points[ring - 1] : points[ring + 1] - points[ring - 1]);
                if (tangent.sqrMagnitude < 1e-10f)
                {
                    tangent = heading;
                }

                tangent.Normalize();
                // Removing the component along the new tangent keeps u perpendicular to it with
                // the least rotation from the previous ring.
                u -= tangent * Vector3.Dot(u, tangent);
                // When u was nearly parallel to the new tangent, the projection leaves almost
                // nothing. A fresh u is then taken perpendicular to the tangent and to world up.
                u = u.sqrMagnitude < 1e-8f ? Vector3.Cross(tangent, Vector3.up).normalized : u.normalized;
                // tangent and u are unit and perpendicular, so v is unit too and completes the
                // frame.
                Vector3 v = Vector3.Cross(tangent, u);
                if (ring > 0)
                {
                    traversed += (points[ring] - points[ring - 1]).magnitude;
                }

                // Each ring has sides + 1 vertices: the last repeats the first position at spin
                // 2pi, so V can run from 0 to 1 without wrapping.
                for (int side = 0; side <= sides; side++)
                {
                    float spin = 2.0f * Mathf.PI * side / sides;
                    Vector3 radial = u * Mathf.Cos(spin) + v * Mathf.Sin(spin);
                    _vertices.Add(points[ring] + radial * radii[ring]);
                    _normals.Add(radial);
                    _uvs.Add(new Vector2(traversed * 3.0f, (float)side / sides));
                }
            }

            int stride = sides + 1;
            for (int ring = 0; ring < count - 1; ring++)
            {
                for (int side = 0; side < sides; side++)
                {
                    int a = firstVertex + ring * stride + side;
                    AddTriangle(a, a + stride, a + 1);
                    AddTriangle(a + 1, a + stride, a + stride + 1);
                }
            }

            // Plugs closing the two open ends, so the tube reads as a
            // solid roll rather than a hollow one.
            for (int end = 0; end < 2; end++)
            {
                // Each cap adds one centre vertex and fans it to the existing end ring, sharing
                // that ring's vertices and their radial normals.
                int capVertex = _vertices.Count;
                int ringStart = firstVertex + (end == 0 ? 0 : (count - 1) * stride);
                _vertices.Add(points[end == 0 ? 0 : count - 1]);
                // The start cap faces back along the first segment and the end cap forward along
                // the last. The radial normals add nothing along the axis, so these cap normals
                // decide how AddTriangle winds the fans.
                _normals.Add(end == 0 ? -heading : tailHeading);
                _uvs.Add(new Vector2(0.5f, 0.5f));
                for (int side = 0; side < sides; side++)
                {
                    AddTriangle(capVertex, ringStart + side, ringStart + side + 1);
                }
            }
        }

        /// <summary>
        /// Builds a short dented cylinder along the local z axis, placed by centre and rotation,
        /// with two rims of 9 sides and flat end caps.
        /// </summary>
        public void AddCan(Vector3 centre, Quaternion rotation, float radius, float halfLength, System.Random random)
        {
            const int Sides = 9;
            int firstVertex = _vertices.Count;
            float seed = (float)random.NextDouble() * 50.0f;
            // Sets the dent depth. bulge stays between squash and 1, so with squash 0.55 a side
            // can sink to 55% of the radius.
            float squash = 0.55f + (float)random.NextDouble() * 0.45f;
            for (int end = 0; end < 2; end++)
            {
                float z = end == 0 ? -halfLength : halfLength;
                for (int side = 0; side <= Sides; side++)
                {
                    float spin = 2.0f * Mathf.PI * side / Sides;
                    // The noise also depends on end, so the two rims dent independently of each
                    // other.
                    float bulge = 1.0f - (1.0f - squash) * Mathf.PerlinNoise(side * 0.8f + seed, end * 1.7f + seed);
                    // The y axis is scaled by a further 0.8, which makes the cross-section
                    // elliptical. The normals stay circular and ignore both the dents and the
                    // ellipse.
                    Vector3 local = new(Mathf.Cos(spin) * radius * bulge, Mathf.Sin(spin) * radius * bulge * 0.8f, z);
                    _vertices.Add(centre + rotation * local);
                    _normals.Add(rotation * new Vector3(Mathf.Cos(spin), Mathf.Sin(spin), 0.0f));
                    _uvs.Add(new Vector2((float)side / Sides, end));
                }
            }

            int stride = Sides + 1;
            // Only one band of quads joins the two rims, so each side wall is a single quad
            // between them.
            for (int side = 0; side < Sides; side++)
            {
                int a = firstVertex + side;
                AddTriangle(a, a + stride, a + 1);
                AddTriangle(a + 1, a + stride, a + stride + 1);
            }

            // Flat caps closing both ends.
            for (int end = 0; end < 2; end++)
            {
                int capCentre = _vertices.Count;
                float z = end == 0 ? -halfLength : halfLength;
                _vertices.Add(centre + rotation * new Vector3(0.0f, 0.0f, z));
                _normals.Add(rotation * new Vector3(0.0f, 0.0f, end == 0 ? -1.0f : 1.0f));
                _uvs.Add(new Vector2(0.5f, 0.5f));
                for (int side = 0; side < Sides; side++)
                {
                    // end * stride selects the rim at the same end as this cap's centre.
                    AddTriangle(capCentre, firstVertex + end * stride + side, firstVertex + end * stride + side + 1);
                }
            }
        }

        /// <summary>
        /// Builds a tapering, flattened, slightly bent spike from root along direction. It has five
        /// rings of six vertices, and before noise the radius falls to 15% of width at the tip. No
        /// caps are added, so the base and the tip are open rings.
        /// </summary>
        public void AddShard(Vector3 root, Vector3 direction, float length, float width, System.Random random)
        {
            const int Rings = 4;
            const int Sides = 5;
            int firstVertex = _vertices.Count;
            Quaternion orient = Facing(direction);
            float seed = (float)random.NextDouble() * 50.0f;
            // Squashes the local z extent to 35..75% of x, which gives a blade-like cross-section.
            float planar = 0.35f + (float)random.NextDouble() * 0.4f;
            for (int ring = 0; ring <= Rings; ring++)
            {
                float t = (float)ring / Rings;
                float radius = width * (1.0f - 0.85f * t) * (0.7f + 0.6f * Mathf.PerlinNoise(t * 3.0f + seed, seed));
                // The sideways drift in local x grows linearly with t. The base therefore stays on
                // root, while the tip can lean by up to about 0.6 of width.
                float sway = (Mathf.PerlinNoise(t * 2.0f + seed, 3.3f) - 0.5f) * width * 1.2f * t;
                for (int i = 0; i <= Sides; i++)
                {
                    float theta = 2.0f * Mathf.PI * i / Sides;
                    float r = 0.75f + 0.5f * Mathf.PerlinNoise(i * 1.7f + seed, ring * 2.3f);
                    Vector3 local = new(Mathf.Cos(theta) * radius * r + sway, length * t, Mathf.Sin(theta) * radius * r * planar);
                    _vertices.Add(root + orient * local);
                    // The 0.3 lift tilts the normals toward the tip, roughly matching the
                    // narrowing. It does not follow the noise or the flattening.
                    _normals.Add(orient * new Vector3(Mathf.Cos(theta), 0.3f, Mathf.Sin(theta)).normalized);
                    _uvs.Add(new Vector2((float)i / Sides, t));
                }
            }

            int stride = Sides + 1;
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int i = 0; i < Sides; i++)
                {
                    int a = firstVertex + ring * stride + i;
                    AddTriangle(a, a + stride, a + 1);
                    AddTriangle(a + 1, a + stride, a + stride + 1);
                }
            }

        }

        /// <summary>
        /// Builds a cone from root along direction: eight rows of nine vertices, with radius
        /// following (1 - t)^0.8 times mild noise. When uv is given, it maps each world position to
        /// a UV. Otherwise the UVs wrap around and along the cone.
        /// </summary>
        public void AddStalactite(Vector3 root, Vector3 direction, float length, float width, System.Random random, Func<Vector3, Vector2> uv = null)
        {
            const int Rings = 7;
            const int Sides = 8;
            int firstVertex = _vertices.Count;
            Quaternion orient = Facing(direction);
            float seed = (float)random.NextDouble() * 50.0f;
            for (int ring = 0; ring <= Rings; ring++)
            {
                float t = (float)ring / Rings;
                // Forcing radius 0 on the last ring collapses it to one point. Half the triangles
                // of the last band then become degenerate and are dropped, leaving a fan that
                // closes the tip.
                float radius = ring == Rings ? 0.0f : width * Mathf.Pow(1.0f - t, 0.8f) * (0.88f + 0.24f * Mathf.PerlinNoise(t * 3.0f + seed, seed));
                // Drift grows with t to at most a quarter of width, so the tip bends less than a
                // shard's.
                float sway = (Mathf.PerlinNoise(t * 2.0f + seed, 3.3f) - 0.5f) * width * 0.5f * t;
                for (int i = 0; i <= Sides; i++)
                {
                    float theta = 2.0f * Mathf.PI * i / Sides;
                    Vector3 local = new(Mathf.Cos(theta) * radius + sway, length * t, Mathf.Sin(theta) * radius);
                    Vector3 point = root + orient * local;
                    _vertices.Add(point);
                    _normals.Add(orient * new Vector3(Mathf.Cos(theta), 0.35f, Mathf.Sin(theta)).normalized);
                    _uvs.Add(uv != null ? uv(point) : new Vector2((float)i / Sides, t));
                }
            }

            int stride = Sides + 1;
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int i = 0; i < Sides; i++)
                {
                    int a = firstVertex + ring * stride + i;
                    AddTriangle(a, a + stride, a + 1);
                    AddTriangle(a + 1, a + stride, a + stride + 1);
                }
            }
        }

        // A low, furred patch made of a few overlapping noisy discs. The
        // first disc sits on the centre; the others are smaller and set
        // around it. The outermost ring of each disc is pressed down
        // toward the ground so the patch fades into it.
        public void AddAlgae(Vector3 centre, float radius, System.Random random)
        {
            // Next(0, 5) returns 0..4, so each patch has 2..6 discs.
            int pieces = 2 + random.Next(0, 5);
            for (int piece = 0; piece < pieces; piece++)
            {
                // Discs after the first have a radius of 0.25..0.65 of radius. They sit 0.7..1.3
                // radius from the centre in a random horizontal direction.
                float r = piece == 0 ? radius : radius * (0.25f + 0.4f * (float)random.NextDouble());
                Vector3 offset = piece == 0
                    ? Vector3.zero
                    : new Vector3((float)random.NextDouble() - 0.5f, 0.0f, (float)random.NextDouble() - 0.5f).normalized * radius * (0.7f + 0.6f * (float)random.NextDouble());
                Vector3 at = centre + offset;
                float seed = (float)random.NextDouble() * 50.0f;
                // Fine and coarse, summed rather than blended: the coarse
                // octave gives the brush its mass, the fine one gives it a
                // fur, and together they are what takes the regular cupped
                // look off.
                float Height(float px, float pz) => 0.045f * Mathf.PerlinNoise(px * 7.0f + seed, pz * 7.0f + seed)
                                                  + 0.020f * Mathf.PerlinNoise(px * 19.0f + seed, pz * 19.0f - seed);
                void Vertex(Vector3 point, float fade)
                {
                    // Height is sampled at world x and z, so neighbouring discs with different
                    // seeds do not line up. fade scales the height down on the outer ring.
                    float y = Height(point.x, point.z) * fade;
                    float dx = Height(point.x + 0.02f, point.z) - Height(point.x - 0.02f, point.z);
                    float dz = Height(point.x, point.z + 0.02f) - Height(point.x, point.z - 0.02f);
                    _vertices.Add(point + Vector3.up * y);
                    // Finite differences over a 0.04 span. Putting 0.04 in y makes this (-dh/dx,
                    // 1, -dh/dz) scaled by 0.04, the usual heightfield normal, with the slopes
                    // flattened by fade.
                    _normals.Add(new Vector3(-dx * fade, 0.04f, -dz * fade).normalized);
                    _uvs.Add(new Vector2(point.x, point.z) * 0.9f);
                }

                // rim holds the index of the disc's centre vertex. Ring k's vertices follow it at
                // rim + 1 + (k - 1) * Sides.
                int rim = _vertices.Count;
                const int Sides = 22;
                const int RingsDown = 3;

                Vertex(at, 1.0f);
                for (int ring = 1; ring <= RingsDown; ring++)
                {
                    float down = ring / (float)RingsDown;
                    for (int i = 0; i < Sides; i++)
                    {
                        float angle = 2.0f * Mathf.PI * i / Sides;
                        // Outline noise depends only on angle, so all three rings share one wobbly
                        // outline scaled by 1/3, 2/3 and 1. On the outer ring, reach runs from 0.5
                        // to about 1.25 of r.
                        float reach = r * (0.5f + 0.75f * Mathf.PerlinNoise(Mathf.Cos(angle) * 1.4f + seed, Mathf.Sin(angle) * 1.4f + seed)) * down;
                        Vector3 point = at + new Vector3(Mathf.Cos(angle) * reach, 0.0f, Mathf.Sin(angle) * reach);
                        Vertex(point, ring == RingsDown ? 0.35f : 1.0f);
                    }
                }

                for (int i = 0; i < Sides; i++)
                {
                    // Fan from the centre to ring 1. These rings have no duplicate seam vertex, so
                    // the modulo closes the loop.
                    AddTriangle(rim, rim + 1 + i, rim + 1 + (i + 1) % Sides);
                }
                for (int ring = 1; ring < RingsDown; ring++)
                {
                    // Each quad joins ring k to ring k + 1 at the same angle index.
                    int inner = rim + 1 + (ring - 1) * Sides;
                    int outer = inner + Sides;
                    for (int i = 0; i < Sides; i++)
                    {
                        int next = (i + 1) % Sides;
                        AddTriangle(inner + i, outer + i, inner + next);
                        AddTriangle(inner + next, outer + i, outer + next);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the accumulated geometry in a new hidden GameObject under parent, or returns null
        /// when BuildMesh yields nothing. The caller owns the result and frees it with Destroy,
        /// which also frees the mesh.
        /// </summary>
        public GameObject Build(Transform parent, Material material)
        {
            Mesh mesh = BuildMesh();
            if (mesh == null)
            {
                return null;
            }

            GameObject go = new("FlavorGeometry")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = parent.gameObject.layer
            };
            // The new object starts at the world origin and keeps that world placement, so the
            // vertex positions end up at the world coordinates they were given in.
            go.transform.SetParent(parent, worldPositionStays: true);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The object casts no shadows but still receives them.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// Merges already built meshes into one object, with one submesh and one material for each
        /// non-null part, in list order. Once passed in, the input meshes belong to this method and
        /// are destroyed. Returns null when every mesh is null.
        /// </summary>
        public static GameObject BuildCombined(Transform parent, List<(Mesh Mesh, Material Material)> parts)
        {
            List<CombineInstance> instances = new(parts.Count);
            List<Material> materials = new(parts.Count);
            int vertexTotal = 0;
            foreach ((Mesh mesh, Material material) in parts)
            {
                if (mesh == null)
                {
                    continue;
                }
                // useMatrices is false below, so this transform is not applied and vertices are
                // copied as they are. subMeshIndex 0 takes the single submesh that BuildMesh
                // produces.
                instances.Add(new CombineInstance { mesh = mesh, subMeshIndex = 0, transform = Matrix4x4.identity });
                // materials stays index-aligned with instances because both skip the same null
                // meshes.
                materials.Add(material);
                vertexTotal += mesh.vertexCount;
            }
            if (instances.Count == 0)
            {
                return null;
            }

            Mesh combined = new()
            {
                name = "BiasedFeatures.FlavorGeometry",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The default 16-bit index format cannot address more than 65535 vertices, so above
            // 65000 the mesh switches to 32-bit indices, the same threshold BuildMesh uses.
            if (vertexTotal > 65000)
            {
                combined.indexFormat = IndexFormat.UInt32;
            }
            // One submesh per part, each keeping its own material, rather
            // than discarding the materials the way an indiscriminate merge
            // would.
            combined.CombineMeshes(instances.ToArray(), mergeSubMeshes: false, useMatrices: false);
            combined.RecalculateBounds();
            // Passing true frees the CPU copy and marks the mesh no longer readable, so scripts
            // cannot read or edit it afterwards.
            combined.UploadMeshData(true);
            foreach ((Mesh mesh, Material _) in parts)
            {
                if (mesh != null)
                {
                    // Object.Destroy is deferred to the end of the frame. Callers must drop their
                    // own references to these meshes.
                    UnityEngine.Object.Destroy(mesh);
                }
            }

            GameObject go = new("FlavorGeometry")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, worldPositionStays: true);
            go.AddComponent<MeshFilter>().sharedMesh = combined;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials.ToArray();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// Converts the lists into a new mesh. Returns null when there are no triangles or when
        /// nothing finite remains. It may rewrite the lists in place and does not clear them, so a
        /// later call builds another mesh from the same data.
        /// </summary>
        public Mesh BuildMesh()
        {
            if (IsEmpty)
            {
                return null;
            }
            // Any vertex with a NaN or infinite component is a bug
            // somewhere upstream, and one broken vertex poisons its triangle:
            // the renderer drops a triangle with a non-finite position.
            // The affected triangles are dropped outright, and the broken
            // vertices are parked on the first sound one.
            bool[] broken = new bool[_vertices.Count];
            bool found = false;
            Vector3 anchor = Vector3.zero;
            bool anchored = false;
            for (int i = 0; i < _vertices.Count; i++)
            {
                Vector3 v = _vertices[i];
                Vector3 n = _normals[i];
                // Summing the six components carries any NaN into the sum, and an infinity either
                // stays infinite or turns into NaN when opposite infinities meet. The two checks
                // together therefore catch every non-finite component, and they also flag a finite
                // sum that overflows.
                if (float.IsNaN(v.x + v.y + v.z + n.x + n.y + n.z) || float.IsInfinity(v.x + v.y + v.z + n.x + n.y + n.z))
                {
                    broken[i] = true;
                    found = true;
                }
                else if (!anchored)
                {
                    // The anchor is the first vertex whose position and normal are both finite.
                    anchor = v;
                    anchored = true;
                }
            }
            if (found)
            {
                if (!anchored)
                {
                    // No vertex is finite, so there is nothing to build.
                    return null;
                }
                List<int> kept = new(_triangles.Count);
                for (int i = 0; i + 2 < _triangles.Count; i += 3)
                {
                    if (!broken[_triangles[i]] && !broken[_triangles[i + 1]] && !broken[_triangles[i + 2]])
                    {
                        kept.Add(_triangles[i]);
                        kept.Add(_triangles[i + 1]);
                        kept.Add(_triangles[i + 2]);
                    }
                }
                // Broken vertices are moved rather than removed, so every index in the kept
                // triangles still points at the same vertex. No kept triangle references the moved
                // ones.
                for (int i = 0; i < _vertices.Count; i++)
                {
                    if (broken[i])
                    {
                        _vertices[i] = anchor;
                        _normals[i] = Vector3.up;
                    }
                }
                _triangles.Clear();
                _triangles.AddRange(kept);
                // Every triangle touched a broken vertex.
                if (_triangles.Count == 0)
                {
                    return null;
                }
            }
            Mesh mesh = new()
            {
                name = "BiasedFeatures.FlavorGeometry",
                hideFlags = HideFlags.HideAndDontSave
            };
            if (_vertices.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            mesh.SetUVs(0, _uvs);
            mesh.SetTriangles(_triangles, submesh: 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the positions, normals and UV channel 0 set above, so this
            // step must come after SetUVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Frees the mesh on the MeshFilter, which destroying the GameObject alone would leave
        /// behind, and then the GameObject itself. Materials are left alone. Works on objects from
        /// both Build and BuildCombined.
        /// </summary>
        public static void Destroy(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(mf.sharedMesh);
            }

            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Appends one triangle, ordering its indices by the vertex normals. The vertices must
        /// already be in the lists.
        /// </summary>
        private void AddTriangle(int a, int b, int c)
        {
            // Wound along the vertices' own average normal, whatever their
            // arrangement, so no triangle ends up culled from the side it
            // is meant to be seen from.
            Vector3 geometric = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
            // The squared cross length below 1e-12 means a doubled area below 1e-6, so triangles
            // with an area under 5e-7 are dropped.
            if (geometric.sqrMagnitude < 1e-12f)
            {
                // Degenerate: there is no winding to give a triangle whose
                // corners are in fact one corner, so it is left out.
                return;
            }
            Vector3 smooth = _normals[a] + _normals[b] + _normals[c];
            // Keeps a, b, c when their cross product agrees with the summed normals and swaps b
            // and c otherwise. An exact zero, where the two are perpendicular, keeps the given
            // order.
            if (Vector3.Dot(geometric, smooth) >= 0.0f)
            {
                _triangles.Add(a);
                _triangles.Add(b);
                _triangles.Add(c);
            }
            else
            {
                _triangles.Add(a);
                _triangles.Add(c);
                _triangles.Add(b);
            }
        }

        // One flat-shaded quad sharing a single normal across its four
        // corners. Skipped when it has no area.
        private void AddFace(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // If the a-b-c half has no area, the normal is taken from the a-c-d half. If both
            // halves are degenerate, the face adds nothing.
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-12f)
            {
                n = Vector3.Cross(c - a, d - a);
            }
            if (n.sqrMagnitude < 1e-12f)
            {
                return;
            }
            // Negated because callers list the corners so that the cross product points inward, as
            // AddSlab does.
            n = -n.normalized;

            int first = _vertices.Count;
            _vertices.Add(a);
            _vertices.Add(b);
            _vertices.Add(c);
            _vertices.Add(d);
            for (int i = 0; i < 4; i++)
            {
                _normals.Add(n);
            }
            // Each face maps the whole unit square, so the texture restarts on every face.
            _uvs.Add(new Vector2(0.0f, 0.0f));
            _uvs.Add(new Vector2(1.0f, 0.0f));
            _uvs.Add(new Vector2(1.0f, 1.0f));
            _uvs.Add(new Vector2(0.0f, 1.0f));
            // Each half is checked on its own, so a face with one degenerate half keeps the other.
            AddTriangle(first, first + 1, first + 2);
            AddTriangle(first, first + 2, first + 3);
        }

        /// <summary>
        /// Returns a rotation whose local y axis is up, taking the direction perpendicular to both
        /// up and world x as local z. Example: up = (0, 1, 0) gives forward (0, 0, -1), a half turn
        /// about y. For a unit up within about 5.7 degrees of world x, the first cross product is
        /// too short and world z is used instead.
        /// </summary>
        public static Quaternion Facing(Vector3 up)
        {
            Vector3 forward = Vector3.Cross(up, Vector3.right);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.Cross(up, Vector3.forward);
            }

            // forward is perpendicular to up by construction, so LookRotation keeps up exactly
            // rather than only approximately.
            return Quaternion.LookRotation(forward.normalized, up);
        }
    }
}
