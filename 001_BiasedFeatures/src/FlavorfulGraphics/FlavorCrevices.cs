using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Deepens the folds the stock normal maps already carry, such as the joints between bricks or
    /// concrete blocks.
    ///
    /// The depth ships as <b>two textures the mod makes</b> rather than as edited copies of the
    /// game's textures: a normal map with the cavities pushed in, and an albedo with the same
    /// places darkened. Brick and concrete-block materials get the firm push; everything else gets
    /// the gentler one.
    /// </summary>
    internal sealed class FlavorCrevices
    {
        /// <summary>How far the albedo darkens in a full cavity on a brick material (a fraction of brightness).</summary>
        private const float Depth = 1.00f;
        /// <summary>The normal map's push on the same material; 0 leaves the normal map as authored.</summary>
        private const float Steepness = 3.00f;
        /// <summary>The darkening on the gentler class.</summary>
        private const float OtherDepth = 0.75f;
        /// <summary>The push on the gentler class.</summary>
        private const float OtherSteepness = 2.00f;
        /// <summary>Never darker than this fraction of the original brightness.</summary>
        private const float MinimumBrightness = 0.45f;
        /// <summary>The anisotropic filtering level the made and sharpened textures get.</summary>
        private const int AnisoLevel = 8;

        /// <summary>
        /// Holds the global anisotropic setting only once Sharpen has changed it; null means Clear
        /// has nothing to restore.
        /// </summary>
        private AnisotropicFiltering? _filteringBefore;

        // ---------------------------------------------------------------- public API

        /// <summary>True for brick and concrete-block materials, judged by the material's name and its base colour map's.</summary>
        public static bool IsBrick(Material source)
        {
            // Lower-cased, so "Brick" and "BlockConcrete" match in any case; the base colour map's
            // name is appended, so either name can qualify the material.
            string name = source.name.ToLowerInvariant();
            if (source.HasProperty(BaseColorMap) && source.GetTexture(BaseColorMap) != null)
            {
                name += " " + source.GetTexture(BaseColorMap).name.ToLowerInvariant();
            }
            return name.Contains("brick") || name.Contains("blockconcrete");
        }

        /// <summary>
        /// Give <paramref name="variant"/> the deepened maps of <paramref name="source"/>'s; a source
        /// with a missing or unreadable map is simply left alone.
        /// </summary>
        public void Deepen(Material variant, Material source)
        {
            // A failed bake is cached as null too, so a source that cannot be deepened is tried
            // and logged only once until Clear.
            if (!_made.TryGetValue(source, out var made))
            {
                made = Bake(source, IsBrick(source));
                _made[source] = made;
            }
            if (made == null)
            {
                return;
            }
            variant.SetTexture(BaseColorMap, made.Value.Albedo);
            variant.SetTexture(NormalMap, made.Value.Normal);
        }

        /// <summary>
        /// Raise the anisotropic filtering of a material's maps to at least <see cref="AnisoLevel"/>,
        /// and turn anisotropic filtering on where the game has it disabled. Maps that already ask
        /// for more are left alone; <see cref="Clear"/> restores what was changed.
        /// </summary>
        public void Sharpen(Material variant)
        {
            // Per-texture anisoLevel does nothing while the quality setting disables anisotropic
            // filtering. The ??= keeps the first value seen, so Clear restores the game's own
            // setting.
            if (QualitySettings.anisotropicFiltering == AnisotropicFiltering.Disable)
            {
                _filteringBefore ??= QualitySettings.anisotropicFiltering;
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            }
            foreach (string name in TextureProperties)
            {
                if (!variant.HasProperty(name))
                {
                    continue;
                }
                var texture = variant.GetTexture(name);
                if (texture == null || texture.anisoLevel >= AnisoLevel)
                {
                    continue;
                }
                // Recorded before raising. A texture shared by several materials is recorded once,
                // because after the first raise it meets AnisoLevel and is skipped.
                _anisoBefore.Add((texture, texture.anisoLevel));
                texture.anisoLevel = AnisoLevel;
            }
        }

        /// <summary>
        /// Destroys every made texture and empties the cache, so the next Deepen bakes again. It
        /// then restores the aniso levels and global filtering that Sharpen changed. Null checks
        /// cover textures already destroyed with their scene.
        /// </summary>
        public void Clear()
        {
            foreach (var texture in _textures)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            _textures.Clear();
            _made.Clear();
            foreach (var (texture, anisoLevel) in _anisoBefore)
            {
                if (texture != null)
                {
                    texture.anisoLevel = anisoLevel;
                }
            }
            _anisoBefore.Clear();
            if (_filteringBefore.HasValue)
            {
                QualitySettings.anisotropicFiltering = _filteringBefore.Value;
                _filteringBefore = null;
            }
        }

        // ---------------------------------------------------------------- the maps

        private (Texture2D Albedo, Texture2D Normal)? Bake(Material source, bool brick)
        {
            float depth = brick ? Depth : OtherDepth;
            float steepness = brick ? Steepness : OtherSteepness;
            try
            {
                var baseColour = source.HasProperty(BaseColorMap) ? source.GetTexture(BaseColorMap) : null;
                var normal = source.HasProperty(NormalMap) ? source.GetTexture(NormalMap) : null;
                if (baseColour == null || normal == null)
                {
                    return null;
                }
                var normalPixels = Read(normal, colour: false, out int normalWidth, out int normalHeight);
                var albedoPixels = Read(baseColour, colour: true, out int albedoWidth, out int albedoHeight);
                // Maps under 16 pixels on a side are left alone.
                if (normalPixels == null || albedoPixels == null || normalWidth < 16 || normalHeight < 16)
                {
                    return null;
                }
                // The mask has the normal map's size and layout, one value per normal pixel.
                float[] cavity = Cavity(normalPixels, normalWidth, normalHeight, out bool layoutAG);

                // The albedo and the normal map need not be the same size, so each is indexed off its own grid.
                var paintedPixels = new Color32[albedoWidth * albedoHeight];
                for (int row = 0; row < albedoHeight; row++)
                {
                    // Nearest-pixel lookup into the normal grid. With 1024 albedo rows over 512
                    // normal rows, row 1023 maps to 1023*512/1024 = 511; the Min keeps the index
                    // inside the grid.
                    int cavityRow = Mathf.Min(normalHeight - 1, row * normalHeight / albedoHeight);
                    for (int column = 0; column < albedoWidth; column++)
                    {
                        int cavityColumn = Mathf.Min(normalWidth - 1, column * normalWidth / albedoWidth);
                        // Brick at cavity 0.4 gives 1 - 0.4 = 0.6. At cavity 0.8 brick gives 0.2
                        // and the gentler class gives 0.4, both raised to 0.45.
                        float factor = Mathf.Max(MinimumBrightness, 1f - depth * cavity[cavityRow * normalWidth + cavityColumn]);
                        var colour = albedoPixels[row * albedoWidth + column];
                        // The made albedo keeps the source alpha, so cut-outs and transparency survive.
                        paintedPixels[row * albedoWidth + column] = new Color32(
                            (byte)(colour.r * factor), (byte)(colour.g * factor), (byte)(colour.b * factor), colour.a);
                    }
                }

                var pushed = new Color32[normalWidth * normalHeight];
                for (int pixel = 0; pixel < pushed.Length; pixel++)
                {
                    var c = normalPixels[pixel];
                    // Bytes decode to -1..1: 0 gives -1, 255 gives 1.
                    float x = ((layoutAG ? c.a : c.r) / 255f) * 2f - 1f;
                    float y = (c.g / 255f) * 2f - 1f;
                    // Flat pixels (cavity 0) keep their normal. A full brick cavity multiplies the
                    // tilt by 1 + 3 = 4, a full gentler cavity by 3.
                    float scale = 1f + steepness * cavity[pixel];
                    x *= scale;
                    y *= scale;
                    float length = Mathf.Sqrt(x * x + y * y);
                    // Capping the tangent length at 0.95 keeps the rebuilt z at least sqrt(1 -
                    // 0.9025), about 0.31, so no normal lies flat.
                    if (length > 0.95f)
                    {
                        x *= 0.95f / length;
                        y *= 0.95f / length;
                    }
                    byte red = (byte)Mathf.Clamp(Mathf.RoundToInt((x * 0.5f + 0.5f) * 255f), 0, 255);
                    byte green = (byte)Mathf.Clamp(Mathf.RoundToInt((y * 0.5f + 0.5f) * 255f), 0, 255);
                    // Z is rebuilt from x and y. The output is always in red-green-blue layout,
                    // even when the source carried X in alpha.
                    byte blue = (byte)Mathf.Clamp(Mathf.RoundToInt((Mathf.Sqrt(Mathf.Max(0f, 1f - x * x - y * y)) * 0.5f + 0.5f) * 255f), 0, 255);
                    pushed[pixel] = new Color32(red, green, blue, 255);
                }

                // Both textures go through Make, which registers them for Clear to destroy.
                return (Make(paintedPixels, albedoWidth, albedoHeight, colour: true, source.name + " albedo"),
                        Make(pushed, normalWidth, normalHeight, colour: false, source.name + " normal"));
            }
            catch (Exception ex)
            {
                // Any failure is logged and cached as null, so the material keeps its own maps.
                BiasedFeatures.Logger.LogWarning($"Flavorful Graphics: could not deepen the crevices of \"{source.name}\" ({ex.Message}).");
                return null;
            }
        }

        private Texture2D Make(Color32[] pixels, int width, int height, bool colour, string name)
        {
            // Albedo is stored as sRGB and the normal map as linear, matching how each was read.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true, linear: !colour)
            {
                name = "BiasedFeatures.Crevices " + name,
            };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = AnisoLevel;
            // Not unloaded with the scene; only Clear destroys these.
            texture.hideFlags = HideFlags.HideAndDontSave;
            var texture2D = texture;
            texture2D.SetPixels32(pixels);
            // Frees the CPU copy. The pixels stay in the pixel arrays passed in, not in the
            // texture.
            texture2D.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            _textures.Add(texture2D);
            return texture2D;
        }

        // ---------------------------------------------------------------- the reading and the cavities

        /// <summary>
        /// The pixels of <paramref name="source"/>, read back through a blit into a temporary
        /// render texture, so a texture that is not readable on the CPU can be read as well.
        /// </summary>
        private static Color32[] Read(Texture source, bool colour, out int width, out int height)
        {
            width = source.width;
            height = source.height;

            // Normal maps are read linear; base colours are read as sRGB.
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                colour ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            // The previously active render texture is put back in the finally block, even if the
            // read throws.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                // A readable scratch texture, destroyed as soon as its pixels are copied out.
                var pixels = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false, linear: !colour);
                pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                pixels.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                var result = pixels.GetPixels32();
                UnityEngine.Object.Destroy(pixels);
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// A <c>0..1</c> cavity mask the shape of the normal map: up where the surface's slope spreads
        /// apart around a pixel (the inside of a groove), scaled against three times the mean of
        /// those values, then blurred and carried a few rows along so the albedo darkening has a
        /// falloff instead of an edge.
        /// </summary>
        private static float[] Cavity(Color32[] normal, int w, int h, out bool layoutAG)
        {
            // A normal map whose alpha is not almost white carries its X in alpha rather than in red.
            long sumAlpha = 0;
            foreach (var pixel in normal)
            {
                sumAlpha += pixel.a;
            }
            // Alpha averaging under 250 of 255 counts as X-in-alpha.
            layoutAG = (float)sumAlpha / normal.Length < 250f;

            // The slope of the surface along each axis.
            var tiltX = new float[w * h];
            var tiltY = new float[w * h];
            for (int i = 0; i < tiltX.Length; i++)
            {
                var c = normal[i];
                float x = ((layoutAG ? c.a : c.r) / 255f) * 2f - 1f;
                float y = (c.g / 255f) * 2f - 1f;
                // The 0.1 floor on z² bounds each tilt: |x| / sqrt(0.1) stays under about 3.2.
                float z = Mathf.Sqrt(Mathf.Max(0.1f, 1f - x * x - y * y));
                tiltX[i] = -x / z;
                tiltY[i] = -y / z;
            }

            // How much the slope spreads apart around each pixel, over both axes, wrapping at the edges.
            var bend = new float[w * h];
            double sum = 0;
            int lit = 0;
            for (int row = 0; row < h; row++)
            {
                // Rows and columns wrap, so a groove on one edge continues across to the opposite
                // edge, as on a tiling texture.
                int above = ((row + 1) % h) * w;
                int below = ((row + h - 1) % h) * w;
                for (int column = 0; column < w; column++)
                {
                    int right = (column + 1) % w, left = (column + w - 1) % w;
                    float value = (tiltX[row * w + right] - tiltX[row * w + left]
                                 + tiltY[above + column] - tiltY[below + column]) * 0.5f;
                    bend[row * w + column] = value;
                    // Only positive bends (the insides of grooves) feed the average; ridges count
                    // as zero.
                    if (value > 0) { sum += value; lit++; }
                }
            }

            // A full crevice is three times the mean of the positive bends.
            float typical = lit > 0 ? (float)(3.0 * sum / lit) : 1f;
            var light = new float[w * h];
            for (int i = 0; i < light.Length; i++)
            {
                // If typical is 0.3, a bend of 0.15 gives 0.5, and any bend of 0.3 or more gives
                // 1.
                light[i] = Mathf.Clamp01(Mathf.Max(0f, bend[i]) / Mathf.Max(0.0001f, typical));
            }

            // Soften the mask so the darkening spreads (a box blur, two passes).
            int radius = Mathf.Max(3, w / 64);
            var spread = Blur(Blur(light, w, h, radius), w, h, radius);

            // Carry each crevice a few rows along, fading with distance, so the darkening reaches past its edge.
            int reach = Mathf.Max(6, w / 24);
            var result = new float[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int column = 0; column < w; column++)
                {
                    // Taking the max with the raw mask keeps a groove's own centre from being
                    // thinned by the blur.
                    float value = Mathf.Max(light[row * w + column], spread[row * w + column] * 1.6f);
                    for (int step = 2; step <= reach; step += 2)
                    {
                        // Pulls from the rows below, wrapping. With reach 21, step 2 weighs 1 -
                        // 2/22, about 0.91, and step 20 weighs about 0.09.
                        int source = ((row + step) % h) * w + column;
                        value = Mathf.Max(value, spread[source] * 1.6f * (1f - (float)step / (reach + 1)));
                    }
                    result[row * w + column] = Mathf.Clamp01(value);
                }
            }
            return result;
        }

        /// <summary>Horizontal then vertical box blur with a periodic boundary.</summary>
        private static float[] Blur(float[] source, int w, int h, int radius)
        {
            var horizontal = new float[w * h];
            float weight = 1f / (2 * radius + 1);
            for (int row = 0; row < h; row++)
            {
                int rowStart = row * w;
                float sum = 0f;
                for (int offset = -radius; offset <= radius; offset++)
                {
                    // C#'s % can return a negative, so w*4 is added first; this holds while radius
                    // is under four times the width.
                    sum += source[rowStart + (offset + w * 4) % w];
                }
                for (int column = 0; column < w; column++)
                {
                    horizontal[rowStart + column] = sum * weight;
                    // A sliding window: the column entering is added and the one leaving is
                    // subtracted, so each row costs O(w) at any radius.
                    sum += source[rowStart + (column + radius + 1) % w]
                         - source[rowStart + (column - radius + w * 4) % w];
                }
            }

            var result = new float[w * h];
            for (int column = 0; column < w; column++)
            {
                float sum = 0f;
                for (int offset = -radius; offset <= radius; offset++)
                {
                    // The same wrap guard, which here needs radius under four times the height;
                    // radius is set from the width.
                    sum += horizontal[((offset + h * 4) % h) * w + column];
                }
                for (int row = 0; row < h; row++)
                {
                    result[row * w + column] = sum * weight;
                    sum += horizontal[((row + radius + 1) % h) * w + column]
                         - horizontal[((row - radius + h * 4) % h) * w + column];
                }
            }
            return result;
        }

        /// <summary>
        /// Also holds null entries for materials that could not be deepened.
        /// </summary>
        private readonly Dictionary<Material, (Texture2D Albedo, Texture2D Normal)?> _made = new();
        private readonly List<Texture2D> _textures = new();
        private readonly List<(Texture Texture, int AnisoLevel)> _anisoBefore = new();

        /// <summary>
        /// Sharpen raises these three maps, including the mask map that Deepen does not replace.
        /// </summary>
        private static readonly string[] TextureProperties = { "_BaseColorMap", "_NormalMap", "_MaskMap" };
        private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
        private static readonly int NormalMap = Shader.PropertyToID("_NormalMap");
    }
}
