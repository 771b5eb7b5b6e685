/*
 * Encodes a square texel array into BC3 (DXT5) data for a chain of mip levels, level 0 first.
 * Encode sizes the whole buffer up front. It then alternates EncodeLevel, which appends one
 * 16-byte block per 4x4 texel tile through a shared running offset, with Halve, which builds the
 * next level from the current one. The source is read row-major as size by size texels, and each
 * level's width is size shifted right by the level index. A level narrower than 4 therefore adds
 * no blocks, and texels past the last whole tile of a row or column are not encoded.
 */
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// A small DXT5/BC3 encoder: alpha from the block's min/max endpoints with a 3-bit code per texel, colour from inset
    /// min/max 565 endpoints with a 2-bit code per texel. Mip levels are made with an alpha-weighted box filter.
    /// </summary>
    internal static class FlavorBc3
    {
        public static byte[] Encode(Color32[] source, int size, int levels)
        {
            int total = 0;
            // The buffer holds 16 bytes per tile per level: for size 256 and levels 3 that is
            // 64*64*16 + 32*32*16 + 16*16*16 = 86016 bytes.
            for (int level = 0; level < levels; level++)
            {
                int width = size >> level;
                total += (width / 4) * (width / 4) * 16;
            }

            byte[] data = new byte[total];
            int offset = 0;
            Color32[] pixels = source;
            int levelWidth = size;
            for (int level = 0; level < levels; level++)
            {
                EncodeLevel(pixels, levelWidth, data, ref offset);
                // The last level is not halved, so no unused smaller level is computed.
                if (level + 1 < levels)
                {
                    pixels = Halve(pixels, levelWidth);
                    levelWidth /= 2;
                }
            }

            return data;
        }

        // box filter; alpha-weighted rgb so cutout edges don't bleed their color (a fully transparent texel adds no color)
        private static Color32[] Halve(Color32[] pixels, int width)
        {
            // An odd width drops the last column and row; the result is half by half texels, read
            // row-major like the input.
            int half = width / 2;
            Color32[] result = new Color32[half * half];
            for (int y = 0; y < half; y++)
            {
                for (int x = 0; x < half; x++)
                {
                    Color32 c00 = pixels[(y * 2) * width + x * 2];
                    Color32 c01 = pixels[(y * 2) * width + x * 2 + 1];
                    Color32 c10 = pixels[(y * 2 + 1) * width + x * 2];
                    Color32 c11 = pixels[(y * 2 + 1) * width + x * 2 + 1];
                    // Weight is the alpha sum, 0 to 1020. With alphas 255, 255, 0, 0 and reds 200,
                    // 100, x, x, red becomes (200*255 + 100*255) / 510 = 150 and alpha becomes 510
                    // / 4 = 127.
                    int weight = c00.a + c01.a + c10.a + c11.a;
                    // all four texels fully transparent: plain average of their colors
                    if (weight == 0)
                        result[y * half + x] = new Color32((byte)((c00.r + c01.r + c10.r + c11.r) / 4),
                                                           (byte)((c00.g + c01.g + c10.g + c11.g) / 4),
                                                           (byte)((c00.b + c01.b + c10.b + c11.b) / 4), 0);
                    else
                        result[y * half + x] = new Color32((byte)((c00.r * c00.a + c01.r * c01.a + c10.r * c10.a + c11.r * c11.a) / weight),
                                                           (byte)((c00.g * c00.a + c01.g * c01.a + c10.g * c10.a + c11.g * c11.a) / weight),
                                                           (byte)((c00.b * c00.a + c01.b * c01.a + c10.b * c10.a + c11.b * c11.a) / weight),
                                                           (byte)(weight / 4));
                }
            }

            return result;
        }

        private static void EncodeLevel(Color32[] pixels, int width, byte[] data, ref int offset)
        {
            // The scratch arrays are allocated once per level and overwritten for every tile:
            // palette holds four RGB triples and alphaPalette eight alphas.
            int n = width / 4;
            Color32[] block = new Color32[16];
            int[] palette = new int[12];
            int[] alphaPalette = new int[8];
            for (int by = 0; by < n; by++)
            {
                for (int bx = 0; bx < n; bx++)
                {
                    // The tile's per-channel extremes feed both the alpha endpoints and the colour
                    // endpoints.
                    int minR = 255, minG = 255, minB = 255, minA = 255;
                    int maxR = 0, maxG = 0, maxB = 0, maxA = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            Color32 c = pixels[(by * 4 + sy) * width + bx * 4 + sx];
                            block[sy * 4 + sx] = c;
                            if (c.r < minR)
                                minR = c.r;
                            if (c.g < minG)
                                minG = c.g;
                            if (c.b < minB)
                                minB = c.b;
                            if (c.a < minA)
                                minA = c.a;
                            if (c.r > maxR)
                                maxR = c.r;
                            if (c.g > maxG)
                                maxG = c.g;
                            if (c.b > maxB)
                                maxB = c.b;
                            if (c.a > maxA)
                                maxA = c.a;
                        }
                    }

                    // Endpoint 0 is the maximum alpha, so when the endpoints differ the block uses
                    // the eight-value alpha mode. For 255 and 0, entries 2 to 7 are 218, 182, 145,
                    // 109, 72 and 36.
                    int alpha0 = maxA, alpha1 = minA;
                    alphaPalette[0] = (byte)alpha0;
                    alphaPalette[1] = (byte)alpha1;
                    for (int i = 2; i < 8; i++)
                        alphaPalette[i] = ((8 - i) * alpha0 + (i - 1) * alpha1) / 7;
                    ulong alphaBits = 0;
                    // With equal endpoints every alpha code stays 0, which decodes to alpha0 and
                    // matches each texel because the tile's alpha is uniform.
                    if (alpha0 > alpha1)
                    {
                        for (int p = 0; p < 16; p++)
                        {
                            int best = 0, bestDist = int.MaxValue;
                            for (int i = 0; i < 8; i++)
                            {
                                int d = block[p].a - alphaPalette[i];
                                d *= d;
                                if (d < bestDist)
                                {
                                    bestDist = d;
                                    best = i;
                                }
                            }

                            // Sixteen 3-bit codes fill the low 48 bits, with texel p at bit 3p in
                            // row-major tile order.
                            alphaBits |= (ulong)best << (3 * p);
                        }
                    }

                    // the color endpoints are pulled inward by a sixteenth of the block's range
                    int insetR = (maxR - minR) / 16, insetG = (maxG - minG) / 16, insetB = (maxB - minB) / 16;
                    // For example, a red range of 40 to 200 gives an inset of 10, so the endpoints
                    // are 190 and 50 before quantising to 565.
                    int packed0 = Pack(maxR - insetR, maxG - insetG, maxB - insetB);
                    int packed1 = Pack(minR + insetR, minG + insetG, minB + insetB);
                    Unpack(packed0, palette, 0);
                    Unpack(packed1, palette, 3);
                    // Entries 2 and 3 lie a third and two thirds of the way from endpoint 0 to
                    // endpoint 1. They are built from the dequantised endpoints, so the search
                    // compares against what a decoder reproduces.
                    for (int c = 0; c < 3; c++)
                    {
                        palette[6 + c] = (2 * palette[c] + palette[3 + c]) / 3;
                        palette[9 + c] = (palette[c] + 2 * palette[3 + c]) / 3;
                    }

                    uint indices = 0;
                    // Equal endpoints leave every index at 0, which is correct because all four
                    // palette entries are then the same colour.
                    if (packed0 != packed1)
                    {
                        for (int p = 0; p < 16; p++)
                        {
                            int best = 0, bestDist = int.MaxValue;
                            for (int i = 0; i < 4; i++)
                            {
                                int dr = block[p].r - palette[i * 3];
                                int dg = block[p].g - palette[i * 3 + 1];
                                int db = block[p].b - palette[i * 3 + 2];
                                int d = dr * dr + dg * dg + db * db;
                                if (d < bestDist)
                                {
                                    bestDist = d;
                                    best = i;
                                }
                            }

                            // Texel p's 2-bit code sits at bit 2p.
                            indices |= (uint)best << (2 * p);
                        }
                    }

                    // Block layout: two alpha endpoints, 48 bits of alpha codes little-endian, two
                    // 565 colours little-endian, then 32 bits of colour codes.
                    data[offset] = (byte)alpha0;
                    data[offset + 1] = (byte)alpha1;
                    for (int i = 0; i < 6; i++)
                        data[offset + 2 + i] = (byte)(alphaBits >> (8 * i));
                    data[offset + 8] = (byte)(packed0 & 255);
                    data[offset + 9] = (byte)(packed0 >> 8);
                    data[offset + 10] = (byte)(packed1 & 255);
                    data[offset + 11] = (byte)(packed1 >> 8);
                    data[offset + 12] = (byte)(indices & 255);
                    data[offset + 13] = (byte)((indices >> 8) & 255);
                    data[offset + 14] = (byte)((indices >> 16) & 255);
                    data[offset + 15] = (byte)(indices >> 24);
                    offset += 16;
                }
            }
        }

        /// <summary>
        /// Keeps the top 5, 6 and 5 bits of red, green and blue; for example, red 190 becomes 23 in
        /// bits 11 to 15.
        /// </summary>
        private static int Pack(int r, int g, int b) => (r >> 3) << 11 | (g >> 2) << 5 | b >> 3;

        /// <summary>
        /// Each field is widened back to 8 bits by repeating its top bits in the low bits: red 23
        /// becomes 184 | 5 = 189, and 31 becomes 255.
        /// </summary>
        private static void Unpack(int packed, int[] palette, int index)
        {
            int r = (packed >> 11) & 31, g = (packed >> 5) & 63, b = packed & 31;
            palette[index] = r << 3 | r >> 2;
            palette[index + 1] = g << 2 | g >> 4;
            palette[index + 2] = b << 3 | b >> 2;
        }
    }
}
