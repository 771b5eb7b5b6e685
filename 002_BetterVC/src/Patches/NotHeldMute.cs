/*
 * Finds the clip named WalkieTalkieTalkingNotHeld on a walkie's audio sources, then either stops
 * and clears it or caps its volume at TalkingNotHeldVolume. Check handles the named fields and the
 * receiving map on every call. At most once per half second of unscaled time per walkie, it also
 * scans all child AudioSources, inactive ones included. Whether a clip matches is cached by
 * instance ID, so each clip's name is compared once. A shared scratch list saves allocating on
 * each scan.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC.Patches
{
    /// <summary>
    /// Mutes or caps the "talking while not held" walkie clip on any audio source of a walkie.
    /// </summary>
    internal static class NotHeldMute
    {
        private const string ClipName = "WalkieTalkieTalkingNotHeld";
        private const float ScanInterval = 0.5f;
        private const int LogCap = 40;

        /// <summary>
        /// Maps a clip instance ID to whether its name matched; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, bool> IsNotHeld = new Dictionary<int, bool>();
        /// <summary>
        /// Per walkie, the unscaled time before which the child scan is skipped.
        /// </summary>
        private static readonly Dictionary<WalkieTalkie, float> NextScan = new Dictionary<WalkieTalkie, float>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Filled by GetComponentsInChildren and cleared after each scan.
        /// </summary>
        private static readonly List<AudioSource> Scratch = new List<AudioSource>();

        internal static void Check(WalkieTalkie walkie, Dictionary<AudioSource, AudioSource> receiving)
        {
            Handle(walkie, walkie.thisAudio);
            Handle(walkie, walkie.target);
            Handle(walkie, walkie.wallAudio);
            if (receiving != null)
            {
                foreach (AudioSource source in receiving.Values)
                {
                    Handle(walkie, source);
                }
            }

            // The sound can also live on extra sources the fields don't name; an occasional
            // scan catches those without paying for a scan every frame.
            float now = Time.unscaledTime;
            if (NextScan.TryGetValue(walkie, out float next) && now < next)
            {
                return;
            }
            NextScan[walkie] = now + ScanInterval;
            // Destroyed walkies compare equal to null under Unity's equality, so this pruning
            // drops only those, and only once more than 64 walkies are tracked.
            if (NextScan.Count > 64)
            {
                PruneScans();
            }

            walkie.GetComponentsInChildren(true, Scratch);
            foreach (AudioSource source in Scratch)
            {
                Handle(walkie, source);
            }
            Scratch.Clear();
        }

        private static void Handle(WalkieTalkie walkie, AudioSource source)
        {
            if (source == null)
            {
                return;
            }
            AudioClip clip = source.clip;
            if (clip == null || !IsTheClip(clip))
            {
                return;
            }

            float volume = Mathf.Clamp01(Plugin.TalkingNotHeldVolume.Value);
            // Add is reached only while under the cap, so at most 40 walkie and source name keys
            // are stored, and a repeated key logs nothing.
            if (Logged.Count < LogCap && Logged.Add(walkie.name + "|" + source.gameObject.name))
            {
                Plugin.Debug($"{Clock.Stamp()} [walkie-audio] found '{ClipName}' on source '{source.gameObject.name}' of {walkie.name} " +
                    $"(playing={source.isPlaying}, loop={source.loop}, volume={source.volume:0.00}): set to {volume:0.00}");
            }

            // At or below 0.001 the clip is stopped and detached, so later calls return early for
            // that source. Otherwise volume is only lowered: a source at 0.8 with a setting of 0.3
            // becomes 0.3, but one at 0.2 stays 0.2.
            if (volume <= 0.001f)
            {
                source.Stop();
                source.clip = null;
            }
            else
            {
                // Keep it at (or under) the configured level.
                source.volume = Mathf.Min(source.volume, volume);
            }
        }

        private static bool IsTheClip(AudioClip clip)
        {
            int id = clip.GetInstanceID();
            if (!IsNotHeld.TryGetValue(id, out bool known))
            {
                // The name is read only the first time an ID is seen.
                known = clip.name == ClipName;
                IsNotHeld[id] = known;
            }
            return known;
        }

        private static void PruneScans()
        {
            List<WalkieTalkie> dead = new List<WalkieTalkie>();
            foreach (WalkieTalkie walkie in NextScan.Keys)
            {
                if (walkie == null)
                {
                    dead.Add(walkie);
                }
            }
            foreach (WalkieTalkie walkie in dead)
            {
                NextScan.Remove(walkie);
            }
        }
    }
}
