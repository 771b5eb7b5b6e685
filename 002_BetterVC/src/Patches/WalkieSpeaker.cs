/*
 * Once per walkie frame, the Update postfix calls Enforce, which adjusts the walkie's target, its
 * own audio and each receiving source before handing off to NotHeldMute. While a walkie is in use,
 * each source's spatial blend, pan and volume are saved once. The source is centered when the
 * listener holds the walkie, and its volume is set to a learned base times a factor. When the
 * walkie is not in use, the saved values are written back and the record is dropped.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC.Patches
{
    internal static class WalkieSpeaker
    {
        private sealed class Saved
        {
            public float Blend;
            public float Pan;
            public float Volume;
            public float BaseVolume;
            /// <summary>
            /// Starting at -1 means no clamped volume can match, so the first Apply re-learns
            /// BaseVolume from the current volume.
            /// </summary>
            public float LastSetVolume = -1f;
        }

        private static readonly Dictionary<AudioSource, Saved> Touched = new Dictionary<AudioSource, Saved>();

        internal static bool IsListenersOwn(WalkieTalkie walkie)
        {
            // A reference comparison with the current listener; the result is false when there is
            // no listener.
            PlayerControllerB listener = VoiceRouter.CurrentListener();
            return listener != null && walkie.playerHeldBy == listener;
        }

        internal static void Enforce(WalkieTalkie walkie, Dictionary<AudioSource, AudioSource> receiving)
        {
            if (walkie == null)
            {
                return;
            }

            bool active = walkie.isBeingUsed;
            bool own = active && IsListenersOwn(walkie);
            float volumeFactor = Mathf.Clamp01(Plugin.NearbySoundsVolume.Value);

            Apply(walkie.target, active, own, volumeFactor);
            // thisAudio passes own as both flags, so when the listener does not hold the walkie it
            // is restored rather than adjusted. Its WalkieVolume factor is only floored at zero,
            // and Apply still clamps the product to 1.
            Apply(walkie.thisAudio, own, own, Mathf.Max(0f, Plugin.WalkieVolume.Value));
            if (receiving != null)
            {
                foreach (AudioSource source in receiving.Values)
                {
                    Apply(source, active, own, volumeFactor);
                }
            }

            NotHeldMute.Check(walkie, receiving);

            // Destroyed sources compare equal to null, so pruning removes only those, and only
            // past 64 entries.
            if (Touched.Count > 64)
            {
                Prune();
            }
        }

        private static void Apply(AudioSource source, bool active, bool center, float volumeFactor)
        {
            if (source == null)
            {
                return;
            }

            if (active)
            {
                if (!Touched.TryGetValue(source, out Saved saved) || saved == null)
                {
                    saved = new Saved
                    {
                        Blend = source.spatialBlend,
                        Pan = source.panStereo,
                        Volume = source.volume,
                        BaseVolume = source.volume
                    };
                    Touched[source] = saved;
                }

                if (center)
                {
                    source.spatialBlend = 0f;
                    source.panStereo = 0f;
                }
                else
                {
                    source.spatialBlend = saved.Blend;
                    source.panStereo = saved.Pan;
                }

                // The base is the configured walkie loudness: normally restored from the cache, but
                // re-learned whenever something else changes the volume.
                if (Mathf.Abs(source.volume - saved.LastSetVolume) > 0.0001f)
                {
                    saved.BaseVolume = source.volume;
                }

                // Example: a base of 0.8 with a factor of 0.5 gives 0.4, which is stored as
                // LastSetVolume. If the volume is still 0.4 next frame, the base stays 0.8. If the
                // game set it to 0.6 in between, the base becomes 0.6 and the result is 0.3. A
                // factor of 0 keeps the base, since 0 matches LastSetVolume.
                float volume = Mathf.Clamp01(saved.BaseVolume * volumeFactor);
                source.volume = volume;
                saved.LastSetVolume = volume;
                return;
            }

            if (Touched.TryGetValue(source, out Saved record))
            {
                // Volume is restored to BaseVolume, the last re-learned level, rather than to the
                // volume seen when the source was first touched.
                source.spatialBlend = record.Blend;
                source.panStereo = record.Pan;
                source.volume = record.BaseVolume;
                Touched.Remove(source);
            }
        }

        private static void Prune()
        {
            List<AudioSource> dead = new List<AudioSource>();
            foreach (AudioSource source in Touched.Keys)
            {
                if (source == null)
                {
                    dead.Add(source);
                }
            }
            foreach (AudioSource source in dead)
            {
                Touched.Remove(source);
            }
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "Update")]
    internal static class WalkieSpeakerUpdatePatch
    {
        [HarmonyPostfix]
        static void Postfix(WalkieTalkie __instance, Dictionary<AudioSource, AudioSource> ___audioSourcesReceiving)
        {
            // An exception is logged rather than rethrown, so the game's Update is not
            // interrupted.
            try
            {
                WalkieSpeaker.Enforce(__instance, ___audioSourcesReceiving);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"Walkie speaker update failed: {e}");
            }
        }
    }
}
