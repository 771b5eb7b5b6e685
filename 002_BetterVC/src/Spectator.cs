using System.Collections.Generic;
using BetterVC.Compatibility;
using GameNetcodeStuff;
using UnityEngine;

namespace BetterVC
{
    using MimicList = List<Mirage.Mimic>;

    /// <summary>
    /// Turns down what a dead listener hears, by the spectator volume setting,
    /// ramped over 0.4 s, and applies the focus factors to the listener and to
    /// the scene's sources. The voices of dead players, and Mirage voices of
    /// living players other than the local one, are left at their level.
    /// </summary>
    internal static class Spectator
    {
        // Where the eased value moves to: the spectator volume while the local
        // player is dead, full level otherwise.
        internal static float Target
        {
            get
            {
                PlayerControllerB local = Routing.GetLocal();
                if (local == null || !local.isPlayerDead)
                {
                    return 1f;
                }
                return Mathf.Clamp01(Plugin.SpectatorVolume.Value);
            }
        }
        /// <summary>
        /// The ramp speed means a full swing from 1 to 0 takes 0.4 s, and 1 to 0.5 takes 0.2 s.
        /// </summary>
        private const float RampSeconds = 0.4f;
        private const float ScanInterval = 0.25f;

        // Every source this mod turns down, and the level it had, so the level
        // comes back exactly when that stops.
        private sealed class Held
        {
            /// <summary>
            /// Orig is the level handed back, Attenuated the last level this mod wrote, and Rest
            /// the level expected on the next look. Volatile means the game has written the source
            /// since it was first held.
            /// </summary>
            public AudioSource Source;
            public float Orig;
            public float Attenuated;
            public float Rest;
            public bool Volatile;
        }

        /// <summary>
        /// Keyed by the source itself. A destroyed source compares equal to null and is dropped in
        /// Apply.
        /// </summary>
        private static readonly Dictionary<AudioSource, Held> Tracked = new();

        // Scratch collections, reused across frames.
        private static readonly MimicList MimicScratch = new();
        private static readonly HashSet<AudioSource> ExemptSources = new();
        private static readonly HashSet<AudioSource> FocusExempt = new();

        // The eased factor, and the listener's own level held the same way as a
        // source's.
        private static float applied = 1f;
        private static float listenerOrig;
        private static float listenerAttenuated;
        private static bool listenerHeld;
        internal static int ListenerRewrites;

        /// <summary>
        /// MaxValue is at least any interval, so the first active frame scans at once.
        /// </summary>
        private static float scanTimer = float.MaxValue;
        private const float FocusScanInterval = 0.1f;

        // Hands every held level back unconditionally, ignoring errors from
        // objects that are already being torn down.
        internal static void Abort()
        {
            try
            {
                // Unlike Reset, this restores even where the game has since written another level.
                foreach (Held h in Tracked.Values)
                {
                    if (h.Source != null)
                    {
                        h.Source.volume = h.Orig;
                    }
                }
            }
            catch
            {
            }
            try
            {
                if (listenerHeld)
                {
                    AudioListener.volume = listenerOrig;
                }
            }
            catch
            {
            }
            listenerHeld = false;
            Tracked.Clear();
            applied = 1f;
            FocusAudio.Reset();
            scanTimer = float.MaxValue;
        }

        // Hands levels back only where this mod's write is still in place.
        internal static void Reset()
        {
            foreach (Held h in Tracked.Values)
            {
                // A source the game has since written is left with the game's value.
                if (h.Source != null && Mathf.Abs(h.Source.volume - h.Attenuated) <= 0.0001f)
                {
                    h.Source.volume = h.Orig;
                }
            }
            if (listenerHeld && Mathf.Abs(AudioListener.volume - listenerAttenuated) <= 0.0001f)
            {
                AudioListener.volume = listenerOrig;
            }
            listenerHeld = false;
            Tracked.Clear();
            applied = 1f;
            FocusAudio.Reset();
            scanTimer = float.MaxValue;
        }

        // Puts the original level back on the sources we hold where the game
        // has been writing them, or records a level the game wrote since.
        internal static void Restore()
        {
            foreach (Held h in Tracked.Values)
            {
                UnityEngine.AudioSource src = h.Source;
                if (src == null)
                {
                    continue;
                }
                float now = src.volume;
                // Still the level this mod wrote, so nothing outside has touched it.
                if (Mathf.Abs(now - h.Attenuated) <= 0.0001f)
                {
                    // Still our own write: hand the original back if the game
                    // has been writing this source.
                    if (h.Volatile && Mathf.Abs(now - h.Orig) > 0.0001f)
                    {
                        src.volume = h.Orig;
                    }
                }
                else
                {
                    // An outside write becomes the level to give back.
                    h.Orig = now; // the game moved on
                    h.Volatile = true;
                }
                // Rest is matched to what the source now holds, so the next Apply does not see
                // this as an outside write.
                h.Rest = src.volume;
            }
        }

