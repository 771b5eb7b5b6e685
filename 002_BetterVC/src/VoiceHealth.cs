using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace BetterVC
{
    /// <summary>
    /// Watches the other players' voice playback objects through a round and repairs them when one breaks.
    ///
    /// When the lobby's membership changes, a few checks are scheduled for the moments after. Each
    /// check looks at the game's own voice objects for every other player and, when one of them is
    /// broken, asks the game to rebuild its voice playback objects and reapply its voice effects.
    /// A diagnostic dump of every voice is written to the log at fixed moments as well.
    /// </summary>
    internal static class VoiceHealth
    {
        /// <summary>How often the lobby is minded.</summary>
        private const float PollInterval = 0.5f;

        /// <summary>After somebody's membership changes, look at the voices this many times: one and a
        /// half seconds to thirty seconds after. The uniform and the voice object may arrive a moment
        /// after the player does, so one look right away can find nothing wrong. Three looks cost next
        /// to nothing.</summary>
        private static readonly float[] CheckDelays = new float[] { 1.5f, 4f, 30f };

        /// <summary>When the diagnostic log is written after somebody's membership changes.</summary>
        private static readonly float[] DumpDelays = new float[] { 0f, 4f, 30f };

        /// <summary>Who was at the lobby at the previous poll.</summary>
        private static readonly Dictionary<ulong, string> Present = new Dictionary<ulong, string>();

        /// <summary>One look still pending.</summary>
        private struct Pending { public float Due; public bool Heal; public bool Dump; public string Label; }
        /// <summary>
        /// Looks run in list order. When a check and a dump fall due on the same poll, the check
        /// runs first and the dump records the state after any rebuild. Both kinds are scheduled at
        /// four and at thirty seconds.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();

        /// <summary>Whether Present has been filled in once. Until then somebody is not "arrived".</summary>
        private static bool haveBaseline;

        /// <summary>
        /// Seconds gathered since the last poll. It is set back to zero on each poll, so any
        /// overshoot past the interval is dropped rather than carried over.
        /// </summary>
        private static float timer;

        /// <summary>Forgets the roster; pending looks are cancelled too, because nothing may be
        /// rebuilt once the lobby is down.</summary>
        internal static void Reset()
        {
            Present.Clear();
            Queue.Clear();
            // Cleared so that the next poll records the roster silently instead of reporting
            // everybody as newly arrived.
            haveBaseline = false;
            timer = 0f;
        }

        internal static void Tick(float dt)
        {
            timer += dt;
            if (timer < PollInterval)
            {
                return;
            }
            timer = 0f;

            // The timer has already been reset, so a poll with no round or no local player waits a
            // full interval before trying again.
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = Routing.GetLocal();
            if (round == null || local == null)
            {
                return;
            }

            WatchMembership(round, local);
            RunDue(round, local);
        }

        /// <summary>Remembers who is at the lobby, notices when somebody arrives or leaves, and makes
        /// up a few looks for what comes after.</summary>
        private static void WatchMembership(StartOfRound round, PlayerControllerB local)
        {
            Dictionary<ulong, string> now = new Dictionary<ulong, string>();
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p == local)
                {
                    continue;
                }
                // Dead players still count as members, so dying is not seen as leaving. Only a
                // player who is neither controlled nor dead drops out, and the local player is
                // never listed.
                if (p.isPlayerControlled || p.isPlayerDead)
                {
                    now[p.playerClientId] = NameOf(p);
                }
            }

            // The first poll after a reset only records the roster. Without this, everybody
            // already in the lobby would be reported as having joined, and a round of looks would
            // be scheduled.
            if (!haveBaseline)
            {
                haveBaseline = true;
                Present.Clear();
                foreach (KeyValuePair<ulong, string> p in now)
                {
                    Present[p.Key] = p.Value;
                }
                return;
            }

            StringBuilder left = null;
            StringBuilder joined = null;
            foreach (KeyValuePair<ulong, string> p in Present)
            {
                if (!now.ContainsKey(p.Key))
                {
                    (left ?? (left = new StringBuilder())).Append(' ').Append(p.Value).Append(" (#").Append(p.Key).Append(')');
                }
            }
            foreach (KeyValuePair<ulong, string> p in now)
            {
                if (!Present.ContainsKey(p.Key))
                {
                    (joined ?? (joined = new StringBuilder())).Append(' ').Append(p.Value).Append(" (#").Append(p.Key).Append(')');
                }
            }

            // The roster is replaced even when nobody came or went, so a new name under the same
            // id is taken up without a log line.
            Present.Clear();
            foreach (KeyValuePair<ulong, string> p in now)
            {
                Present[p.Key] = p.Value;
            }

            if (left == null && joined == null)
            {
                return;
            }

            // Example: one player leaving and one joining gives "left: A (#3) | joined: B (#5)".
            string change = (left != null ? "left:" + left : "") + (left != null && joined != null ? " |" : "") + (joined != null ? " joined:" + joined : "");
            Plugin.Logger.LogInfo(string.Format("{0} [health] lobby membership changed ({1}); {2} other player(s) now", Clock.Stamp(), change.Trim(), now.Count));

            // A newer change cancels the looks of an earlier one, so a burst of joins gets one
            // timeline counted from the last of them.
            Queue.Clear();
            // Unscaled time keeps the delays in real seconds whatever the time scale. Example: a
            // change at 100 s schedules checks at 101.5, 104 and 130, and dumps at 100, 104 and
            // 130. The dump at zero delay runs in this same poll.
            float at = Time.unscaledTime;
            for (int i = 0; i < CheckDelays.Length; i++)
            {
                Queue.Add(new Pending { Due = at + CheckDelays[i], Heal = true, Dump = false, Label = string.Format("+{0:F1}s", CheckDelays[i]) });
            }
            for (int i = 0; i < DumpDelays.Length; i++)
            {
                Queue.Add(new Pending { Due = at + DumpDelays[i], Heal = false, Dump = true, Label = string.Format("+{0:F0}s", DumpDelays[i]) });
            }
        }

        private static void RunDue(StartOfRound round, PlayerControllerB local)
        {
            if (Queue.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            for (int i = 0; i < Queue.Count; i++)
            {
                Pending p = Queue[i];
                if (now < p.Due)
                {
                    continue;
                }
                // Removed before it runs, so a look that throws is not retried on every poll. The
                // index steps back so the item that slides into this slot is not skipped.
                Queue.RemoveAt(i--);
                // Each look has its own catch, so one failure does not stop the others that are
                // due.
                try
                {
                    if (p.Dump)
                    {
                        Dump(round, local, p.Label);
                    }
                    if (p.Heal)
                    {
                        Heal(round, local, p.Label);
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.ReportFailure("Voice health", ex);
                }
            }
        }

        /// <summary>
        /// What is wrong with this player's voice, or null when nothing is: no settings object, no
        /// voice state, a settings object without a state or with a different one, no audio source,
        /// an audio source that is switched off, or a voice Dissonance no longer has connected.
        /// </summary>
        private static string Problem(PlayerControllerB p)
        {
            // The order matters: each later check reads objects the earlier ones proved present,
            // and the first problem found is the one reported.
            PlayerVoiceIngameSettings settings = p.currentVoiceChatIngameSettings;
            if (settings == null)
            {
                return "no voice settings object";
            }
            if (p.voicePlayerState == null)
            {
                return "no voice state";
            }
            if (settings._playerState == null)
            {
                return "voice settings object has no state (its playback object was pooled or is not set up)";
            }
            if (settings._playerState != p.voicePlayerState)
            {
                return "voice state differs from the one the audio source uses";
            }
            if (p.currentVoiceChatAudioSource == null)
            {
                return "no audio source";
            }
            if (!p.currentVoiceChatAudioSource.isActiveAndEnabled)
            {
                return "audio source is switched off";
            }
            if (!SafeConnected(p))
            {
                return "Dissonance no longer has this voice connected";
            }
            return null;
        }

        /// <summary>The call is Dissonance's and can throw while a disconnect settles; a failure
        /// counts as not connected.</summary>
        private static bool SafeConnected(PlayerControllerB p)
        {
            try
            {
                return p.voicePlayerState.IsConnected;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>Asks the game to rebuild the voice objects of anybody whose own needs it.</summary>
        private static void Heal(StartOfRound round, PlayerControllerB local, string label)
        {
            // Nothing is rebuilt while the lobby is closing, the same rule Reset keeps by
            // cancelling pending looks.
            if (Routing.LobbyClosing())
            {
                return;
            }

            List<string> broken = null;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p == local)
                {
                    continue;
                }
                // The same membership rule as WatchMembership: controlled or dead, never the local
                // player.
                if (!p.isPlayerControlled && !p.isPlayerDead)
                {
                    continue;
                }
                string problem = Problem(p);
                if (problem != null)
                {
                    (broken ?? (broken = new List<string>())).Add(string.Format("{0} (#{1}): {2}", NameOf(p), p.playerClientId, problem));
                }
            }
            if (broken == null)
            {
                return;
            }

            Plugin.Logger.LogWarning(string.Format("{0} [health] {1}: {2} voice(s) look broken ({3}); asking the game to rebuild its voice objects",
                Clock.Stamp(), label, broken.Count, string.Join("; ", broken)));

            // One rebuild is asked for, however many voices are broken. The effects are reapplied
            // after it, so they act on whatever objects the rebuild left.
            round.RefreshPlayerVoicePlaybackObjects();
            round.UpdatePlayerVoiceEffects();

            // Every voice is checked again after the rebuild, so the log names the ones it did not
            // repair. The success line appears only when none are left.
            int stillBroken = 0;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p == local)
                {
                    continue;
                }
                if (!p.isPlayerControlled && !p.isPlayerDead)
                {
                    continue;
                }
                string problem = Problem(p);
                if (problem == null)
                {
                    continue;
                }
                stillBroken++;
                Plugin.Logger.LogWarning(string.Format("{0} [health] {1}: {2} (#{3}) is still broken after the rebuild: {4}",
                    Clock.Stamp(), label, NameOf(p), p.playerClientId, problem));
            }
            if (stillBroken == 0)
            {
                Plugin.Logger.LogInfo(Clock.Stamp() + " [health] " + label + ": the rebuild repaired every voice");
            }
        }

        /// <summary>
        /// Writes the state of everybody's voice to the log, as the game's own objects hold it.
        /// </summary>
        private static void Dump(StartOfRound round, PlayerControllerB local, string label)
        {
            // The slider array may be missing or shorter than a client id. Both cases show as
            // "n/a" in the dump.
            float[] volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            Plugin.Logger.LogInfo(string.Format("{0} [health] voices {1}: AudioListener.pause={2} volume={3:F2}",
                Clock.Stamp(), label, AudioListener.pause, AudioListener.volume));
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p == local)
                {
                    continue;
                }
                if (!p.isPlayerControlled && !p.isPlayerDead)
                {
                    continue;
                }

                Dissonance.VoicePlayerState state = p.voicePlayerState;
                PlayerVoiceIngameSettings settings = p.currentVoiceChatIngameSettings;
                AudioSource src = p.currentVoiceChatAudioSource;

                // "none" means no voice state. Every other field is read only when the state
                // exists.
                string stateText = state == null ? "none" : string.Format("conn={0} speaking={1} amp={2:F3} vol={3:F2} muted={4}",
                    SafeConnected(p), state.IsSpeaking, state.Amplitude, state.Volume, state.IsLocallyMuted);
                // "no-state" and "DIFFERENT-state" correspond to two of the reasons Problem
                // reports.
                string settingsText = settings == null ? "none" : settings._playerState == null ? "no-state"
                    : settings._playerState == state ? "same-state" : "DIFFERENT-state";
                string sourceText = src == null ? "none" : string.Format("playing={0} enabled={1} vol={2:F2} mute={3} blend={4:F1} pan={5:F1} mixer={6}",
                    src.isPlaying, src.isActiveAndEnabled, src.volume, src.mute, src.spatialBlend, src.panStereo,
                    src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "none");
                string sliderText = volumes != null && p.playerClientId < (ulong)volumes.Length ? volumes[p.playerClientId].ToString("F0") : "n/a";
                // "n/a" means there is no settings object or playback component. "null" means the
                // component is there but carries no player name.
                string playbackName = settings != null && settings._playbackComponent != null ? settings._playbackComponent.PlayerName ?? "null" : "n/a";

                Plugin.Logger.LogInfo(string.Format("{0} [health]   {1} (#{2}) ctrl={3} dead={4} state[{5}] settings={6} playbackName={7} src[{8}]             slider={9} walkieFlag={10} holdingFlag={11}",
                    Clock.Stamp(), NameOf(p), p.playerClientId, p.isPlayerControlled, p.isPlayerDead,
                    stateText, settingsText, playbackName, sourceText, sliderText, p.speakingToWalkieTalkie, p.holdingWalkieTalkie));
            }
            LogWalkies(label);
        }

        /// <summary>Logs every walkie's network id, whether it is on, and who holds it.</summary>
        private static void LogWalkies(string label)
        {
            List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
            if (all == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < all.Count; i++)
            {
                WalkieTalkie w = all[i];
                if (w == null)
                {
                    continue;
                }
                // "floor" marks a walkie that nobody holds.
                sb.Append(' ').Append(w.NetworkObjectId).Append(':').Append(w.isBeingUsed ? "on" : "off")
                    .Append('@').Append(w.playerHeldBy != null ? string.Format("#{0}", w.playerHeldBy.playerClientId) : "floor");
            }
            Plugin.Logger.LogInfo(string.Format("{0} [health] walkies {1}:{2}", Clock.Stamp(), label, sb));
        }

        private static string NameOf(PlayerControllerB p)
        {
            // Falls back to the client id when the username is null or empty, e.g. "Player 2".
            return string.IsNullOrEmpty(p.playerUsername) ? string.Format("Player {0}", p.playerClientId) : p.playerUsername;
        }
    }
}
