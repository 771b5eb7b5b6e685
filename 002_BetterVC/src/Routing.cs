using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC
{
    /// <summary>
    /// Mode routing, both directions.
    ///
    /// In person: the speaker's voice gets the game's own positional voice and
    /// muffling back.
    ///
    /// On the radio: the voice goes through a radio filter. A listener who holds
    /// a powered walkie hears it flat, in 2D. A listener without one hears it out
    /// of the nearest set that is on the air within hearing range, under the
    /// speaker settings. If no set is close enough, it is played flat as well.
    /// </summary>
    internal static class Routing
    {
        /// <summary>
        /// Radio mode engages when a speaker is more than half a metre beyond this, and releases
        /// when they come more than half a metre inside it.
        /// </summary>
        internal static float MinimumDistance => Plugin.MinimumDistance.Value;

        /// <summary>
        /// Keyed by client id. Presence means the player is linked and the value says whether they
        /// are on the radio. Absence leaves the player to the base game.
        /// </summary>
        private static readonly Dictionary<ulong, bool> Linked = new();
        /// <summary>
        /// Each player's high-pass cutoff as first read. It is kept until the lobby changes, so
        /// later raised cutoffs never become the baseline.
        /// </summary>
        private static readonly Dictionary<ulong, float> HighPassDefaults = new();
        /// <summary>
        /// Rebuild attempts per player, which drive the back-off in CheckVoiceObjects.
        /// </summary>
        private static readonly Dictionary<ulong, int> RefreshTries = new();
        /// <summary>
        /// The earliest unscaled time at which this player may trigger another rebuild.
        /// </summary>
        private static readonly Dictionary<ulong, float> RefreshNext = new();

        private sealed class VoiceParts
        {
            public AudioSource Source;
            public AudioLowPassFilter LowPass;
            public AudioHighPassFilter HighPass;
            public OccludeAudio Occlude;
        }

        /// <summary>
        /// An entry is reused only while the player still has the same AudioSource and all three
        /// components are alive.
        /// </summary>
        private static readonly Dictionary<ulong, VoiceParts> PartsCache = new();
        /// <summary>
        /// Evaluate runs at most this often. Tick drops any overshoot, so the real gap is slightly
        /// longer.
        /// </summary>
        private const float PollInterval = 0.25f;
        private static float pollTimer;

        internal static PlayerControllerB GetLocal()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // Null until the network manager exists.
            return gnm != null ? gnm.localPlayerController : null;
        }

        // The lobby is closing when the game is disconnecting or the network is
        // no longer listening. Another player's voice objects are then
        // mid-teardown, and must not be read or rebuilt.
        internal static bool LobbyClosing()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm != null && gnm.isDisconnecting)
            {
                return true;
            }
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            // Having no network manager at all also counts as closing, so nothing is read or
            // rebuilt outside a session.
            return nm == null || !nm.IsListening;
        }


        // The local player, unless they are dead and watching someone.
        internal static PlayerControllerB CurrentListener()
        {
            PlayerControllerB local = GetLocal();
            if (local == null)
            {
                return null;
            }
            // A dead player with nobody to watch stays the listener. Apply then does no routing.
            return local.isPlayerDead && local.spectatedPlayerScript != null
                ? local.spectatedPlayerScript
                : local;
        }

        // Whether a player is linked, and if so whether on the radio.
        internal static bool TryGetLinked(PlayerControllerB p, out bool onRadio)
        {
            // False means the base game handles this player's voice unchanged.
            return Linked.TryGetValue(p.playerClientId, out onRadio);
        }

        // A restart from the main menu keeps every static alive but destroys the
        // scene objects they point into, so the first routing call of the new
        // lobby would skip on dead instances and act on nothing. A new
        // StartOfRound is the one unambiguous lobby boundary.
        private static StartOfRound knownRound;

        internal static void ResetIfNewLobby()
        {
            // Unity's overloaded == treats a destroyed StartOfRound as null, so a dead instance is
            // stored as a real null.
            StartOfRound current = StartOfRound.Instance != null ? StartOfRound.Instance : null;
            if (current == knownRound)
            {
                return;
            }
            bool seenBefore = (object)knownRound != null;
            knownRound = current;
            if (!seenBefore)
            {
                return; // first boot, everything is already cleared
            }
            Linked.Clear();
            HighPassDefaults.Clear();
            PartsCache.Clear();
            RefreshNext.Clear();
            RefreshTries.Clear();
            // Unscaled time keeps running, so zero lets the first mismatch in the new lobby
            // rebuild at once.
            nextVoiceRefreshAllowed = 0f;
            pollTimer = 0f;
            AutoTransmit.Reset();
            NearbySounds.Reset();
            Compatibility.MoreScreams.Reset();
            Spectator.Reset();
            VoiceHealth.Reset();
            WalkieSync.Reset();
            VoiceHud.Reset();
            Plugin.Logger.LogInfo($"{Clock.Stamp()} [lobby] lobby changed: routing state cleared");
        }

        private const float VoiceRefreshCooldown = 3.0f;
        private static float nextVoiceRefreshAllowed;

        internal static void Tick(float dt)
        {
            pollTimer += dt;
            if (pollTimer < PollInterval)
            {
                return;
            }
            pollTimer = 0f;
            // A failure in automatic transmit is reported and routing is still evaluated.
            try
            {
                AutoTransmit.Tick();
            }
            catch (System.Exception e)
            {
                Plugin.ReportFailure("Automatic transmit", e);
            }
            // Evaluate returns true only after finding StartOfRound.Instance non-null, so the call
            // below has an instance.
            if (Evaluate())
            {
                // A routing change: let the game run its voice effects pass again.
                StartOfRound.Instance.UpdatePlayerVoiceEffects();
            }
        }

        // Decides for every other player whether they are linked, and whether on
        // the radio or in person. Returns true when anything changed.
        internal static bool Evaluate()
        {
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB local = GetLocal();
            if (start == null || local == null)
            {
                return false;
            }

            // When the local player is spectating, the spectated player's position and walkie
            // decide the routing.
            PlayerControllerB listener = CurrentListener() ?? local;
            // Holding an unpowered walkie counts here, so such a listener still gets linked
            // voices. Apply then plays them from a nearby set.
            bool listenerHasWalkie = !listener.isPlayerDead && (AutoTransmit.HasPoweredWalkie(listener) || listener.holdingWalkieTalkie);

            float minDistance = MinimumDistance;
            bool anyChanged = false;

            foreach (PlayerControllerB p in start.allPlayerScripts)
            {
                // Empty seats are walked too, so their stale walkie flags get cleared.
                if (p == null || p == local)
                {
                    continue;
                }
                ulong id = p.playerClientId;

                // An empty seat can keep its walkie flags set; those are cleared
                // so they are not acted on.
                bool occupied = p.isPlayerControlled || p.isPlayerDead;
                if (occupied)
                {
                    CheckVoiceObjects(p);
                }
                else
                {
                    ClearEmptySlot(p);
                }

                // The spectated player is never linked, so their voice stays exactly as the game
                // plays it.
                bool eligible = listenerHasWalkie && p != listener && IsRoutable(p);
                bool hadIt = Linked.TryGetValue(id, out bool previouslyRadio);

                if (!eligible)
                {
                    if (hadIt)
                    {
                        Linked.Remove(id);
                        anyChanged = true;
                        Plugin.Logger.LogInfo($"{Clock.Stamp()} [route] {p.playerUsername} (#{id}): no longer linked (back to the base game)");
                    }
                    continue;
                }

                // Example with a minimum distance of 10: an in-person speaker goes to the radio
                // above 10.5 m. They come back only below 9.5 m. Between those two distances the
                // previous state holds.
                float distance = Vector3.Distance(listener.transform.position, p.transform.position);
                // Hysteresis: a sender walking back and forth across the
                // threshold would otherwise pop back and forth between the radio
                // and positional paths. Engage far, release close.
                bool radioRange = hadIt && previouslyRadio
                    ? distance >= minDistance - EdgeMargin
                    : distance > minDistance + EdgeMargin;

                // A linked speaker who is not transmitting stays linked but in person.
                // ApplyInPerson then restores the game's positional voice.
                bool radio = radioRange && p.speakingToWalkieTalkie;
                // Only changes count. A first link always counts, even when it starts in person.
                if (!hadIt || previouslyRadio != radio)
                {
                    Linked[id] = radio;
                    anyChanged = true;
                    Plugin.Logger.LogInfo($"{Clock.Stamp()} [route] {p.playerUsername} (#{id}): {(hadIt ? "now" : "linked, starting")} {(radio ? "on the radio" : "in person")} (dist={distance:F1}m)");
                }
            }

            return anyChanged;
        }

        // A live player whose voice objects are all present, bound to each
        // other, and connected.
        private static bool IsRoutable(PlayerControllerB p)
        {
            if (!p.isPlayerControlled || p.isPlayerDead)
            {
                return false;
            }
            if (p.voicePlayerState == null || p.currentVoiceChatAudioSource == null || p.currentVoiceChatIngameSettings == null)
            {
                return false;
            }
            // Settings bound to a different voice state would have writes land on objects that no
            // longer carry this voice.
            if (p.currentVoiceChatIngameSettings._playerState != p.voicePlayerState)
            {
                return false;
            }
            // Reading the connection state can throw while objects are torn down. Any exception
            // means not routable.
            try
            {
                if (!p.voicePlayerState.IsConnected)
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        // A rejoin can leave the voice settings bound to a stale voice state.
        // The game is asked to rebuild its voice objects, rate-limited globally
        // and per player with a growing back-off, so a mismatch that cannot
        // settle costs little.
        private static void CheckVoiceObjects(PlayerControllerB p)
        {
            PlayerVoiceIngameSettings set = p.currentVoiceChatIngameSettings;
            if (set == null || p.voicePlayerState == null)
            {
                return;
            }
            // Closing the lobby: the voice objects are already half disposed,
            // and reading one (or having the game rebuild it) would race that.
            if (LobbyClosing())
            {
                return;
            }
            ulong id = p.playerClientId;
            if (set._playerState == p.voicePlayerState)
            {
                // A match ends the back-off, so a later mismatch starts again at the shortest
                // wait.
                if (RefreshTries.Count > 0)
                {
                    RefreshTries.Remove(id);
                    RefreshNext.Remove(id);
                }
                return;
            }
            float time = Time.unscaledTime;
            if (time < nextVoiceRefreshAllowed)
            {
                return;
            }
            if (RefreshNext.TryGetValue(id, out float next) && time < next)
            {
                return;
            }
            RefreshTries.TryGetValue(id, out int tries);
            RefreshTries[id] = tries + 1;
            // Waits grow as 3, 6, 12, 24 and 48 s, then cap at 60 s. The shift is capped at 5 so
            // it never overflows.
            RefreshNext[id] = time + Mathf.Min(VoiceRefreshCooldown * (1 << Mathf.Min(tries, 5)), 60f);
            // Any player's rebuild also blocks rebuilds for every other player for 3 s.
            nextVoiceRefreshAllowed = time + VoiceRefreshCooldown;
            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            // The first three attempts are logged, the fourth gets one summary line, and later
            // ones are silent.
            if (tries < 3)
            {
                Plugin.Logger.LogInfo($"{Clock.Stamp()} [voice] {p.playerUsername} (#{p.playerClientId}): voice state did not match the audio source (a rejoin leaves a stale one); asked the game to rebuild its voice objects");
            }
            else if (tries == 3)
            {
                // Every attempt so far re-read the same state and gave up again.
                // One line says so; more would be repeating one number.
                Plugin.Logger.LogInfo($"{Clock.Stamp()} [voice] {p.playerUsername} (#{id}): voice state still does not match after {tries} rebuilds; asking less and less often");
            }
        }

        // A seat nobody occupies: clear the walkie flags left behind, so a
        // player who later takes the same seat starts from a clean slot.
        private static void ClearEmptySlot(PlayerControllerB p)
        {
            if (p.holdingWalkieTalkie)
            {
                p.holdingWalkieTalkie = false;
            }
            if (!p.speakingToWalkieTalkie)
            {
                return;
            }
            // The transmit sound state is forgotten only when the flag was actually set.
            p.speakingToWalkieTalkie = false;
            Patches.TransmitSfx.Forget((int)p.playerClientId);
        }

        private static VoiceParts GetParts(PlayerControllerB p)
        {
            AudioSource source = p.currentVoiceChatAudioSource;
            if (PartsCache.TryGetValue(p.playerClientId, out VoiceParts cached) &&
                cached.Source == source &&
                cached.LowPass != null &&
                cached.HighPass != null &&
                cached.Occlude != null)
            {
                return cached;
            }
            AudioLowPassFilter lp = source.GetComponent<AudioLowPassFilter>();
            AudioHighPassFilter hp = source.GetComponent<AudioHighPassFilter>();
            OccludeAudio occ = source.GetComponent<OccludeAudio>();
            // Nothing is cached on failure, so the lookup is tried again on every pass. Callers
            // skip a null.
            if (lp == null || hp == null || occ == null)
            {
                return null;
            }
            VoiceParts parts = new() { Source = source, LowPass = lp, HighPass = hp, Occlude = occ };
            PartsCache[p.playerClientId] = parts;
            return parts;
        }

        /// <summary>
        /// True only when the latest Apply pass anchored at least one voice to a walkie.
        /// </summary>
        internal static bool PositionalRadioActive { get; private set; }

        // Pushes the routing onto every linked player's voice. Cheap: each write
        // is guarded by an equality check.
        internal static void Apply()
        {
            // Reset first, so every early return below leaves it false.
            PositionalRadioActive = false;
            if (Linked.Count == 0)
            {
                return;
            }
            StartOfRound start = StartOfRound.Instance;
            PlayerControllerB listener = CurrentListener();
            // A dead listener here is one with nobody spectated, and gets no routing writes.
            if (start == null || listener == null || listener.isPlayerDead)
            {
                return;
            }

            // A listener without a powered walkie hears the voice out of the
            // nearest set that is on the air within hearing range. With one, or
            // with no set close enough, the voice is 2D.
            Transform speaker = null;
            bool routedAny = false;
            bool localHoldsPoweredWalkie = false;
            foreach (PlayerControllerB p in start.allPlayerScripts)
            {
                if (p == null || !Linked.TryGetValue(p.playerClientId, out bool radio))
                {
                    continue;
                }
                if (!IsRoutable(p))
                {
                    continue;
                }

                // A failure on one player is reported and the rest are still routed.
                try
                {
                    VoiceParts parts = GetParts(p);
                    if (parts == null)
                    {
                        continue;
                    }

                    if (radio)
                    {
                        // The speaker is looked up once per pass, lazily, and shared by every
                        // radio voice.
                        if (!routedAny)
                        {
                            routedAny = true;
                            // Only a powered walkie plays voices flat. An unpowered one, which
                            // Evaluate still counted, means a nearby set is used.
                            localHoldsPoweredWalkie = AutoTransmit.HasPoweredWalkie(listener);
                            speaker = localHoldsPoweredWalkie ? null : FindSpeaker(listener);
                        }
                        ApplyRadio(p, parts, speaker, !localHoldsPoweredWalkie);
                    }
                    else
                    {
                        ApplyInPerson(p, parts);
                    }
                }
                catch (System.Exception e)
                {
                    Plugin.ReportFailure("Applying voice routing to " + p.playerUsername, e);
                }
            }
        }

        // The nearest walkie someone else is currently using, within voice
        // range. Distances are squared: this runs per listener per poll tick,
        // and Vector3.Distance pays a square root each call.
        internal static Transform FindSpeaker(PlayerControllerB local)
        {
            List<WalkieTalkie> walkies = WalkieTalkie.allWalkieTalkies;
            if (walkies == null)
            {
                return null;
            }
            Vector3 listener = local.transform.position;
            float limit = Compatibility.AlwaysHearActiveWalkies.AudibleDistance;
            Transform best = null;
            // Starting from the limit squared makes the audible distance the cutoff. A set exactly
            // at the limit is still accepted.
            float bestSqr = limit * limit;
            for (int i = 0; i < walkies.Count; i++)
            {
                WalkieTalkie w = walkies[i];
                // A set the listener holds is never chosen as the source.
                if (w == null || !w.isBeingUsed || w.playerHeldBy == local)
                {
                    continue;
                }
                float d = (w.transform.position - listener).sqrMagnitude;
                // On a tie, the later set in the list wins.
                if (d > bestSqr)
                {
                    continue;
                }
                bestSqr = d;
                best = w.transform;
            }
            return best;
        }

        // The radio filter for a given `strength`: 0 opens both filters back to
        // normal, 1 gives the full radio tune. The high-pass climbs towards the
        // first recorded high-pass baseline.
        internal static void RadioFilter(float strength, out float highPassHz, out float lowPassHz, out float resonanceQ)
        {
            float clamped = Mathf.Clamp01(strength);
            float baseline = 600f;
            // Whichever baseline the dictionary enumerates first. Before any is recorded, 600 Hz
            // is used.
            foreach (float value in HighPassDefaults.Values)
            {
                baseline = value;
                break;
            }
            const float ceiling = 5000f;
            const float floor = 10f;
            // With a 600 Hz baseline, strength 0 gives 10 Hz and strength 1 gives 600 Hz. Strength
            // 0.5 is lifted to 0.66 by the power curve, which gives about 149 Hz.
            highPassHz = Mathf.Clamp(LogLerp(floor, Mathf.Max(floor, baseline), Mathf.Pow(clamped, 0.6f)), floor, ceiling);
            // Strength 0.5 gives about 9.4 kHz, the geometric mean of 22 kHz and 4 kHz.
            lowPassHz = Mathf.Clamp(LogLerp(OpenLowPass, RadioLowPass, clamped), 300f, OpenLowPass);
            // Cubed, so resonance rises only late. Strength 0.5 gives a Q of 1.25.
            resonanceQ = Mathf.Clamp(Mathf.Lerp(1f, RadioQ, clamped * clamped * clamped), 1f, 10f);
        }

        private static void SetEnabled(Behaviour b, bool value) { if (b.enabled != value) b.enabled = value; }
        /// <summary>
        /// Unchanged values are not rewritten. Differences of 0.001 or less count as unchanged.
        /// </summary>
        private static void SetFloat(float current, float value, System.Action<float> write)
        {
            if (Mathf.Abs(current - value) > 0.001f)
            {
                write(value);
            }
        }

        private static void ApplyInPerson(PlayerControllerB p, VoiceParts v)
        {
            // Restore native muffling: the low-pass only overrides while an
            // enemy muffles the voice.
            SetEnabled(v.LowPass, true);
            // The radio high-pass is switched off so it does not thin an in-person voice.
            SetEnabled(v.HighPass, false);
            if (v.Occlude.overridingLowPass != p.voiceMuffledByEnemy)
            {
                v.Occlude.overridingLowPass = p.voiceMuffledByEnemy;
            }
            // Q 1 removes the radio resonance.
            SetFloat(v.LowPass.lowpassResonanceQ, 1f, x => v.LowPass.lowpassResonanceQ = x);

            if (p.currentVoiceChatIngameSettings.set2D)
            {
                p.currentVoiceChatIngameSettings.set2D = false;
            }
            SetFloat(v.Source.spatialBlend, 1f, x => v.Source.spatialBlend = x);
            SetFloat(v.Source.panStereo, 0f, x => v.Source.panStereo = x);

            // A dead local player hears the voice a little lower.
            PlayerControllerB local = GetLocal();
            // This branch is reached only while spectating a living player, since Apply returns
            // for a dead listener with nobody to watch.
            float spectator = local != null && local.isPlayerDead ? 0.8f : 1f;
            SetFloat(p.voicePlayerState.Volume, spectator, x => p.voicePlayerState.Volume = x);
        }

        private static void ApplyRadio(PlayerControllerB p, VoiceParts v, Transform speaker, bool listenerHasNoWalkie)
        {
            float power = Mathf.Clamp01(Plugin.RadioEffectStrength.Value);
            float senderVolume = Mathf.Clamp01(Plugin.WalkieVolume.Value);
            if (listenerHasNoWalkie)
            {
                // Without a walkie of your own the voice comes out of a set
                // nearby: the speaker settings apply where they filter harder
                // or play quieter.
                power = Mathf.Max(power, Mathf.Clamp01(Plugin.SpeakerEffectStrength.Value));
                senderVolume = Mathf.Min(senderVolume, Mathf.Clamp01(Plugin.SpeakerVolume.Value));
            }

            // The player's own high-pass cutoff, recorded the first time, is
            // where the high-pass climb ends.
            float baselineHp;
            // Recorded once per client id, before this method raises the cutoff.
            if (!HighPassDefaults.TryGetValue(p.playerClientId, out baselineHp))
            {
                baselineHp = v.HighPass.cutoffFrequency;
                HighPassDefaults[p.playerClientId] = baselineHp;
            }
            // The logarithmic climb between the bounds: the cutoffs are
            // frequencies, so equal steps of the slider are equal steps in
            // pitch.
            float ceiling = 5000f;
            float floor = 10f;
            // The same curve as RadioFilter, but ending at this player's own baseline. A baseline
            // under 10 Hz is lifted so the climb never runs downwards.
            float hp = Mathf.Clamp(LogLerp(floor, Mathf.Max(floor, baselineHp), Mathf.Pow(power, 0.6f)), floor, ceiling);
            float lowPassHz = Mathf.Clamp(LogLerp(OpenLowPass, RadioLowPass, power), 300f, OpenLowPass);

            SetEnabled(v.LowPass, true);
            SetEnabled(v.HighPass, true);

            SetFloat(v.HighPass.cutoffFrequency, hp, x => v.HighPass.cutoffFrequency = x);

            // On the radio the low-pass override is always on. Only its cutoff depends on enemy
            // muffling.
            if (!v.Occlude.overridingLowPass)
            {
                v.Occlude.overridingLowPass = true;
            }
            // While an enemy muffles the voice, its own low-pass stays.
            if (!p.voiceMuffledByEnemy)
            {
                SetFloat(v.Occlude.lowPassOverride, lowPassHz, x => v.Occlude.lowPassOverride = x);
            }

            SetFloat(v.LowPass.lowpassResonanceQ, Mathf.Clamp(Mathf.Lerp(1f, RadioQ, power * power * power), 1f, 10f), x => v.LowPass.lowpassResonanceQ = x);

            if (speaker != null)
            {
                // Anchor the voice to the transmitting walkie.
                PositionalRadioActive = true;
                if (p.currentVoiceChatIngameSettings.set2D)
                {
                    p.currentVoiceChatIngameSettings.set2D = false;
                }
                SetFloat(v.Source.spatialBlend, 1f, x => v.Source.spatialBlend = x);
                Vector3 position = speaker.position;
                // Moves under 1 cm are not written.
                if ((v.Source.transform.position - position).sqrMagnitude > 0.0001f)
                {
                    v.Source.transform.position = position;
                }
            }
            else
            {
                // No set to come out of: straight into the listener's ears.
                if (!p.currentVoiceChatIngameSettings.set2D)
                {
                    p.currentVoiceChatIngameSettings.set2D = true;
                }
                SetFloat(v.Source.spatialBlend, 0f, x => v.Source.spatialBlend = x);
            }
            SetFloat(v.Source.panStereo, 0f, x => v.Source.panStereo = x);

            // The volume stays at this level until ApplyInPerson writes it again.
            SetFloat(p.voicePlayerState.Volume, senderVolume, x => p.voicePlayerState.Volume = x);
        }

        // The radio's low-pass cutoff and resonance, and the open low-pass
        // cutoff the strength ramps start from.
        private const float RadioLowPass = 4000f;
        private const float RadioQ = 3f;
        private const float OpenLowPass = 22000f;
        private const float EdgeMargin = 0.5f;

        // Exponential between two cutoffs: the filter is the thing that varies
        // with `strength`, so it gets the ear's own scale. A linear blend down a
        // 19 kHz span would give nearly all of the audible change to the end of
        // the slider.
        private static float LogLerp(float from, float to, float t)
        {
            if (from <= 0f || to <= 0f)
            {
                return Mathf.Lerp(from, to, t); // log through zero is undefined
            }
            // t is clamped, so the result always lies between the two cutoffs.
            return from * Mathf.Pow(to / from, Mathf.Clamp01(t));
        }
    }
}