        internal static void Apply(float dt)
        {
            // At a setting of 1 or above the ramp is skipped and the fade snaps to full.
            applied = Plugin.SpectatorVolume.Value >= 1f
                ? 1f
                : Mathf.MoveTowards(applied, Target, dt / RampSeconds);
            FocusAudio.Step(dt);
            ApplyListener();
            float focus = FocusAudio.SourceFactor;
            bool active = applied < 1f || focus < 1f;
            if (!active && Tracked.Count == 0)
            {
                // The next activation then scans at once instead of waiting an interval.
                scanTimer = float.MaxValue;
                return;
            }

            // New sources are picked up by a scan every ScanInterval, more
            // often while focus is active.
            if (active)
            {
                // Exemptions are rebuilt every active frame. The costly scene scan runs only on
                // the interval.
                CollectExemptSources(dt);
                scanTimer += dt;
                if (scanTimer >= (focus < 1f ? FocusScanInterval : ScanInterval))
                {
                    scanTimer = 0f;
                    Scan();
                }
            }

            ToRemove.Clear();
            foreach (KeyValuePair<AudioSource, Held> kv in Tracked)
            {
                AudioSource src = kv.Key;
                Held held = kv.Value;
                if (src == null)
                {
                    ToRemove.Add(kv.Key);
                    continue;
                }
                float now = src.volume;
                // Any difference from the level left last time means something else wrote the
                // source.
                if (Mathf.Abs(now - held.Rest) > 0.0001f)
                {
                    // The game wrote the level since we last looked: that is
                    // the new original.
                    held.Orig = now;
                    held.Volatile = true;
                }
                float factor = FactorFor(src, focus);
                // A source back at full is restored and released, so exempt sources stop being
                // held.
                if (factor >= 1f)
                {
                    // Back to full: hand the original back and let go.
                    if (Mathf.Abs(now - held.Orig) > 0.0001f)
                    {
                        src.volume = held.Orig;
                    }
                    ToRemove.Add(src);
                }
                else
                {
                    // For example, an original of 0.8 with a fade of 0.5 gives 0.4.
                    float want = held.Orig * factor;
                    if (Mathf.Abs(now - want) > 0.0001f)
                    {
                        src.volume = want;
                    }
                    // Read back rather than taken from want, because Unity clamps volume to 0..1.
                    // Comparisons then match what the source really holds.
                    held.Attenuated = src.volume;
                    held.Rest = held.Attenuated;
                }
            }
            // Removal waits until after the loop, because changing a Dictionary while enumerating
            // it throws.
            for (int i = 0; i < ToRemove.Count; i++)
            {
                Tracked.Remove(ToRemove[i]);
            }
            ToRemove.Clear();
        }

        // The listener's own output under the focus factor, held the same way
        // as a source.
        private static void ApplyListener()
        {
            float focus = FocusAudio.ListenerFactor;
            // Nothing is held and nothing needs turning down, so the listener level is not
            // touched.
            if (focus >= 1f && !listenerHeld)
            {
                return;
            }
            float now = AudioListener.volume;
            if (!listenerHeld)
            {
                listenerHeld = true;
                listenerOrig = listenerAttenuated = now;
                ListenerRewrites = 0;
            }
            else if (Mathf.Abs(now - listenerAttenuated) > 0.0001f)
            {
                // Something else wrote the level since the last write this mod
                // made: that value is the new original.
                listenerOrig = now;
                // Counts outside writes to the listener level made while this mod holds it.
                ListenerRewrites++;
            }
            if (focus >= 1f)
            {
                if (Mathf.Abs(now - listenerOrig) > 0.0001f)
                {
                    AudioListener.volume = listenerOrig;
                }
                listenerHeld = false;
            }
            else
            {
                float want = listenerOrig * focus;
                if (Mathf.Abs(now - want) > 0.0001f)
                {
                    AudioListener.volume = want;
                }
                listenerAttenuated = AudioListener.volume;
            }
        }

        private static float FactorFor(AudioSource src, float focus)
        {
            // Two independent factors, each with its own exemption set. A fade of 0.5 and focus of
            // 0.6 give 0.3. A source exempt from the fade gets 0.6.
            return (applied >= 1f || ExemptSources.Contains(src) ? 1f : applied) * (focus >= 1f || FocusExempt.Contains(src) ? 1f : focus);
        }

        // The sources left alone: the focus exemptions, dead players' voices,
        // and Mirage voices of living players other than the local one.
        private static void CollectExemptSources(float dt)
        {
            ExemptSources.Clear();
            FocusExempt.Clear();
            FocusAudio.CollectExempt(FocusExempt);
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }

            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null || !p.isPlayerDead)
                {
                    continue;
                }
                AudioSource src = p.currentVoiceChatAudioSource;
                if (src != null)
                {
                    // Dead players' voices skip the fade but still follow focus, unless focus
                    // exempts them too.
                    ExemptSources.Add(src);
                }
            }

            if (!Mirage.Present)
            {
                return;
            }
            PlayerControllerB listener = Routing.GetLocal();
            Mirage.Collect(MimicScratch, dt);
            foreach (Mirage.Mimic mimic in MimicScratch)
            {
                PlayerControllerB owner = mimic.Player;
                if (owner != listener && owner.isPlayerControlled && !owner.isPlayerDead)
                {
                    ExemptSources.Add(mimic.Source);
                }
            }
        }

        // Every AudioSource in the scene that the current factors would turn
        // down and that is not held yet.
        private static void Scan()
        {
            // A whole-scene search, which is why it runs on an interval. Inactive objects are not
            // returned, so a source enabled later is found by a later scan.
            AudioSource[] all = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                AudioSource src = all[i];
                if (src == null || Tracked.ContainsKey(src) || FactorFor(src, FocusAudio.SourceFactor) >= 1f)
                {
                    continue;
                }
                float orig = src.volume;
                // All three levels start at the current value, so the first pass sees no outside
                // write.
                Tracked[src] = new Held { Source = src, Orig = orig, Attenuated = orig, Rest = orig };
            }
        }

        private static readonly List<AudioSource> ToRemove = new();
    }
}
