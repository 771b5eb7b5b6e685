using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    /// <summary>The two independent view effects this mod adds on top of moving the posters.</summary>
    internal static class PosterEffects
    {
        private const string Section = "Game Rendering";
        private const float PixelsPerUnit = 1000f;

        private static ConfigEntry<bool> _stare;
        private static ConfigEntry<int> _maxVideoResolution;

        /// <summary>
        /// Each part warns at most once per session, so a failure that repeats every frame does not
        /// flood the log.
        /// </summary>
        private static readonly HashSet<string> LoggedFailures = new HashSet<string>();

        // Recorded once and never overwritten, so it is always the texture's own sampling that is put back.
        private static readonly Dictionary<int, (FilterMode Filter, int Aniso)> OriginalSampling = new Dictionary<int, (FilterMode, int)>();

        /// <summary>
        /// False until Initialize has bound the setting.
        /// </summary>
        internal static bool FullResolutionStare => _stare != null && _stare.Value;

        /// <summary>The biggest video allowed, as the pixels on its shorter side (1080 means 1080p, 0 shows no video).</summary>
        internal static int MaxVideoResolution => _maxVideoResolution == null ? 1080 : _maxVideoResolution.Value;

        internal static void Initialize(ConfigFile config)
        {
            _stare = config.Bind(Section, "Full Resolution Stare", true, "Stand still and look at a poster and, 2.5 seconds later, it is fully at full resolution (your HUD is hidden while it is).");
            _maxVideoResolution = config.Bind(Section, "Max Video Poster Resolution (p)", 1080, new ConfigDescription(
                "The biggest video you will display, as the pixels on its shorter side (1080 means 1080p, 0 shows no videos), which only changes what you see.",
                new AcceptableValueRange<int>(0, 4320)));

            // Changes to either setting take effect straight away, without a restart.
            _stare.SettingChanged += delegate { Apply(); };
            _maxVideoResolution.SettingChanged += delegate { UpdateAllVideoResolutions(); };

            Apply();
        }

        internal static void Apply()
        {
            // Does nothing if called before Initialize.
            if (_stare == null) return;
            try { PosterOverlay.Refresh(); } catch (Exception ex) { LogFailureOnce("overlay", ex); }
        }

        internal static void ApplyToPoster(GameObject poster)
        {
            int index = PosterFeature.GetPosterIndex(poster);
            if (index >= 0) UpdateVideoResolution(index);
        }

        private static void UpdateAllVideoResolutions()
        {
            // Every poster slot from 0 to 3 is resized when the cap changes.
            for (int i = 0; i < 4; i++) UpdateVideoResolution(i);
        }

        internal static void UpdateVideoResolution(int index)
        {
            try { ApplyVideoResolutionFor(index); } catch (Exception ex) { LogFailureOnce("video resolution", ex); }
        }

        private static void ApplyVideoResolutionFor(int index)
        {
            // A cap of 0 leaves the render texture at whatever size it already has.
            if (MaxVideoResolution <= 0) return;

            GameObject poster;
            int naturalW, naturalH;
            if (!PosterFeature.TryGetPosterForPreview(index, out poster, out naturalW, out naturalH)) return;

            var vp = poster.GetComponent<VideoPlayer>();
            var rt = vp != null ? vp.targetTexture : null;
            if (vp == null || rt == null) return;

            // Absolute values, because a mirrored poster has a negative scale but the same printed
            // area.
            var scale = poster.transform.lossyScale;
            var (desiredW, desiredH) = TargetVideoSize(naturalW, naturalH, Mathf.Abs(scale.x), Mathf.Abs(scale.y), MaxVideoResolution);

            // (0, 0) or an unchanged size returns early, so the texture is only released and
            // recreated when the size really differs.
            if (desiredW <= 0 || desiredH <= 0 || (rt.width == desiredW && rt.height == desiredH)) return;

            // A render texture that has been created cannot be resized, so it is released, resized
            // and then created again.
            rt.Release();
            rt.width = desiredW;
            rt.height = desiredH;
            rt.Create();

            vp.targetTexture = rt;
        }

        /// <summary>
        /// Switches a texture to trilinear, 16x anisotropic sampling, and back to what it had before.
        /// The progress placeholder is left alone.
        /// </summary>
        internal static void SetSmoothSampling(Texture texture, bool smooth)
        {
            if (texture == null) return;

            int id = texture.GetInstanceID();
            if (smooth)
            {
                // The progress placeholder keeps its own sampling.
                if (texture.name == "MovePosters.ProgressPlaceholder") return;
                // Only the first call records the original sampling, so calling this twice cannot
                // store trilinear as the original.
                if (!OriginalSampling.ContainsKey(id)) OriginalSampling[id] = (texture.filterMode, texture.anisoLevel);
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 16;
            }
            else
            {
                // Restoring a texture that was never smoothed does nothing.
                if (OriginalSampling.TryGetValue(id, out var original))
                {
                    texture.filterMode = original.Filter;
                    texture.anisoLevel = original.Aniso;
                    OriginalSampling.Remove(id);
                }
            }
        }

        /// <summary>
        /// The resolution a video is decoded at. It works out at 1,000 pixels per world unit of the space it is printed over, never enlarged past the video's own size, and its shorter side is held to the cap. Neither side goes below 16.
        /// </summary>
        internal static (int Width, int Height) TargetVideoSize(int nativeWidth, int nativeHeight, float physicalWidth, float physicalHeight, int cap)
        {
            // Any size that is zero or negative gives (0, 0), which callers treat as "leave it
            // alone".
            if (nativeWidth <= 0 || nativeHeight <= 0 || physicalWidth <= 0 || physicalHeight <= 0) return (0, 0);

            float wantedW = physicalWidth * PixelsPerUnit;
            float wantedH = physicalHeight * PixelsPerUnit;

            // This shrinks both sides by the same amount so that neither goes past the video's own
            // size. For a 1920x1080 video over 4x2.25 units, 4000x2250 is wanted, the ratio is
            // 0.48, and the result is 1920x1080.
            float ratio = Mathf.Min(1f, nativeWidth / wantedW, nativeHeight / wantedH);

            float width = wantedW * ratio;
            float height = wantedH * ratio;

            // The shorter side is held to the cap: with a cap of 720, 1920x1080 becomes 1280x720.
            float fit = Mathf.Min(1f, cap / Mathf.Min(width, height));

            // The floor of 16 applies after the cap, so a cap below 16 still gives 16.
            return (Mathf.Max(16, Mathf.RoundToInt(width * fit)), Mathf.Max(16, Mathf.RoundToInt(height * fit)));
        }

        private static void LogFailureOnce(string part, Exception ex)
        {
            // HashSet.Add returns false for a part that has already been logged.
            if (LoggedFailures.Add(part)) Plugin.Logger.LogWarning($"[Poster effects] The {part} part failed and was skipped: {ex.Message}");
        }
    }
}
