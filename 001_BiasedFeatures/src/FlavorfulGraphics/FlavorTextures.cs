using System;
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    internal static class FlavorTextures
    {
        // Soot color: near black, very slightly warm.
        private static readonly Color Soot = new Color(0.045f, 0.04f, 0.035f, 1f);

        // Damp stain: near black with a faint green cast.
        private static readonly Color Damp = new Color(0.07f, 0.075f, 0.065f, 1f);

        // Rust: dark brown.
        private static readonly Color Rust = new Color(0.12f, 0.07f, 0.045f, 1f);

        public static Texture2D Cracks(int seed, out Texture2D normal)
        {
            const int size = 256;
            var strength = new float[size * size];
            var random = new System.Random(seed);

            // Three to five wandering cracks, each a damage walk across the image.
            int cracks = 3 + random.Next(0, 3);

            for (int crack = 0; crack < cracks; crack++)
            {
                // Cracks start in the middle 60% of the image, away from the faded edge.
                float x = (float)(size * (0.2 + random.NextDouble() * 0.6));
                float y = (float)(size * (0.2 + random.NextDouble() * 0.6));
                float direction = (float)(random.NextDouble() * Mathf.PI * 2.0);

                int length = 70 + random.Next(0, 80);
                for (int step = 0; step < length; step++)
                {
                    Stamp(strength, size, x, y, 1f - step / (float)length);

                    // The main crack wobbles; occasional branches fork off
                    // and die out quickly.
                    direction += (float)(random.NextDouble() - 0.5) * 0.9f;
                    x += Mathf.Cos(direction) * 1.6f;
                    y += Mathf.Sin(direction) * 1.6f;

                    // Stops 4 pixels short of the border, so a crack ends before it reaches the
                    // clamped edge.
                    if (x < 4 || y < 4 || x > size - 5 || y > size - 5)
                        break;

                    if (random.NextDouble() < 0.025)
                    {
                        float branchX = x;
                        float branchY = y;
                        float branch = direction + (random.NextDouble() < 0.5 ? 0.8f : -0.8f);
                        int branchLength = 14 + random.Next(0, 24);
                        for (int branchStep = 0; branchStep < branchLength; branchStep++)
                        {
                            // Branches start at 70% strength and fade to zero over their 14 to 37
                            // steps.
                            Stamp(strength, size, branchX, branchY,
                                0.7f * (1f - branchStep / (float)branchLength));

                            branch += (float)(random.NextDouble() - 0.5) * 1.1f;
                            branchX += Mathf.Cos(branch) * 1.5f;
                            branchY += Mathf.Sin(branch) * 1.5f;
                            if (branchX < 4 || branchY < 4 ||
                                branchX > size - 5 || branchY > size - 5)
                                break;
                        }
                    }
                }
            }

            var pixels = new Color32[size * size];
            var heightMap = new float[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Blur the damage a touch: soot spreads slightly from a
                    // real crack instead of being a one pixel line.
                    float sum = 0f;
                    for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int sx = Mathf.Clamp(x + ox, 0, size - 1);
                        int sy = Mathf.Clamp(y + oy, 0, size - 1);
                        sum += strength[sy * size + sx];
                    }

                    float u = x / (float)(size - 1);
                    float v = y / (float)(size - 1);

                    // The damage fades out toward the edges of the decal.
                    float edgeU = u - 0.5f;
                    float edgeV = v - 0.5f;
                    // Radius times 2 is 1 at the middle of an edge and about 1.41 at a corner.
                    // Damage is full out to 0.3 of the size from the center and gone by 0.5, so
                    // corners are always blank.
                    float edge = 1f - Smooth(0.6f, 1f,
                        Mathf.Sqrt(edgeU * edgeU + edgeV * edgeV) * 2f);

                    // The average of 9 samples times 1.6. A lone stamped pixel (1 + 8 × 0.45 = 4.6
                    // over 9, times 1.6) already clamps to full soot.
                    float soot = Mathf.Clamp01(sum / 9f * 1.6f);
                    pixels[y * size + x] = ToColor32(Soot, soot * 0.8f * edge);

                    // Damage is rough: it digs the surface into the wall.
                    heightMap[y * size + x] = -soot * 0.5f * edge;
                }
            }

            normal = BuildNormal(heightMap, 256, 256, 14f);
            return Build(size, size, pixels);
        }

        /// <summary>
        /// The tiling surface detail for a style, packed into one texture:
        /// shade in red, gloss in blue, and the slopes of the height map in
        /// green (vertical) and alpha (horizontal).
        /// </summary>
        public static Texture2D Detail(int seed, DetailStyle style)
        {
            // Brick mortar needs more pixels to read as masonry, so the brick
            // gets a larger map.
            int size = style == DetailStyle.Brick ? 512 : 256;

            var height = new float[size * size];
            var shade = new float[size * size];
            var gloss = new float[size * size];

            switch (style)
            {
                case DetailStyle.Brick: FillBrick(size, seed, height, shade, gloss); break;
                case DetailStyle.Floor: FillConcrete(size, seed, height, shade, gloss); break;
                case DetailStyle.Ceiling: FillCeiling(size, seed, height, shade, gloss); break;
                case DetailStyle.Metal: FillMetal(size, seed, height, shade, gloss); break;
                case DetailStyle.Rock: FillRock(size, seed, height, shade, gloss); break;
                default: FillPlaster(size, seed, height, shade, gloss); break;
            }

            // How strongly each style's height turns into slope.
            float slope = style == DetailStyle.Brick ? 4.5f
                : (style == DetailStyle.Metal ? 1.6f
                    : (style == DetailStyle.Rock ? 9f
                        : (style == DetailStyle.Ceiling ? 2.5f
                            : (style == DetailStyle.Floor ? 5f : 4f))));

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;
                    // Neighbours wrap with modulo, so slopes at the texture border read from the
                    // far side and a repeated tile has no seam. Adding size before the modulo
                    // keeps x - 1 from going negative at x = 0.
                    int left = y * size + (x + size - 1) % size;
                    int right = y * size + (x + 1) % size;
                    int below = ((y + size - 1) % size) * size + x;
                    int above = ((y + 1) % size) * size + x;

                    // X is read mirrored, and a surface is lit from behind
                    // the viewer while a filter lights from in front of it:
                    // the same number says peak here and hole there.
                    float slopeX = Mathf.Clamp(-(height[right] - height[left]) * slope, -0.9f, 0.9f);
                    float slopeY = Mathf.Clamp(-(height[above] - height[below]) * slope, -0.9f, 0.9f);

                    pixels[index] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(shade[index]) * 255f),
                        (byte)Mathf.RoundToInt((slopeY * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(gloss[index]) * 255f),
                        (byte)Mathf.RoundToInt((slopeX * 0.5f + 0.5f) * 255f));
                }
            }

            // The last argument marks the texture linear: the channels hold data, not colors, so
            // no sRGB conversion may touch them.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true, true)
            {
                name = "BiasedFeatures.FlavorDetail." + style,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// Staggered running bond: ten bricks across and thirty courses down,
        /// every other course shifted by half a brick, tiling in both axes.
        /// </summary>
        private static void FillBrick(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            // For the 512 map this is 51.2 by 17.07 pixels per brick, so dist below is measured in
            // pixels from the nearest joint.
            float widthX = size / 10f;     // pixels per brick width
            float widthY = size / 30f;     // pixels per course height

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    int row = Mathf.FloorToInt(v * 30f);
                    float fx = u * 10.0f + (row % 2) * 0.5f;
                    // Modulo 10 sends the half-brick that shifted rows push past the right edge
                    // back to column 0. The same brick then appears on both sides, which keeps the
                    // tiling. The 30 courses are even, so the alternating shift also lines up top
                    // to bottom.
                    int column = Mathf.FloorToInt(fx) % 10;
                    float posX = fx - Mathf.FloorToInt(fx);
                    float posY = v * 30f - row;

                    float dist = Mathf.Min(
                        Mathf.Min(posX, 1f - posX) * widthX,
                        Mathf.Min(posY, 1f - posY) * widthY);

                    // The mortar edge wanders with a blotch noise, so the
                    // joints never read as clean outlines around a brick.
                    float blotch = PeriodicFbm(u, v, 40, seed + 5, 2);
                    // The blotch is 0..1, so the joint threshold runs from -0.6 to 5.4 pixels and
                    // then softens over 2.5 more.
                    float threshold = 2.4f + (blotch - 0.5f) * 6f;
                    float brick = Smooth(threshold, threshold + 2.5f, dist);

                    float f = Hash(column, row, seed);
                    float cell = (posX - 0.5f) * (Hash(column, row, seed + 9) - 0.5f) * 0.3f
                               + (posY - 0.5f) * (Hash(column, row, seed + 10) - 0.5f) * 0.3f;
                    float grain = (Hash(x, y, seed + 99) - 0.5f) * 0.08f
                                + (PeriodicFbm(u, v, 64, seed + 7, 2) - 0.5f) * 0.15f;

                    int index = y * size + x;
                    height[index] = brick * (0.7f + 0.2f * f + cell + grain);
                    shade[index] = Mathf.Lerp(0.28f,
                        0.5f + (f - 0.5f) * 0.4f + (blotch - 0.5f) * 0.25f, brick);
                    gloss[index] = Mathf.Lerp(0.3f,
                        0.42f + (f - 0.5f) * 0.1f, brick);
                }
            }
        }

        private static void FillConcrete(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Wide, soft dirt patches plus a little speckle: it reads
                    // as weathered concrete.
                    float patch = PeriodicFbm(u, v, 40, seed + 5, 2) * 0.25f
                                + (Hash(x, y, seed + 99) - 0.5f) * 0.16f;
                    int index = y * size + x;
                    height[index] = 0.7f + patch * 0.55f
                        + (PeriodicFbm(u, v, 10, seed + 4, 3) - 0.5f) * 0.25f;
                    shade[index] = 0.5f + (patch - 0.1f) * 0.6f;
                    gloss[index] = 0.42f + (Hash(x, y, seed + 3) - 0.5f) * 0.1f;
                }
            }
        }

        private static void FillCeiling(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Acoustic tile: a fine mottle over warped cells, some of
                    // them dented. The warp bends the cells out of a grid.
                    float warpX = u + (PeriodicPerlin(u * 2f, v * 2f, 2, seed + 7) - 0.5f) * 0.35f;
                    float warpY = v + (PeriodicPerlin(u * 2f, v * 2f, 2, seed + 13) - 0.5f) * 0.35f;
                    float fracX = warpX - Mathf.Floor(warpX);
                    float fracY = warpY - Mathf.Floor(warpY);
                    // Cells are computed on the wrapped warp, so they tile although the warp
                    // pushes u past 0..1.
                    PeriodicCells(fracX, fracY, 48, seed + 3,
                        out float nearest, out _, out float id);

                    // Cells picked by their id get a round dent around their
                    // cell point.
                    float depressed = id > 0.55f ? 1f - Smooth(0.06f, 0.2f, nearest) : 0f;

                    float t = (Hash(x, y, seed + 99) - 0.5f) * 0.12f;
                    float fine = PeriodicFbm(u, v, 3, seed + 31, 3);

                    int index = y * size + x;
                    height[index] = 0.55f + (PeriodicFbm(fracX, fracY,
                        12, seed, 3) - 0.5f) * 0.12f + t - depressed * 0.3f;
                    shade[index] = 0.5f + (fine - 0.5f) * 0.5f - depressed * 0.2f;
                    gloss[index] = 0.35f + (fine - 0.5f) * 0.1f;
                }
            }
        }

        private static void FillMetal(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Brushed steel: long streaks along the run direction with a
                    // little cross-grain grime, and enough spec variation that
                    // glossy runs and worn runs sit side by side.
                    float streaks = PeriodicStreaks(u, v, seed)
                        + (PeriodicFbm(u, v, 3, seed + 5, 3) - 0.5f) * 0.7f;
                    float spec = PeriodicFbm(u, v, 3, seed + 41, 3);

                    int index = y * size + x;
                    height[index] = streaks;
                    shade[index] = 0.5f + (streaks - 0.5f) * 0.45f;
                    gloss[index] = 0.5f + (spec - 0.5f) * 0.9f;
                }
            }
        }

        private static void FillRock(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Rough sprayed stone: deep layered noise and a matte face,
                    // so lights glance off the high spots and leave the low ones
                    // in shadow. Every term has an integer number of cycles.
                    float warpX = u + (PeriodicPerlin(u * 3f, v * 3f, 3, seed + 7) - 0.5f) * 0.25f;
                    float warpY = v + (PeriodicPerlin(u * 3f, v * 3f, 3, seed + 13) - 0.5f) * 0.25f;
                    float rough = PeriodicFbm(warpX, warpY, 5, seed, 5)
                                + (Hash(x, y, seed + 99) - 0.5f) * 0.08f;

                    int index = y * size + x;
                    height[index] = rough;
                    shade[index] = 0.5f + (rough - 0.5f) * 0.9f;
                    gloss[index] = 0.45f + (PeriodicFbm(u, v, 3, seed + 41, 2) - 0.5f) * 0.3f;
                }
            }
        }

        private static void FillPlaster(int size, int seed,
            float[] height, float[] shade, float[] gloss)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Soft old plaster: broad, gentle form changes.
                    float warpX = u + (PeriodicPerlin(u * 3f, v * 3f, 3, seed + 7) - 0.5f) * 0.12f;
                    float warpY = v + (PeriodicPerlin(u * 3f, v * 3f, 3, seed + 13) - 0.5f) * 0.12f;
                    float rough = PeriodicFbm(warpX, warpY, 8, seed, 4)
                                + (Hash(x, y, seed + 99) - 0.5f) * 0.08f;

                    int index = y * size + x;
                    height[index] = rough;
                    shade[index] = 0.5f + (rough - 0.5f) * 0.8f;
                    gloss[index] = 0.5f + (PeriodicFbm(u, v, 3, seed + 41, 2) - 0.5f) * 0.4f;
                }
            }
        }

        /// <summary>
        /// Two nearest cell points, tiling: f1 is the distance to the nearest,
        /// f2 to the second nearest, id is a stable per-cell value of the
        /// nearest cell for picking which cells get treated.
        /// </summary>
        private static void PeriodicCells(float u, float v, int cells, int seed,
            out float f1, out float f2, out float id)
        {
            float cellX = u * cells;
            float cellY = v * cells;
            int ix = Mathf.FloorToInt(cellX);
            int iy = Mathf.FloorToInt(cellY);

            // 9 is larger than any distance reachable in the 3 by 3 neighbourhood (at most about
            // 2.9 cells), so the first points seen always replace these starting values.
            f1 = 9f;
            f2 = 9f;
            id = 0f;

            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    int cx = ix + ox;
                    int cy = iy + oy;
                    // The jitter hash uses the wrapped cell index while the point position uses
                    // the unwrapped one. That way a neighbour across the border is the same point
                    // as the cell on the far side, shifted by one period, and the pattern tiles.
                    int wx = ((cx % cells) + cells) % cells;
                    int wy = ((cy % cells) + cells) % cells;

                    // Points sit in the middle 70% of their cell, so two points never fall almost
                    // on top of each other.
                    float px = cx + 0.15f + 0.7f * Hash(wx, wy, seed);
                    float py = cy + 0.15f + 0.7f * Hash(wx, wy, seed + 1);

                    float dist = Mathf.Sqrt((px - cellX) * (px - cellX)
                                          + (py - cellY) * (py - cellY));
                    // Shifting f1 into f2 before overwriting keeps both distances correct whatever
                    // order the neighbours come in.
                    if (dist < f1) { f2 = f1; f1 = dist; id = Hash(wx, wy, seed + 2); }
                    else if (dist < f2) { f2 = dist; }
                }
            }
        }

        /// <summary>
        /// Brushed streaks: periodic noise stretched along one axis, starting
        /// at 3 cycles across and 14 along, over three octaves.
        /// </summary>
        private static float PeriodicStreaks(float u, float v, int seed)
        {
            // Cycles per octave are 3 by 14, 6 by 28 and 12 by 56. Both counts are whole numbers,
            // so the streaks tile.
            float sum = 0f, amp = 0.5f, norm = 0f;
            int periodX = 3;
            int periodY = 14;
            for (int o = 0; o < 3; o++)
            {
                sum += amp * PeriodicPerlin(u * periodX, v * periodY, periodX, periodY, seed + o * 17);
                norm += amp;
                periodX *= 2;
                periodY *= 2;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        private static float PeriodicPerlin(float x, float y, int period, int seed)
            => PeriodicPerlin(x, y, period, period, seed);

        /// <summary>
        /// Anisotropic periodic noise for the brushed metal: separate cycle
        /// counts per axis, so the texture can repeat along the run with grain
        /// running a different length across it.
        /// </summary>
        private static float PeriodicPerlin(float x, float y,
            int periodX, int periodY, int seed)
        {
            float Gradient(int gx, int gy, float dx, float dy)
            {
                // The lattice wraps at periodX by periodY, so noise sampled at u * period repeats
                // exactly at u = 1. Callers must pass the same period they scaled by, or a seam
                // shows. A period of zero throws on the modulo.
                int wx = ((gx % periodX) + periodX) % periodX;
                int wy = ((gy % periodY) + periodY) % periodY;
                float angle = Hash(wx, wy, seed) * Mathf.PI * 2f;
                return Mathf.Cos(angle) * dx + Mathf.Sin(angle) * dy;
            }

            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float dx0 = x - x0, dy0 = y - y0;
            // Quintic fade 6t^5 - 15t^4 + 10t^3. Its first and second derivatives are zero at the
            // lattice lines, so normals built from this noise show no grid creases.
            float sx = dx0 * dx0 * dx0 * (dx0 * (dx0 * 6f - 15f) + 10f);
            float sy = dy0 * dy0 * dy0 * (dy0 * (dy0 * 6f - 15f) + 10f);

            float n00 = Gradient(x0, y0, dx0, dy0);
            float n10 = Gradient(x0 + 1, y0, dx0 - 1f, dy0);
            float n01 = Gradient(x0, y0 + 1, dx0, dy0 - 1f);
            float n11 = Gradient(x0 + 1, y0 + 1, dx0 - 1f, dy0 - 1f);

            // The gradient sum lands roughly in -0.7..0.7. Scaling by 0.9 and adding 0.5 centers
            // it on 0.5, and the clamp keeps the output in 0..1.
            return Mathf.Clamp01(Mathf.Lerp(Mathf.Lerp(n00, n10, sx),
                                            Mathf.Lerp(n01, n11, sx), sy) * 0.9f + 0.5f);
        }

        private static float PeriodicFbm(float u, float v, int basePeriod,
            int seed, int octaves)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            int period = basePeriod;
            for (int o = 0; o < octaves; o++)
            {
                // The period doubles with the frequency, so every octave still has a whole number
                // of cycles across the texture and the sum tiles. With 3 octaves the weights 0.5 +
                // 0.25 + 0.125 give norm = 0.875, so the result stays in 0..1.
                sum += amp * PeriodicPerlin(u * period, v * period, period, seed + o * 17);
                norm += amp;
                period *= 2;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        // ------------------------------------------------------------ cinder
        // A burn mark: a drifting band of scorched cells with dark stripes,
        // chipped corners and a few missing cells, then soot, flecks and
        // tendrils around it. One pass gives the color and the height for the
        // matching normal.

        public static Texture2D Cinder(int seed, bool wide, out Texture2D normal)
        {
            // A long drifting burn: a wavy band that swells in the middle
            // and tapers at the ends, with a broken edge. The narrow variant
            // runs the same way along its tall axis.
            int wideX = wide ? 6 : 4, wideY = wide ? 8 : 12;
            int w = wideX * 64, h = wideY * 32;
            var height = new float[w * h];
            var pixels = new Color32[w * h];
            var solid = new bool[w * h];

            float phase = Hash(3, 7, seed), waves = 0.8f + 0.9f * Hash(5, 9, seed);
            float amplitude = (wide ? 0.13f : 0.11f)
                * (0.6f + 0.8f * Hash(11, 13, seed));

            bool Inside(int px, int py)
            {
                // Always along the long axis, so the ragged ends sit at the
                // two ends of the texture.
                float x = (px + 0.5f) / w, y = (py + 0.5f) / h;
                float u = wide ? x : y, across = wide ? y : x;

                // The drift swells in the middle and tapers together at the
                // two ends, where the fire ran out.
                float taper = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u)), 0.6f)
                            * (0.7f + 0.5f * Noise(u * 5f + seed * 0.1f, 0.5f, seed));
                float center = 0.5f + amplitude * Mathf.Sin(2f * Mathf.PI * (u * waves + phase))
                             + 0.08f * (Noise(u * 3f + seed * 0.1f, 2.5f, seed + 5) - 0.5f);
                float half = (wide ? 0.16f : 0.20f) * taper
                           * (0.65f + 0.7f * Noise(x * 16f, y * 16f, seed + 7));

                return Mathf.Abs(across - center) < half;
            }

            for (int py = 0; py < h; py++)
            {
                // Rows of 64 by 32 pixel cells, every other row shifted by
                // half a cell.
                int band = py / 32, local = py - band * 32;
                for (int px = 0; px < w; px++)
                {
                    int index = py * w + px;
                    int sx = px + (band % 2) * 32;
                    // Shifting odd rows by 32 before dividing gives the half-cell stagger. Wide:
                    // 384 by 256. Narrow: 256 by 384.
                    int cell = sx / 64, lx = sx - cell * 64;

                    // Pixels outside the drift, and about 8% of whole cells, stay fully
                    // transparent.
                    if (!Inside(px, py) || Hash(cell, band, seed + 11) < 0.08f)
                    {
                        pixels[index] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Chipped corners: each quarter of a cell may lose its
                    // corner, decided by its own hash.
                    int group = (lx >= 32 ? 1 : 0) + (local < 16 ? 0 : 2);
                    // Each quarter of a cell has about a 28% chance to lose its corner. The cut
                    // runs 6 to 22 pixels deep.
                    float breakAt = Hash(cell, band, seed + 20 + group) > 0.72f
                        ? 6f + 16f * Hash(cell, band, seed + 30 + group) : 0f;
                    float dx = Mathf.Min(lx, 63 - lx), dy = Mathf.Min(local, 31 - local);
                    // dy counts double because cells are half as tall as they are wide, so the cut
                    // stays roughly diamond-shaped.
                    if (dx + dy * 2f < breakAt)
                    {
                        pixels[index] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    float u = lx / 63f, v = local / 31f;

                    float brightness = 0.17f * (0.85f + 0.3f * Hash(cell, band, seed + 3))
                                     * (1f + (Hash(px, py, seed + 5) - 0.5f) * 0.12f);

                    Color color;
                    if (dx < 2f || dy < 1.5f)
                    {
                        // The joint around each cell: a lighter, shallow groove.
                        color = new Color(0.13f, 0.125f, 0.11f);
                        height[index] = -0.25f;
                    }
                    else
                    {
                        // Two dark stripes down each cell, fading out toward
                        // its top and bottom.
                        float lip = Mathf.Max(
                            Smooth(0.12f, 0.14f, u) * (1f - Smooth(0.45f, 0.47f, u)),
                            Smooth(0.53f, 0.55f, u) * (1f - Smooth(0.86f, 0.88f, u)));
                        float glow = lip * Smooth(0.18f, 0.22f, v) * (1f - Smooth(0.78f, 0.82f, v));

                        color = Color.Lerp(new Color(brightness, brightness * 0.99f, brightness * 0.94f),
                            new Color(0.02f, 0.02f, 0.022f), glow);
                        height[index] = Mathf.Lerp(-0.4f, -1f, glow);
                    }

                    pixels[index] = ToColor32(color, 1f);
                    solid[index] = true;
                }
            }

            AddBrokenEdge(w, h, seed, solid, pixels, height);
            normal = BuildNormal(height, w, h, 5f);
            return Build(w, h, pixels);
        }

        /// <summary>
        /// Softens the edge of a burn mark: a soot halo fades out around it,
        /// small pale flecks sit in the soot near the boundary, and a few thin
        /// tendrils wander outward, wider at first and thinning as they go.
        /// </summary>
        private static void AddBrokenEdge(int w, int h, int seed, bool[] solid,
            Color32[] pixels, float[] height)
        {
            // Chamfer distance from the nearest burned pixel: 1 orthogonal,
            // 1.4 diagonal. Two sweeps give the distance at every pixel.
            var dist = new float[w * h];
            // 999 stands for "no burned pixel yet". If nothing is solid, every distance stays at
            // 999, and the halo and tendril passes below then skip every pixel.
            for (int i = 0; i < dist.Length; i++) dist[i] = solid[i] ? 0f : 999f;
            // The forward sweep reads only the left and upper neighbours, which are already final
            // for this pass. The backward sweep mirrors it. Both are needed, or distances only
            // spread down and to the right.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float d = dist[i];
                    if (x > 0) d = Mathf.Min(d, dist[i - 1] + 1f);
                    if (y > 0)
                    {
                        d = Mathf.Min(d, dist[i - w] + 1f);
                        if (x > 0) d = Mathf.Min(d, dist[i - w - 1] + 1.4f);
                        if (x < w - 1) d = Mathf.Min(d, dist[i - w + 1] + 1.4f);
                    }
                    dist[i] = d;
                }
            }
            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = w - 1; x >= 0; x--)
                {
                    int i = y * w + x;
                    float d = dist[i];
                    if (x < w - 1) d = Mathf.Min(d, dist[i + 1] + 1f);
                    if (y < h - 1)
                    {
                        d = Mathf.Min(d, dist[i + w] + 1f);
                        if (x < w - 1) d = Mathf.Min(d, dist[i + w + 1] + 1.4f);
                        if (x > 0) d = Mathf.Min(d, dist[i + w - 1] + 1.4f);
                    }
                    dist[i] = d;
                }
            }

            // Soot spread around the edge, and small pale flecks along it.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int index = y * w + x;
                    float d = dist[index];
                    if (solid[index] || d > 26f) continue;

                    // The soot halo fades out over 26 pixels from the mark.
                    float alpha = (1f - Smooth(0f, 26f, d)) * 0.35f;
                    var color = new Color(0.03f, 0.03f, 0.03f);

                    // Flecks: small pale spots in the soot near the boundary,
                    // slightly raised.
                    if (d >= 2f && d <= 22f && Noise(x * 0.05f, y * 0.05f, seed + 40) > 0.45f)
                    {
                        // Dividing by 2048 with 64 cells gives cells 32 pixels wide. Only cells
                        // whose id is above 0.5 carry a fleck, so about half of them do.
                        PeriodicCells(x / 2048f, y / 2048f, 64, seed + 50,
                            out float nearest, out _, out float tile);
                        if (tile > 0.5f)
                        {
                            float radius = 0.38f + 0.1f * tile;
                            float alive = 1f - Smooth(radius - 0.08f, radius, nearest);
                            // A fleck replaces the soot only where it is more opaque than the
                            // soot, so its soft edge blends into the halo.
                            if (alive > alpha)
                            {
                                float grey = 0.17f + 0.08f * tile;
                                color = new Color(grey, grey * 0.98f, grey * 0.94f);
                                alpha = alive;
                                height[index] = 0.2f * tile * alive;
                            }
                        }
                    }

                    pixels[index] = ToColor32(color, alpha);
                }
            }

            // Tendrils: random walks that start just outside the mark and bleed
            // outward, thinning as they go. They read as spread soot and heat
            // lines, never as a second ring around the edge.
            var random = new System.Random(seed + 77);

            void Walk(float sx, float sy, float angle, int steps, bool branch)
            {
                float x = sx, y = sy;
                for (int step = 0; step < steps; step++)
                {
                    angle += ((float)random.NextDouble() - 0.5f) * 0.5f;
                    x += Mathf.Cos(angle);
                    y += Mathf.Sin(angle);
                    int px = Mathf.RoundToInt(x), py = Mathf.RoundToInt(y);
                    if (px < 1 || py < 1 || px >= w - 1 || py >= h - 1) return;

                    float strength = 0.85f * (1f - step / (float)steps);
                    // The first half of a walk is two pixels wide (px and px + 1). The bounds
                    // check above keeps px + 1 inside the row.
                    for (int width = 0; width < (step < steps / 2 ? 2 : 1); width++)
                    {
                        int index = py * w + px + width;
                        // Never draws over the burn itself, and only raises alpha, so a fading
                        // tendril cannot thin out soot or a fleck drawn earlier.
                        if (solid[index] || pixels[index].a >= (byte)(strength * 255f)) continue;
                        pixels[index] = ToColor32(new Color(0.02f, 0.02f, 0.02f), strength);
                        height[index] = -0.3f;
                    }

                    // Only top-level walks fork, so branches are one level deep. A branch gets the
                    // steps that remain, which keeps its total length within the parent's.
                    if (!branch && random.NextDouble() < 0.04)
                        Walk(x, y, angle + (random.NextDouble() < 0.5 ? 0.7f : -0.7f),
                            steps - step, true);
                }
            }

            int tendrils = 10 + random.Next(0, 8);
            for (int t = 0; t < tendrils; t++)
            {
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    // Picking from 2..w-3 keeps the ±1 and ±w neighbours used for the gradient in
                    // range.
                    int x = random.Next(2, w - 2), y = random.Next(2, h - 2);
                    int index = y * w + x;
                    // Starts only 1 to 3 pixels outside the burn. After 60 failed picks this
                    // tendril is skipped, so a thin or missing burn can end with fewer tendrils.
                    if (solid[index] || dist[index] < 1f || dist[index] > 3f) continue;

                    // Head outward along the boundary, away from the burn.
                    float angle = Mathf.Atan2(dist[index + w] - dist[index - w],
                                              dist[index + 1] - dist[index - 1]);
                    Walk(x, y, angle, 25 + random.Next(0, 45), false);
                    break;
                }
            }
        }

        private static void StampHole(float[] alpha, float[] core, float[] crack, float[] height,
            int w, int h, float cx, float cy, float coreRadius, float craterRadius, int cracks,
            System.Random random, int seed)
        {
            // Reaches 1.5 crater radii, beyond the largest noise-stretched edge the fade can
            // reach.
            int reach = Mathf.CeilToInt(craterRadius * 1.5f);
            for (int y = Mathf.Max(0, (int)cy - reach); y <= Mathf.Min(h - 1, (int)cy + reach); y++)
            {
                for (int x = Mathf.Max(0, (int)cx - reach); x <= Mathf.Min(w - 1, (int)cx + reach); x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    // Soft outer edge: the crater fades into the wall instead of
                    // stopping at a clean circle.
                    float maximum = dist / craterRadius
                        * (0.7f + 0.6f * Noise(x * 0.3f, y * 0.3f, seed));
                    float fade = 1f - Smooth(0.6f, 1f, maximum);
                    int index = y * w + x;
                    // Max for alpha and Min for height, so overlapping holes merge instead of one
                    // erasing the other.
                    alpha[index] = Mathf.Max(alpha[index], fade * 0.9f);
                    height[index] = Mathf.Min(height[index], -fade * 0.35f);

                    // The core radius varies from 0.8 to 1.2 times its value with noise, so the
                    // hole is not a clean circle.
                    if (dist < coreRadius * (0.8f + 0.4f * Noise(x * 0.5f, y * 0.5f, seed + 7)))
                    {
                        core[index] = 1f;
                        alpha[index] = 1f;
                        height[index] = -1f;
                    }
                }
            }

            // Star cracks: long thin lines that trail off away from the hole,
            // the way the wall's surface has split under the impact.
            for (int k = 0; k < cracks; k++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                float length = 15f + (float)random.NextDouble() * 35f;
                float dirX = Mathf.Cos(angle), dirY = Mathf.Sin(angle);

                for (float step = 0f; step < length; step += 0.5f)
                {
                    float wander = Mathf.Sin(step * 0.4f + seed + k) * 1.2f;
                    // Cracks start at 0.8 of the crater radius and bend sideways by up to 1.2
                    // pixels along a sine.
                    int px = Mathf.RoundToInt(cx + dirX * (craterRadius * 0.8f + step) - dirY * wander);
                    int py = Mathf.RoundToInt(cy + dirY * (craterRadius * 0.8f + step) + dirX * wander);
                    if (px < 0 || py < 0 || px >= w || py >= h) break;

                    int index = py * w + px;
                    alpha[index] = Mathf.Max(alpha[index], 0.85f * (1f - step / length));
                    crack[index] = 1f;
                    height[index] = Mathf.Min(height[index], -0.25f);
                }
            }
        }

        private static Color32[] BulletPixels(float[] alpha, float[] core, float[] crack)
        {
            // Carbon: black dead center, warm gray at the crater edge, and
            // near black along the star cracks.
            var pixels = new Color32[alpha.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                var color = Color.Lerp(new Color(0.26f, 0.24f, 0.21f),
                                       new Color(0.015f, 0.015f, 0.017f), core[i]);
                // Crack color applies only outside the core, so the black center stays black.
                color = Color.Lerp(color, new Color(0.03f, 0.028f, 0.026f),
                                   crack[i] * (1f - core[i]));
                pixels[i] = ToColor32(color, alpha[i]);
            }
            return pixels;
        }

        // --------------------------------------------------------- corrosion
        // Rust is not speckled dots: it gathers in big ragged patches, with
        // dark damp spots and crumbled holes inside the heaviest of them.

        public static Texture2D Corrode(int seed, out Texture2D normal)
        {
            const int size = 256;
            var pixels = new Color32[size * size];
            var heightMap = new float[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;

                    // Where the damage pools: broad noise with a little grain.
                    float pooling = PeriodicFbm(u, v, 3, seed, 4) + (Hash(x, y, seed + 99) - 0.5f) * 0.05f;

                    // Two scales: the seep itself and rough ground inside it.
                    float seep = PeriodicFbm(u, v, 6, seed + 9, 4);
                    float texture = PeriodicFbm(u, v, 8, seed + 21, 3);

                    float rust = Smooth(0.48f, 0.6f, pooling);
                    // The crumbled part: only where the seep is heavy and the
                    // damage pools.
                    float crumble = Smooth(0.7f, 0.73f, seep) * Smooth(0.46f, 0.55f, pooling);
                    // Dark damp spots, only inside the rust.
                    float nubbin = Smooth(0.62f, 0.7f, seep) * rust;

                    var color = Color.Lerp(new Color(0.17f, 0.065f, 0.025f),
                        new Color(0.36f, 0.15f, 0.055f), texture);
                    color = Color.Lerp(color, new Color(0.06f, 0.03f, 0.015f), nubbin * 0.7f);
                    color = Color.Lerp(color, new Color(0.005f, 0.005f, 0.005f), crumble);

                    // Crumbled spots are fully opaque, rust a little less.
                    float alpha = Mathf.Max(rust * 0.85f, crumble);
                    // Fade to nothing right at the quad's own border, so the
                    // pooling never stops at a hard UV wrap seam.
                    float mask = Smooth(0f, 0.1f,
                        Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v)));

                    int index = y * size + x;
                    // Rust and crumbling sink into the surface.
                    heightMap[index] = -rust * 0.3f - crumble * 0.9f
                        + (Hash(x, y, seed + 5) - 0.5f) * 0.12f * rust;
                    pixels[index] = ToColor32(color, alpha * mask);
                }
            }

            normal = BuildNormal(heightMap, size, size, 6f);
            return Build(size, size, pixels);
        }

        public static Texture2D Opening(int seed, out Texture2D normal)
        {
            const int size = 256;
            var pixels = new Color32[size * size];
            var heightMap = new float[size * size];
            var random = new System.Random(seed);

            // The hole sits near the middle, with its own width and height.
            float centerX = size * (0.45f + 0.1f * (float)random.NextDouble());
            float centerY = size * (0.45f + 0.1f * (float)random.NextDouble());
            float width = size * (0.2f + 0.1f * (float)random.NextDouble());
            float height = size * (0.15f + 0.1f * (float)random.NextDouble());

            // Worn rows repeat every period pixels from a random phase, so
            // no two openings show the same pattern.
            int period = 20 + random.Next(0, 30);
            int phase = random.Next(0, period);
            // One worn vertical strip just to one side of the center.
            float bridge = centerX + (random.Next(0, 2) == 0 ? -1f : 1f) * width * 0.3f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;

                    // Outer edge: raggedy cast metal, not a clean ellipse.
                    // Two scales: big lobes and smaller nicks between them.
                    float ragged = (PeriodicFbm(u, v, 5, seed, 4) - 0.5f) * 0.7f
                                 + (PeriodicFbm(u, v, 14, seed + 3, 3) - 0.5f) * 0.25f;
                    // Dividing by width and height, then taking the max, gives a box-shaped
                    // distance: 1 is the edge of a rectangle whose half-sizes are width and
                    // height.
                    float distance = Mathf.Max(Mathf.Abs(x - centerX) / width,
                                     Mathf.Abs(y - centerY) / height) + ragged;
                    // 9 rows out of every 20 to 49 are worn. Adding the phase moves where the
                    // pattern starts.
                    bool rowCut = (y + phase) % period < 9;
                    // The worn strip is 22 pixels wide.
                    bool bridged = Mathf.Abs(x - bridge) < 11f;

                    var color = new Color(0.01f, 0.008f, 0.007f);
                    float alpha = 0f;
                    float depth = 0f;

                    if (distance < 1f)
                    {
                        alpha = 1f;
                        depth = -1f;
                        if (rowCut || bridged)
                        {
                            // Oil ghost where the worn row sits: dark, not
                            // shiny, so it reads as staining and not as water.
                            float ghosting = PeriodicFbm(u, v, 40, seed + 17, 2);
                            color = Color.Lerp(new Color(0.09f, 0.055f, 0.03f),
                                new Color(0.22f, 0.14f, 0.08f), ghosting);
                            depth = -0.55f;
                        }
                    }
                    else if (distance < 1.22f)
                    {
                        // Raised rim: a pale ring around the hole.
                        float ring = (distance - 1f) / 0.22f;
                        color = Color.Lerp(new Color(0.6f, 0.56f, 0.48f),
                            new Color(0.18f, 0.15f, 0.12f), 1f - ring * 0.8f);
                        alpha = 0.95f;
                        depth = 0.5f - ring * 0.2f;
                    }
                    else if (distance < 1.7f)
                    {
                        // Outer wash: uneven, so the ring is not a clean border.
                        float wash = PeriodicFbm(u, v, 12, seed + 23, 3);
                        float fade = 1f - Smooth(1.22f, 1.7f, distance);
                        // The threshold shrinks as the wash fades outward, so the wash breaks into
                        // patches and not a second ring.
                        if (wash < 0.35f + fade * 0.4f)
                        {
                            color = Color.Lerp(new Color(0.22f, 0.19f, 0.14f),
                                new Color(0.38f, 0.33f, 0.24f), wash);
                            alpha = 0.7f * fade;
                            depth = -0.25f;
                        }
                    }

                    // Fade to nothing at the quad's border, so no hard edge
                    // shows.
                    float mask = Smooth(0f, 0.08f,
                        Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v)));
                    int index = y * size + x;
                    heightMap[index] = depth;
                    pixels[index] = ToColor32(color, alpha * mask);
                }
            }

            normal = BuildNormal(heightMap, size, size, 6f);
            return Build(size, size, pixels);
        }

        // ------------------------------------------------------ fault lines
        // A long jagged seam across the texture that forks into thinner
        // branches: a dark sunken core with a pale raised halo around it.
        public static Texture2D Fault(int seed, out Texture2D normal)
        {
            const int w = 1024, h = 256;
            var core = new float[w * h];
            var halo = new float[w * h];
            var height = new float[w * h];
            var random = new System.Random(seed);

            void Dot(float px, float py, float radius)
            {
                int reach = Mathf.CeilToInt(radius + 16f);
                for (int dy = -reach; dy <= reach; dy++)
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        int x = Mathf.RoundToInt(px) + dx, y = Mathf.RoundToInt(py) + dy;
                        if (x < 0 || y < 0 || x >= w || y >= h) continue;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        int index = y * w + x;
                        if (d <= radius)
                        {
                            core[index] = 1f;
                            height[index] = -1f;
                        }
                        else if (d < radius + 16f)
                        {
                            // Halo falls off linearly over 16 pixels. Max keeps the strongest of
                            // overlapping dots, so a dense run does not build up.
                            halo[index] = Mathf.Max(halo[index], 1f - (d - radius) / 16f);
                        }
                    }
            }

            void Run(float px, float py, float angle, int length, float thick, int depth)
            {
                int steer = 0;
                for (int step = 0; step < length; step++)
                {
                    // The direction changes only when the countdown runs out, every 12 to 56
                    // steps, which gives straight runs with kinks between them instead of a
                    // constant wobble.
                    if (steer-- <= 0)
                    {
                        angle += ((float)random.NextDouble() - 0.5f) * 1.1f;
                        // Pulls the heading 30% back toward horizontal at each turn, so the seam
                        // stays a long run across the 1024-wide texture.
                        angle = Mathf.Lerp(angle, 0f, 0.3f);
                        steer = 12 + random.Next(0, 45);
                        // Forks only after step 60 and only to depth 2, so the seam has at most
                        // three levels of branches. Each branch is 65% as thick and never outlasts
                        // its parent.
                        if (depth < 2 && step > 60 && random.NextDouble() < 0.4)
                            Run(px, py, angle + (random.NextDouble() < 0.5 ? 0.9f : -0.9f),
                                Mathf.Min(length - step, 80 + random.Next(0, 200)),
                                thick * 0.65f, depth + 1);
                    }
                    px += Mathf.Cos(angle);
                    py += Mathf.Sin(angle) * 0.9f;
                    // Clamping y to 20..235 keeps the 16-pixel halo of a normal-width seam inside
                    // the texture.
                    py = Mathf.Clamp(py, 20f, h - 21f);
                    if (px < 1f || px >= w - 1f) return;
                    // Thin at the ends, where the seam is just starting.
                    float taper = Mathf.Min(1f, Mathf.Min(step, length - step) / 110f);
                    Dot(px, py, Mathf.Max(0.8f,
                        thick * (0.35f + 0.65f * taper) * (0.75f + 0.5f * (float)random.NextDouble())));
                }
            }

            // Starts 2 pixels in, with a length of w - 6, so the main seam crosses nearly the
            // whole width unless it returns early at x = 1 or x = 1023.
            Run(2f, h * 0.5f + ((float)random.NextDouble() - 0.5f) * 40f, 0f, w - 6, 3.6f, 0);

            // A patchy pale wash along the seam, varying along its length,
            // so no grid spacing can show through.
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int index = y * w + x;
                float u = x / (float)w, v = y / (float)h;
                // Core is checked first, because Dot also writes halo values onto core pixels.
                if (core[index] > 0f)
                {
                    float dirt = PeriodicFbm(u, v, 40, seed + 3, 2);
                    pixels[index] = ToColor32(Color.Lerp(new Color(0.008f, 0.006f, 0.005f),
                        new Color(0.12f, 0.075f, 0.04f), dirt * 0.6f), 1f);
                    continue;
                }
                float wash = PeriodicFbm(u, v, 24, seed + 9, 3);
                if (halo[index] > 0f && wash < 0.3f + halo[index] * 0.45f)
                {
                    pixels[index] = ToColor32(
                        Color.Lerp(new Color(0.3f, 0.26f, 0.2f), new Color(0.6f, 0.56f, 0.48f), wash),
                        0.75f * halo[index]);
                    height[index] = 0.35f * halo[index];
                }
                else pixels[index] = ToColor32(Color.black, 0f);
            }

            normal = BuildNormal(height, w, h, 8f);
            return Build(w, h, pixels);
        }

        // ------------------------------------------------ breached opening
        // A rim of ragged metal around a black hole, with short tears running
        // away from it. The hole sits deepest; the rim rises toward the plate.
        public static Texture2D Breach(int seed, out Texture2D normal)
        {
            const int size = 256;
            var height = new float[size * size];
            var strength = new float[size * size];
            var pixels = new Color32[size * size];
            var random = new System.Random(seed);

            // The opening's edge, as angle -> radius: a noisy walk around, so
            // no two rims or no two sides of one are the same outline.
            var profile = new float[64];
            // Radii run from 0.16 to 0.35, in units where 1 is half the texture, so the hole spans
            // about 20 to 45 pixels from the center.
            for (int i = 0; i < 64; i++)
                profile[i] = 0.16f + Noise(i * 0.45f, 3f, seed) * 0.14f
                           + (float)random.NextDouble() * 0.05f;

            var iron = new Color(0.22f, 0.1f, 0.07f);
            var burned = new Color(0.2f, 0.19f, 0.18f);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = x / (float)(size - 1), v = y / (float)(size - 1);
                float dx = (u - 0.5f) * 2f, dy = (v - 0.5f) * 2f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Maps the angle to 0..64 around the center. At exactly π (for example dx = -1, dy
                // = 0) this gives 64, which the modulo below folds back to 0.
                float angle = (Mathf.Atan2(dy, dx) + Mathf.PI) / (Mathf.PI * 2f) * 64f;
                int i0 = Mathf.FloorToInt(angle) % 64;
                // Interpolating toward (i0 + 1) % 64 joins sample 63 back to sample 0, so the
                // outline closes with no step.
                float limit = Mathf.Lerp(profile[i0], profile[(i0 + 1) % 64],
                    angle - Mathf.Floor(angle));

                float band = 0.2f * (0.7f + 0.6f * Noise(u * 7f, v * 7f, seed + 2));
                int index = y * size + x;

                if (r < limit)
                {
                    // The hole itself: near black with a faint grain.
                    float grain = 0.6f + 0.8f * Noise(u * 9f, v * 9f, seed + 6);
                    pixels[index] = ToColor32(new Color(0.012f, 0.012f, 0.014f) * grain, 1f);
                    height[index] = -1f;
                    strength[index] = 1f;
                }
                else if (r < limit + band)
                {
                    // The torn rim: rust ragged with burn, sunk at the hole
                    // and fading out toward the plate.
                    PeriodicCells(u, v, 9, seed + 5, out float nearest, out float second, out float id);
                    // second - nearest is small only near a border between two cells, so this
                    // darkens a network of seams across the rim.
                    float seam = 1f - Smooth(0.03f, 0.12f, second - nearest);
                    var color = Color.Lerp(iron, burned, id) * (1f - seam * 0.7f);
                    float fade = (r - limit) / band;
                    pixels[index] = ToColor32(color, 1f - Smooth(0.75f, 1f, fade));
                    height[index] = -0.5f * (1f - fade);
                }
            }

            // Ragged metal tears away from the rim: short cracks running away.
            {
                int cracks = 5 + random.Next(0, 4);
                for (int t = 0; t < cracks; t++)
                {
                    float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                    float px = size / 2f + Mathf.Cos(angle) * size * 0.2f;
                    float py = size / 2f + Mathf.Sin(angle) * size * 0.2f;
                    int length = 30 + random.Next(0, 70);
                    for (int s = 0; s < length; s++)
                    {
                        angle += ((float)random.NextDouble() - 0.5f) * 0.6f;
                        px += Mathf.Cos(angle);
                        py += Mathf.Sin(angle);
                        int x = Mathf.RoundToInt(px), y = Mathf.RoundToInt(py);
                        if (x < 1 || y < 1 || x >= size - 1 || y >= size - 1) break;
                        int index = y * size + x;
                        // Skips hole pixels instead of stopping, so a tear that runs back across
                        // the hole continues on the far side.
                        if (strength[index] > 0.5f) continue;
                        pixels[index] = ToColor32(new Color(0.03f, 0.028f, 0.026f),
                            0.85f * (1f - s / (float)length));
                        height[index] = -0.3f;
                    }
                }
            }

            normal = BuildNormal(height, size, size, 8f);
            return Build(size, size, pixels);
        }

        // ------------------------------------------------------ cellar mold

        public static Texture2D Mold(int seed)
        {
            const int size = 256;
            var alpha = new float[size * size];
            var depth = new float[size * size];
            var random = new System.Random(seed);

            // A few colonies scattered over the texture, each a faint soft
            // patch.
            int count = 4 + random.Next(0, 4);
            for (int m = 0; m < count; m++)
            {
                float cx = 30 + (float)random.NextDouble() * 196;
                float cy = 30 + (float)random.NextDouble() * 196;
                float radius = 14f + (float)random.NextDouble() * 18f;
                float reach = radius * 1.6f;

                for (int y = Mathf.Max(0, (int)(cy - reach)); y <= Mathf.Min(size - 1, (int)(cy + reach)); y++)
                for (int x = Mathf.Max(0, (int)(cx - reach)); x <= Mathf.Min(size - 1, (int)(cx + reach)); x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / reach
                            * (0.75f + 0.5f * Noise(x * 0.08f, y * 0.08f, seed + m));
                    int index = y * size + x;
                    alpha[index] = Mathf.Max(alpha[index], (1f - Smooth(0.2f, 1f, d)) * 0.3f);
                    depth[index] = Mathf.Max(depth[index], 0.5f);
                }

                // Each colony grows a cluster of small, denser spots; the
                // first few are larger.
                int shoots = 8 + random.Next(0, 18);
                for (int s = 0; s < shoots; s++)
                {
                    float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                    // The square root spreads spots evenly over the colony's disc instead of
                    // bunching them at its center.
                    float distance = radius * Mathf.Sqrt((float)random.NextDouble());
                    float cx2 = cx + Mathf.Cos(angle) * distance;
                    float cy2 = cy + Mathf.Sin(angle) * distance;
                    float r = 1.5f + (float)random.NextDouble() * (s < 3 ? 7f : 4f);
                    int bound = Mathf.CeilToInt(r * 1.5f);

                    for (int y = Mathf.Max(0, (int)cy2 - bound); y <= Mathf.Min(size - 1, (int)cy2 + bound); y++)
                    for (int x = Mathf.Max(0, (int)cx2 - bound); x <= Mathf.Min(size - 1, (int)cx2 + bound); x++)
                    {
                        float dx = x - cx2, dy = y - cy2;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / r
                                * (0.7f + 0.6f * Noise(x * 0.25f, y * 0.25f, seed + s));
                        int index = y * size + x;
                        // Draws a random number for each pixel in the spot's bounding square.
                        // Changing those loop bounds shifts every later colony and spot for the
                        // same seed.
                        alpha[index] = Mathf.Max(alpha[index],
                            (1f - Smooth(0.35f, 1.05f, d)) * (0.7f + 0.3f * (float)random.NextDouble()));
                        // Set over the whole bounding square, even where the spot's alpha is zero;
                        // color only shows where alpha is above zero.
                        depth[index] = 1f;
                    }
                }
            }

            var green = new Color(0.025f, 0.03f, 0.022f);
            var wet = new Color(0.07f, 0.085f, 0.04f);
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int index = y * size + x;
                // Faint areas keep the wet tint. The darker green needs both a spot (depth 1) and
                // alpha of at least 0.5, so colonies (depth 0.5) only reach halfway.
                Color color = Color.Lerp(wet, green, depth[index] * Mathf.Clamp01(alpha[index] * 2f));
                pixels[index] = ToColor32(color, alpha[index]);
            }

            return Build(size, size, pixels);
        }

        private static Texture2D BuildNormal(float[] height, int width, int rows, float strength)
        {
            var pixels = new Color32[width * rows];
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float left = height[y * width + Mathf.Max(x - 1, 0)];
                    float right = height[y * width + Mathf.Min(x + 1, width - 1)];
                    float down = height[Mathf.Max(y - 1, 0) * width + x];
                    float up = height[Mathf.Min(y + 1, rows - 1) * width + x];

                    // Tangent-space normal from central differences, with rows and columns clamped
                    // at the border. Strength scales how steep a given height step looks. A flat
                    // area gives (0, 0, 1), stored as (128, 128, 255).
                    var normal = new Vector3(-(right - left) * strength, -(up - down) * strength, 1f).normalized;
                    pixels[y * width + x] = new Color32(
                        (byte)Mathf.RoundToInt((normal.x * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((normal.y * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((normal.z * 0.5f + 0.5f) * 255f),
                        255);
                }
            }

            // Linear, like the detail map, because it stores vectors. Clamp wrap matches the decal
            // textures, which do not tile.
            var texture = new Texture2D(width, rows, TextureFormat.RGBA32, true, true)
            {
                name = "BiasedFeatures.FlavorDecalNormal",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        private static void Stamp(float[] strength, int size, float x, float y, float amount)
        {
            int cx = Mathf.RoundToInt(x);
            int cy = Mathf.RoundToInt(y);

            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    int px = cx + ox;
                    int py = cy + oy;
                    if (px < 0 || py < 0 || px >= size || py >= size) continue;

                    // Center at full strength, and the eight neighbours at 0.45, which gives the
                    // line some width.
                    float weight = (ox == 0 && oy == 0) ? 1f : 0.45f;
                    int index = py * size + px;
                    // Max rather than sum, so crossing cracks or a crack doubling back never
                    // darkens past its own strength.
                    strength[index] = Mathf.Max(strength[index], amount * weight);
                }
            }
        }

        #region Texture plumbing

        private static Texture2D Build(int width, int height, Color32[] pixels)
        {
            // Not linear, since these are real colors with alpha. Mipmaps are on and the texture
            // stays readable.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false)
            {
                name = "BiasedFeatures.FlavorDecal",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// Every channel is clamped first, so out-of-range math, such as a grain factor above 1,
        /// cannot wrap the byte.
        /// </summary>
        private static Color32 ToColor32(Color color, float alpha)
            => new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));

        private static float Smooth(float from, float to, float value)
        {
            // Hermite smoothstep: 0 at or below from, 1 at or above to, with a smooth ramp
            // between.
            float t = Mathf.Clamp01((value - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Integer hash of a lattice point and seed, 0..1.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            // Relies on unchecked integer wraparound, which is the C# default: the products
            // overflow on purpose, and a checked build context would throw here instead. The shift
            // on a negative value is arithmetic, so it keeps the sign bit.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            // Keeps the low 24 bits, so the result runs from 0 up to 16777215/16777216 and never
            // reaches 1. Every Hash call with the same point and seed gives the same value, which
            // is what makes the textures repeat for a seed.
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>Smooth value noise, 0..1.</summary>
        private static float Noise(float x, float y, int seed)
        {
            // Value noise is not periodic. It is used only on the decals, which clamp instead of
            // tiling.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            float n00 = Hash(x0, y0, seed);
            float n10 = Hash(x0 + 1, y0, seed);
            float n01 = Hash(x0, y0 + 1, seed);
            float n11 = Hash(x0 + 1, y0 + 1, seed);

            return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
        }

        private static float Fbm(float x, float y, int seed, int octaves)
        {
            float sum = 0f, amplitude = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += amplitude * Noise(x, y, seed + o * 17);
                norm += amplitude;
                x *= 2f;
                y *= 2f;
                amplitude *= 0.5f;
            }
            return sum / norm;
        }

        #endregion
    }
}
