/*
 * Watches players' voice playback through Dissonance and Unity audio, and logs who stops it, when,
 * and what happened just before. Install hooks scene events and patches AudioSource.Stop, the
 * Behaviour.enabled setter, GameObject.SetActive and two StartOfRound methods. Tick, given each
 * frame's delta time, follows every player's speech, reports a source that stops or stalls while
 * its owner speaks, and about every half second records which audio sources and objects belong to
 * which client. The patch prefixes consult those ownership maps, so they report nothing until Tick
 * has registered a player. Notable lines also enter a short queue of recent events, which is
 * appended to stop and stall reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using Dissonance;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace BetterVC
{
    /// <summary>
    /// Voice diagnostics: the lines below answer who stops a player's voice, when, and what the game was doing
    /// around it.
    /// </summary>
    internal static class VoiceDiag
    {
        // Shown at startup, so the member's log proves which build was running; bump on every build.
        private const string BuildTag = "diag-9";

        /// <summary>
        /// Caps on logged stop lines and hitch lines, so a repeating fault cannot flood the log;
        /// once reached, further ones are dropped silently.
        /// </summary>
        private const int MaxStopLogs = 40;
        private const int MaxHitchLogs = 40;

        /// <summary>
        /// Per-client state kept across frames, keyed by playerClientId in Tracks and created the
        /// first time Tick sees that player.
        /// </summary>
        private sealed class Track
        {
            /// <summary>
            /// IsSpeaking from the previous tick; comparing it with the current value finds the
            /// start of each speech piece.
            /// </summary>
            public bool Speaking;
            /// <summary>
            /// isPlaying from the previous tick, used to catch the moment a source goes from
            /// playing to not playing.
            /// </summary>
            public bool Playing;
            /// <summary>
            /// True from the first speech until a silence of at least SpeechGap, so short pauses
            /// stay inside one talk.
            /// </summary>
            public bool Talking;
            /// <summary>
            /// Unscaled time at which the current talk began; the logged talk length runs from here
            /// to LastSpeaking.
            /// </summary>
            public float TalkStart;
            public float LastSpeaking;
            /// <summary>
            /// Number of separate speech pieces inside the current talk, reset to 1 when a new talk
            /// begins.
            /// </summary>
            public int Fragments;
            public float PeakAmp;
            public bool StallDumped;         // the full dump happens ONCE per stall, never in a loop
            public float NextStallNote;      // when a still-ongoing stall earns one more short line
            public float NextHealth;         // when this player earns the next health line
            public float StalledSince = -1f; // when the continuous stalled stretch began (-1: not stalled)
            /// <summary>
            /// Identity string from the last slow check; empty means the player's voice objects
            /// have not been seen yet.
            /// </summary>
            public string IdentityKey = "";
        }

        private static readonly Dictionary<ulong, Track> Tracks = new Dictionary<ulong, Track>();

        // A stop caused by Dissonance's own playback update is routine; it is only counted, not logged.
        private static int dissonanceStops;
        /// <summary>
        /// Counts checked against MaxStopLogs and MaxHitchLogs; nothing in the shown code resets
        /// them.
        /// </summary>
        private static int stopLogs;
        private static int hitchLogs;
        /// <summary>
        /// Frame and instance id of the last stop handled, so several hooks firing on one object in
        /// one frame give a single line.
        /// </summary>
        private static int lastStopFrame = -1;
        private static int lastStopId;
        /// <summary>
        /// Adds up delta time until half a second has passed, then Tick runs the slower checks once
        /// and starts over.
        /// </summary>
        private static float slowTimer;

        /// <summary>
        /// Reflection handle for the state's Playback property; playbackLooked makes the lookup run
        /// only once, even if it found nothing.
        /// </summary>
        private static PropertyInfo playbackProperty;
        private static bool playbackLooked;

        // Instance id of the voice audio source -> client id, so an AudioSource.Stop() that a patch sees can be tied
        // to the right player.
        private static readonly Dictionary<int, ulong> SourceOwners = new Dictionary<int, ulong>();

        // Instance id of the voice OBJECT (the GameObject the audio source sits on) -> client id.
        // SetActive(false) stops playback just the same.
        private static readonly Dictionary<int, ulong> ObjectOwners = new Dictionary<int, ulong>();
        /// <summary>
        /// Instance id -&gt; readable owner label used in stop lines; ids missing here are printed
        /// as "id N".
        /// </summary>
        private static readonly Dictionary<int, string> SourceNames = new Dictionary<int, string>();

        // Client id -> (source id, state id) just before the game refreshes its voice objects.
        private static readonly Dictionary<ulong, KeyValuePair<int, int>> RefreshBefore = new Dictionary<ulong, KeyValuePair<int, int>>();

        // The last few events, shown with every stop and stall line.
        private sealed class Recent
        {
            public float Time;
            public string Text = "";
        }

        /// <summary>
        /// Oldest entries are dropped once more than MaxRecent are queued, so only the latest eight
        /// are shown.
        /// </summary>
        private static readonly Queue<Recent> RecentEvents = new Queue<Recent>();
        private const int MaxRecent = 8;

        /// <summary>
        /// Speech that stops for less than this and then comes back is one continuous talk, not separate ones.
        /// </summary>
        private const float SpeechGap = 2f;

        /// <summary>
        /// Scene hooks go in their own try, so a failure there is logged as a warning and the
        /// method patches below still run.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Plugin.Logger.LogInfo(string.Format("[diag] voice diagnostics are active | BetterVC v{0} ({1}) | assembly id {2}",
                "1.0.2", BuildTag, typeof(VoiceDiag).Module.ModuleVersionId));
            try
            {
                SceneManager.sceneLoaded += (scene, mode) => Event(string.Format("scene loaded: '{0}' ({1})", scene.name, mode));
                SceneManager.sceneUnloaded += scene => Event("scene unloaded: '" + scene.name + "'");
                SceneManager.activeSceneChanged += (before, after) => Event("active scene changed: '" + before.name + "' -> '" + after.name + "'");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[diag] could not watch scene changes: " + e.Message);
            }

            // Both Stop overloads share one prefix; TryPatch skips any target that AccessTools
            // could not find.
            TryPatch(harmony, AccessTools.Method(typeof(AudioSource), "Stop", Type.EmptyTypes), "StopPrefix", null);
            TryPatch(harmony, AccessTools.Method(typeof(AudioSource), "Stop", new Type[] { typeof(bool) }), "StopPrefix", null);
            // Patching the enabled setter on Behaviour catches it for every component type;
            // EnabledPrefix filters down to AudioSource.
            TryPatch(harmony, AccessTools.PropertySetter(typeof(Behaviour), "enabled"), "EnabledPrefix", null);
            TryPatch(harmony, AccessTools.Method(typeof(GameObject), "SetActive", new Type[] { typeof(bool) }), "SetActivePrefix", null);
            // The prefix snapshots each player's voice source and state, and the postfix compares
            // against that snapshot after the game's refresh.
            TryPatch(harmony, AccessTools.Method(typeof(StartOfRound), "RefreshPlayerVoicePlaybackObjects"), "RefreshPrefix", "RefreshPostfix");
            TryPatch(harmony, AccessTools.Method(typeof(StartOfRound), "OnClientDisconnect"), null, "DisconnectPostfix");
        }

        /// <summary>
        /// Applies an optional prefix and postfix by method name on this class; a missing target or
        /// a failed patch never stops the other hooks.
        /// </summary>
        private static void TryPatch(Harmony harmony, MethodBase target, string prefix, string postfix)
        {
            if (target == null) return;
            try
            {
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(VoiceDiag), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(VoiceDiag), postfix));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[diag] could not hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Clears the per-player tracks and ownership maps; the counters and recent events are
        /// kept.
        /// </summary>
        internal static void Reset()
        {
            Tracks.Clear();
            SourceOwners.Clear();
            ObjectOwners.Clear();
            SourceNames.Clear();
            RefreshBefore.Clear();
        }

        /// <summary>
        /// Stores the line in the recent queue with its unscaled time, then logs it; any exception
        /// is swallowed so callers are never interrupted.
        /// </summary>
        internal static void Event(string text)
        {
            try
            {
                RecentEvents.Enqueue(new Recent { Time = Time.unscaledTime, Text = text });
                while (RecentEvents.Count > MaxRecent) RecentEvents.Dequeue();
                Plugin.Logger.LogInfo(Clock.Stamp() + " [diag] " + text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lists the queued events oldest first with their age relative to now, e.g. an event at
        /// 8.5 with now 10.0 reads "1.5s ago: ...", joined by " ; ".
        /// </summary>
        private static string RecentText(float now)
        {
            if (RecentEvents.Count == 0) return "none";
            StringBuilder sb = new StringBuilder();
            foreach (Recent r in RecentEvents)
            {
                if (sb.Length > 0) sb.Append(" ; ");
                sb.Append(string.Format("{0:F1}s ago: {1}", now - r.Time, r.Text));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Merges speech into talks: a piece that starts within SpeechGap of the last speech
        /// belongs to the same talk, which ends only after a longer silence.
        /// </summary>
        private static void TrackSpeech(PlayerControllerB p, Dissonance.VoicePlayerState state, Track t, bool isLocal, bool speaking, float now)
        {
            string who = p.playerUsername + " (#" + p.playerClientId + ")" + (isLocal ? " (you)" : "");
            if (speaking)
            {
                t.LastSpeaking = now;
                // Counts a new piece on each rising edge of speaking; on the first frame of a talk
                // this is then overwritten with 1 below.
                if (!t.Speaking) t.Fragments++;
                if (state.Amplitude > t.PeakAmp) t.PeakAmp = state.Amplitude;
                if (!t.Talking)
                {
                    t.Talking = true;
                    t.TalkStart = now;
                    t.Fragments = 1;
                    t.PeakAmp = state.Amplitude;
                    // Only the start of a talk is logged here, through the plugin's debug output.
                    Plugin.Debug(Clock.Stamp() + " [speech] " + who + " started talking"
                        + " | amp=" + state.Amplitude.ToString("F4") + " playing=" + p.currentVoiceChatAudioSource?.isPlaying);
                }
            }
            else if (t.Talking && now - t.LastSpeaking >= SpeechGap)
            {
                // Silence longer than SpeechGap ends the talk.
                t.Talking = false;
                // Example: speech last seen at 10.0 and checked at 12.1 logs "stopped talking 2.1s
                // ago"; the talk length is LastSpeaking minus TalkStart.
                Plugin.Debug(Clock.Stamp() + " [speech] " + who + " stopped talking " + (now - t.LastSpeaking).ToString("F1") + "s ago"
                    + " | talked " + (t.LastSpeaking - t.TalkStart).ToString("F1") + "s in " + t.Fragments
                    + " piece(s), peak amp=" + t.PeakAmp.ToString("F4"));
            }
        }

        /// <summary>
        /// Expects the frame's delta time in seconds; it drives both the hitch check and the
        /// half-second timer.
        /// </summary>
        internal static void Tick(float dt)
        {
            // A gap over 0.4 s between frames is recorded as a hitch event, up to MaxHitchLogs of
            // them.
            if (dt > 0.4f && hitchLogs < MaxHitchLogs)
            {
                hitchLogs++;
                Event(string.Format("frame hitch: {0:F2}s without a frame", dt));
            }

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = VoiceRouter.GetLocal();
            // Without a round or a local player there is nothing to track, and the slow timer does
            // not advance.
            if (round == null || local == null) return;

            float now = Time.unscaledTime;
            bool slow = false;
            slowTimer += dt;
            if (slowTimer >= 0.5f)
            {
                slowTimer = 0f;
                slow = true;
            }

            // Only players who are controlled or dead are followed; empty slots are skipped.
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || !(p.isPlayerControlled || p.isPlayerDead)) continue;
                Dissonance.VoicePlayerState state = p.voicePlayerState;
                if (state == null) continue;

                Track t;
                if (!Tracks.TryGetValue(p.playerClientId, out t))
                {
                    t = new Track();
                    Tracks[p.playerClientId] = t;
                }

                bool isLocal = p == local;
                bool speaking = state.IsSpeaking;
                // Speech tracking runs for every player, including the local one, before Speaking
                // is updated so the edge test inside sees the old value.
                TrackSpeech(p, state, t, isLocal, speaking, now);
                t.Speaking = speaking;
                // Audio source checks apply only to other players, whose voices play through their
                // audio sources here.
                if (isLocal) continue;

                AudioSource src = p.currentVoiceChatAudioSource;
                if (src == null) continue;

                bool playing = src.isPlaying;
                // Reports the falling edge only: the source was playing last tick, is not now, and
                // Dissonance still says the player speaks.
                if (t.Playing && !playing && speaking)
                    Event(string.Format("the audio source of {0} (#{1}) stopped while that player is speaking | enabled={2} activeInHierarchy={3} | recent: {4}",
                        p.playerUsername, p.playerClientId, src.enabled, src.gameObject.activeInHierarchy, RecentText(now)));
                t.Playing = playing;

                // A stall means speaking with no playback and an amplitude under 0.0001, i.e. the
                // state claims speech but carries no signal.
                bool stalled = speaking && !playing && state.Amplitude < 0.0001f;
                if (stalled)
                {
                    // A StalledSince of -1 means no stall is running, so the first stalled tick
                    // records its start.
                    if (t.StalledSince < 0f) t.StalledSince = now;
                    float age = now - t.StalledSince;
                    // Example: a stall starting at 10.0 is dumped in full at the first tick at or
                    // after 11.0, then noted at about 16.0, 21.0 and so on while it lasts.
                    if (!t.StallDumped && age >= 1f)
                    {
                        t.StallDumped = true;
                        t.NextStallNote = now + 5f;
                        DumpStall(p, state, src, age, now);
                    }
                    else if (t.StallDumped && now >= t.NextStallNote)
                    {
                        t.NextStallNote = now + 5f;
                        Plugin.Logger.LogInfo(string.Format("{0} [diag] STALL continues: {1} (#{2}) for {3:F0}s | game source playing={4} enabled={5}",
                            Clock.Stamp(), p.playerUsername, p.playerClientId, age, playing, src.enabled));
                    }
                }
                else if (t.StalledSince >= 0f)
                {
                    // A cleared line is written only if the stall lasted long enough to be dumped,
                    // so stalls under a second stay quiet.
                    if (t.StallDumped)
                        Plugin.Logger.LogInfo(string.Format("{0} [diag] STALL cleared: {1} (#{2}) after {3:F1}s | speaking={4} playing={5} amp={6:F4}",
                            Clock.Stamp(), p.playerUsername, p.playerClientId, now - t.StalledSince, speaking, playing, state.Amplitude));
                    t.StalledSince = -1f;
                    t.StallDumped = false;
                }

                // The identity and health checks run at most once per half second, for every
                // remote player on that tick.
                if (slow) SlowChecks(p, state, src, t, playing, speaking, now);
            }
        }

        // Whether the game's voice settings object points at the same name, state and source as the player.
        private static bool LinksAgree(PlayerControllerB p, Dissonance.VoicePlayerState state, AudioSource src, out string text)
        {
            try
            {
                PlayerVoiceIngameSettings settings = p.currentVoiceChatIngameSettings;
                if (settings == null)
                {
                    text = "game settings object: none";
                    return false;
                }

                string playbackName = settings._playbackComponent != null ? settings._playbackComponent.PlayerName : null;
                bool nameSame = playbackName == null || playbackName == state.Name;
                bool stateSame = settings._playerState == null || settings._playerState == state;
                bool audioSame = settings.voiceAudio == null || settings.voiceAudio == src;

                text = "game settings: playbackName='" + (playbackName ?? "none") + "' vs stateName='" + state.Name + "' ("
                    + (nameSame ? "same" : "DIFFERENT") + ") | settings._playerState "
                    + (settings._playerState == null ? "null" : stateSame ? "same" : "DIFFERENT") + " | settings.voiceAudio "
                    + (settings.voiceAudio == null ? "null" : audioSame ? "same" : "DIFFERENT")
                    + " | settings enabled=" + settings.isActiveAndEnabled;
                return nameSame && stateSame && audioSame;
            }
            catch (Exception e)
            {
                text = "game settings check failed (" + e.GetType().Name + ": " + e.Message + ")";
                // A failed check returns true, so it is not reported as a disagreement; the
                // exception is kept in text instead.
                return true;
            }
        }

        /// <summary>
        /// Re-registers the player's sources, builds an identity key from the game source,
        /// Dissonance's source, the state and the link check, and reports changes to it; also
        /// writes a health line every 30 seconds.
        /// </summary>
        private static void SlowChecks(PlayerControllerB p, Dissonance.VoicePlayerState state, AudioSource src, Track t, bool playing, bool speaking, float now)
        {
            string playbackInfo;
            AudioSource playback = PlaybackSource(state, out playbackInfo);
            // Registration happens here, so the stop hooks only know sources and objects seen by
            // at least one slow check.
            Register(p, src, playback);

            string linkText;
            bool linksOk = LinksAgree(p, state, src, out linkText);

            // A mismatch is reported only when Dissonance's source is known and is a different
            // object from the game's source.
            bool mismatch = playback != null && playback != src;
            int playbackId = playback != null ? playback.GetInstanceID() : 0;
            // RuntimeHelpers.GetHashCode gives the state's identity hash whatever its Equals does,
            // so a replaced state object changes the key even with the same data.
            string key = src.GetInstanceID() + "|" + playbackId + "|" + RuntimeHelpers.GetHashCode(state) + "|" + (linksOk ? "links-ok" : "links-BAD");

            if (key != t.IdentityKey)
            {
                bool first = t.IdentityKey.Length == 0;
                string previous = t.IdentityKey;
                t.IdentityKey = key;
                string line = "voice objects of " + p.playerUsername + " (#" + p.playerClientId + ") "
                    + (first ? "first seen" : "CHANGED from " + previous)
                    + " | ids game-source|dissonance-source|state = " + key
                    + " | same source as Dissonance's playback: " + (playback == null ? "unknown" : (!mismatch).ToString());

                // A healthy first sighting goes only to the debug output; a change, a mismatch or
                // disagreeing links become a recent event.
                if (first && !mismatch && linksOk)
                    Plugin.Debug(Clock.Stamp() + " [diag] " + line);
                else
                    Event(line
                        + (mismatch ? " | MISMATCH: game source playing=" + playing + ", Dissonance source playing=" + playback.isPlaying + " | " + playbackInfo : "")
                        + (linksOk ? "" : " | LINKS DISAGREE: " + linkText));
            }

            // NextHealth starts at 0, so the first slow check logs health at once, and later ones
            // wait 30 seconds each.
            if (now >= t.NextHealth)
            {
                t.NextHealth = now + 30f;
                Plugin.Logger.LogInfo(string.Format("{0} [diag] health {1} (#{2}): speaking={3} playing={4} amp={5:F4} ",
                        Clock.Stamp(), p.playerUsername, p.playerClientId, speaking, playing, state.Amplitude)
                    + string.Format("identity={0} links={1} mode={2} locallyMuted={3} vol={4:F2} routineStops={5}",
                        playback == null ? "unknown" : mismatch ? "MISMATCH" : "same", linksOk ? "ok" : "DISAGREE",
                        VoiceRouter.ModeFor(p), state.IsLocallyMuted, state.Volume, dissonanceStops));
            }
        }

        /// <summary>
        /// Maps the game source, its GameObject, and Dissonance's source when it is a different
        /// object, to the player's client id; existing entries for the same ids are overwritten.
        /// </summary>
        private static void Register(PlayerControllerB p, AudioSource game, AudioSource dissonance)
        {
            int gameId = game.GetInstanceID();
            SourceOwners[gameId] = p.playerClientId;
            SourceNames[gameId] = p.playerUsername + " (#" + p.playerClientId + ")";
            ObjectOwners[game.gameObject.GetInstanceID()] = p.playerClientId;

            if (dissonance != null && dissonance != game)
            {
                int dissonanceId = dissonance.GetInstanceID();
                SourceOwners[dissonanceId] = p.playerClientId;
                SourceNames[dissonanceId] = p.playerUsername + " (#" + p.playerClientId + ") [Dissonance's own source]";
                ObjectOwners[dissonance.gameObject.GetInstanceID()] = p.playerClientId;
            }
        }

        // The AudioSource behind Dissonance's own playback of this state, read through its "Playback" property.
        private static AudioSource PlaybackSource(object state, out string info)
        {
            info = "Dissonance playback: unavailable";
            try
            {
                if (!playbackLooked)
                {
                    playbackLooked = true;
                    playbackProperty = state.GetType().GetProperty("Playback",
                        BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                if (playbackProperty == null) return null;

                object value = playbackProperty.GetValue(state, null);
                if (value == null)
                {
                    info = "Dissonance playback: null";
                    return null;
                }

                Component component = value as Component;
                if (component == null)
                {
                    info = "Dissonance playback: " + value.GetType().Name + " (not a Unity component)";
                    return null;
                }

                // The playback component itself is not an AudioSource, so the source is fetched
                // from its GameObject and may be null.
                AudioSource source = component.GetComponent<AudioSource>();
                info = "Dissonance playback: " + component.GetType().Name + " enabled=" + (component as Behaviour)?.enabled
                    + " activeInHierarchy=" + component.gameObject.activeInHierarchy + " "
                    + "id=" + component.GetInstanceID() + " path=" + PathOf(component.transform) + " | its AudioSource: "
                    + (source == null ? "none" : "id=" + source.GetInstanceID() + " playing=" + source.isPlaying);
                return source;
            }
            catch (Exception e)
            {
                info = "Dissonance playback: lookup failed (" + e.GetType().Name + ": " + e.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// Writes one multi-line report of the stall: Dissonance state, the game source's settings,
        /// Dissonance's source, the link check, player state, global audio settings and recent
        /// events.
        /// </summary>
        private static void DumpStall(PlayerControllerB p, Dissonance.VoicePlayerState state, AudioSource src, float age, float now)
        {
            try
            {
                string playbackInfo;
                AudioSource through = PlaybackSource(state, out playbackInfo);
                string identity = through == null ? "unknown" : through == src ? "same source" : "DIFFERENT SOURCE";
                string mixer = src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "none";
                // Counts every AudioListener in the loaded scenes, as more than one or none can
                // change what is heard.
                int listeners = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Length;
                AudioConfiguration ac = AudioSettings.GetConfiguration();

                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("{0} [diag] STALL begins: {1} (#{2}) is marked as speaking but nothing plays, for {3:F1}s\n",
                    Clock.Stamp(), p.playerUsername, p.playerClientId, age));
                sb.Append(string.Format("    dissonance state: speaking={0} amp={1:F4} volume={2:F2} locallyMuted={3} connected={4} stateId={5}\n",
                    state.IsSpeaking, state.Amplitude, state.Volume, state.IsLocallyMuted, state.IsConnected, RuntimeHelpers.GetHashCode(state)));
                sb.Append(string.Format("    game source: id={0} playing={1} enabled={2} activeInHierarchy={3} mute={4} volume={5:F2} ",
                        src.GetInstanceID(), src.isPlaying, src.enabled, src.gameObject.activeInHierarchy, src.mute, src.volume)
                    + string.Format("blend={0:F2} clip={1} loop={2} mixer={3} path={4} scene={5}\n",
                        src.spatialBlend, src.clip == null ? "none" : src.clip.name, src.loop, mixer, PathOf(src.transform), src.gameObject.scene.name));
                sb.Append("    " + playbackInfo + " | identity: " + identity + "\n");

                string gameCheck;
                // Only the text is used here; the result does not change the report.
                LinksAgree(p, state, src, out gameCheck);
                sb.Append("    " + gameCheck + "\n");

                sb.Append(string.Format("    player: dead={0} controlled={1} mode={2} frame={3}\n",
                    p.isPlayerDead, p.isPlayerControlled, VoiceRouter.ModeFor(p), Time.frameCount));
                sb.Append(string.Format("    audio: listeners={0} AudioListener.pause={1} AudioListener.volume={2:F2} realVoices={3} virtualVoices={4}\n",
                    listeners, AudioListener.pause, AudioListener.volume, ac.numRealVoices, ac.numVirtualVoices));
                sb.Append("    recent events: " + RecentText(now));

                Plugin.Logger.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[diag] stall dump failed: " + e);
            }
        }

        /// <summary>
        /// Builds a hierarchy path of at most eight names, nearest first, then reversed, so a
        /// source at Root/Player/Voice prints "Root/Player/Voice"; deeper ancestors are left out.
        /// </summary>
        private static string PathOf(Transform t)
        {
            List<string> parts = new List<string>();
            for (int i = 0; t != null && i < 8; i++, t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Shared by the three stop hooks: drops repeats within a frame, counts routine stops from
        /// Dissonance's playback update without logging them, and logs the rest with owner,
        /// speaking state, caller chain and recent events.
        /// </summary>
        private static void LogStopper(string what, int id, string extra)
        {
            if (stopLogs >= MaxStopLogs) return;
            // Stop and SetActive can both fire for the same source in one frame; this keeps one
            // line for it.
            if (lastStopFrame == Time.frameCount && lastStopId == id) return;
            lastStopFrame = Time.frameCount;
            lastStopId = id;

            // The caller chain is built before the routine check because that check reads the same
            // text.
            string caller = CallerText();
            if (FromVoicePlaybackUpdate(caller))
            {
                dissonanceStops++;
                return;
            }

            stopLogs++;
            ulong owner;
            SourceOwners.TryGetValue(id, out owner);
            Track t;
            // Speaking here is the value from the last Tick, not re-read from Dissonance.
            bool speakingNow = Tracks.TryGetValue(owner, out t) && t.Speaking;
            string name;
            if (!SourceNames.TryGetValue(id, out name)) name = "id " + id;

            Plugin.Logger.LogInfo(string.Format("{0} [diag] {1} for the voice of {2} | player speaking now={3}{4} | called by: {5} | recent: {6}",
                Clock.Stamp(), what, name, speakingNow, extra, caller, RecentText(Time.unscaledTime)));
        }

        // Whether the first caller outside the hooked Unity methods and this class is Dissonance's playback update.
        private static bool FromVoicePlaybackUpdate(string caller)
        {
            foreach (string frame in caller.Split(new string[] { " <- " }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (frame.StartsWith("VoiceDiag.") || frame.StartsWith("AudioSource.") || frame.StartsWith("Behaviour.")
                    || frame.StartsWith("GameObject.") || frame.StartsWith("DynamicMethodDefinition")) continue;
                // Only an exact "VoicePlayback.Update" match counts, so a call from any other
                // method of that type is still logged.
                return frame == "VoicePlayback.Update";
            }
            return false;
        }

        /// <summary>
        /// Walks the stack, skips Harmony's generated wrappers, and joins up to eight frames as
        /// "Type.Method", innermost first; any failure or empty result gives "unknown".
        /// </summary>
        private static string CallerText()
        {
            try
            {
                // Skipping two frames leaves out CallerText itself and LogStopper, so the chain
                // starts at the hook.
                StackTrace trace = new StackTrace(2, false);
                StringBuilder sb = new StringBuilder();
                int count = 0;
                foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
                {
                    MethodBase method = frame.GetMethod();
                    if (method == null) continue;
                    string type = method.DeclaringType != null ? method.DeclaringType.Name : "?";
                    if (type.StartsWith("DMD") || type.StartsWith("HarmonyLib")) continue;
                    if (count > 0) sb.Append(" <- ");
                    sb.Append(type).Append('.').Append(method.Name);
                    if (++count >= 8) break;
                }
                return sb.Length == 0 ? "unknown" : sb.ToString();
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Harmony passes the stopped source as __instance; the empty-map check keeps the cost low,
        /// since every Stop call in the game goes through this prefix.
        /// </summary>
        private static void StopPrefix(AudioSource __instance)
        {
            try
            {
                if (SourceOwners.Count == 0) return;
                int id = __instance.GetInstanceID();
                if (SourceOwners.ContainsKey(id)) LogStopper("AudioSource.Stop was called", id, "");
            }
            catch (Exception)
            {
            }
        }

        private static void EnabledPrefix(Behaviour __instance, bool value)
        {
            // Only disabling can stop playback, so enabling returns before any lookup.
            if (value) return;
            try
            {
                if (SourceOwners.Count == 0) return;
                AudioSource source = __instance as AudioSource;
                // Casting to object tests for a real null reference, as the setter runs for every
                // Behaviour type and most are not audio sources.
                if ((object)source == null) return;
                int id = source.GetInstanceID();
                if (SourceOwners.ContainsKey(id)) LogStopper("AudioSource.enabled was set to false", id, "");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only deactivation of an object registered as a voice object is reported; the log id is
        /// the AudioSource's id when there is one, so its owner label is found.
        /// </summary>
        private static void SetActivePrefix(GameObject __instance, bool value)
        {
            if (value) return;
            try
            {
                if (ObjectOwners.Count == 0) return;
                ulong owner;
                if (!ObjectOwners.TryGetValue(__instance.GetInstanceID(), out owner)) return;
                AudioSource source = __instance.GetComponent<AudioSource>();
                int id = source != null ? source.GetInstanceID() : __instance.GetInstanceID();
                LogStopper("the voice object was deactivated (GameObject.SetActive(false))", id, " | object owner #" + owner);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records, before the game refreshes, every player's voice source id and state identity,
        /// with 0 meaning none; the postfix compares against this.
        /// </summary>
        private static void RefreshPrefix()
        {
            try
            {
                RefreshBefore.Clear();
                StartOfRound round = StartOfRound.Instance;
                if (round == null) return;
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    if (p == null) continue;
                    int sourceId = p.currentVoiceChatAudioSource != null ? p.currentVoiceChatAudioSource.GetInstanceID() : 0;
                    int stateId = p.voicePlayerState != null ? RuntimeHelpers.GetHashCode(p.voicePlayerState) : 0;
                    RefreshBefore[p.playerClientId] = new KeyValuePair<int, int>(sourceId, stateId);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lists only players whose source or state changed, marking each replaced part; with no
        /// change the refresh goes only to debug output.
        /// </summary>
        private static void RefreshPostfix()
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null) return;
                StringBuilder sb = new StringBuilder();
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    KeyValuePair<int, int> before;
                    // Players missing from the snapshot, e.g. if the prefix failed, are left out
                    // of the comparison.
                    if (p == null || !RefreshBefore.TryGetValue(p.playerClientId, out before)) continue;
                    int sourceId = p.currentVoiceChatAudioSource != null ? p.currentVoiceChatAudioSource.GetInstanceID() : 0;
                    int stateId = p.voicePlayerState != null ? RuntimeHelpers.GetHashCode(p.voicePlayerState) : 0;
                    if (sourceId == before.Key && stateId == before.Value) continue;
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(string.Format("{0} (#{1}): source {2} -> {3}{4}, state {5} -> {6}{7}",
                        p.playerUsername, p.playerClientId, before.Key, sourceId, sourceId != before.Key ? " (REPLACED)" : "",
                        before.Value, stateId, stateId != before.Value ? " (REPLACED)" : ""));
                }

                if (sb.Length > 0)
                    Event("the game refreshed its voice objects and changed: " + sb);
                else
                    Plugin.Debug(Clock.Stamp() + " [diag] the game refreshed its voice objects (no change)");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only notes the disconnect as a recent event, so later stop and stall lines show it.
        /// </summary>
        private static void DisconnectPostfix()
        {
            Event("a client disconnected (StartOfRound.OnClientDisconnect)");
        }
    }
}
