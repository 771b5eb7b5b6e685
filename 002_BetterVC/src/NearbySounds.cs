using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC;

/// <summary>
/// Passes on the sounds near a walkie whose holder is talking into it - one-shots and the sources the walkie
/// would replay - to the listener. Each sound is copied onto a source of its own, routed the way the holder's
/// speech is routed (the listener's own walkie, or another player's walkie speaker), scaled by the holder's
/// voice volume and the distance to the walkie, and given the radio filters. A one-shot is played once on a
/// shared source; a replayed source gets a copy that is followed - started when it starts, kept in time, and
/// stopped and destroyed when it no longer qualifies.
/// </summary>
internal static class NearbySounds
{
    /// <summary>How long a player must not have been heard talking for before their walkie proves nothing - speech pauses between words.</summary>
    private const float HangSeconds = 0.6f;

    /// <summary>How far a copy may lag the original before its position is corrected, so the two agree.</summary>
    private const float SyncDrift = 0.15f;

    /// <summary>A volume lower than this is not played at all.</summary>
    private const float DropBelow = 0.0005f;

    /// <summary>The most the effects' high-pass cutoff is allowed to be.</summary>
    private const float HighPassCap = 250f;

    /// <summary>The interval of the periodic log line.</summary>
    private const float LogEvery = 15f;

    /// <summary>How many periodic lines are written in a session at most.</summary>
    private const int MaxLogLines = 40;

    /// <summary><see cref="WalkieTalkie.audioSourcesToReplay"/>, which is private.</summary>
    private static AccessTools.FieldRef<WalkieTalkie, List<AudioSource>> toReplay;

    /// <summary><see cref="WalkieTalkie.recordingRange"/>, which is private.</summary>
    private static AccessTools.FieldRef<WalkieTalkie, float> recordingRange;

    /// <summary><see cref="WalkieTalkie.maxVolume"/>, which is private.</summary>
    private static AccessTools.FieldRef<WalkieTalkie, float> maxVolume;

    /// <summary>Whether the fields have been looked for.</summary>
    private static bool resolved;

    /// <summary>Whether the fields were found.</summary>
    private static bool available;

    /// <summary>A parent for the copies' objects so they do not clutter the hierarchy.</summary>
    private static GameObject root;

    /// <summary>The source for the listener's walkie's own speakers (it carries no offset).</summary>
    private static Copy shotCentered;

    /// <summary>The source for another player's walkie's speaker (pinned to the speaker's position).</summary>
    private static Copy shotSpeaker;

    /// <summary>The persistent source for each original.</summary>
    private static readonly Dictionary<AudioSource, Copy> Copies = new();

    /// <summary>The loudest qualifying walkie's route and volume for each replayed source this frame.</summary>
    private static readonly Dictionary<AudioSource, Hit> Best = new();

    /// <summary>The sources the game has for voices - one per player - so their own voice is not played twice.</summary>
    private static readonly HashSet<AudioSource> VoiceSources = new();

    /// <summary>What to forget this frame, so <see cref="Copies"/> is not changed while it is being searched.</summary>
    private static readonly List<AudioSource> Forget = new();

    /// <summary>When each player was last heard actually talking.</summary>
    private static readonly Dictionary<ulong, float> LastSpoke = new();

    /// <summary>One-shots handed in since the last periodic line.</summary>
    private static int seenShots;

    /// <summary>One-shots that were passed on.</summary>
    private static int playedShots;

    /// <summary>One-shots with no walkie transmitting and its user talking.</summary>
    private static int noTransmitter;

    /// <summary>One-shots near a transmitting walkie but past its recording range (local distance gate).</summary>
    private static int outOfRange;

    /// <summary>One-shots in range of a transmitting walkie whose route plays nothing.</summary>
    private static int notOnRadio;

    /// <summary>Don't write again before this time.</summary>
    private static float nextSummary;

    /// <summary>Periodic lines written this session.</summary>
    private static int summaryLines;

    /// <summary>Whether <see cref="LogPatchOwners"/> has run.</summary>
    private static bool patchesLogged;

    /// <summary>Whether the walkie's private fields could be read.</summary>
    internal static bool Available
    {
        get
        {
            if (resolved)
            {
                return available;
            }

            // This is set before the lookup, so a failed lookup is not retried and Available stays
            // false for the rest of the session.
            resolved = true;
            try
            {
                toReplay = AccessTools.FieldRefAccess<WalkieTalkie, List<AudioSource>>("audioSourcesToReplay");
                recordingRange = AccessTools.FieldRefAccess<WalkieTalkie, float>("recordingRange");
                maxVolume = AccessTools.FieldRefAccess<WalkieTalkie, float>("maxVolume");
                available = true;
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning($"[nearby] could not read the walkie's relay fields ({e.Message}); the base game's relay is left as it is");
            }

            return available;
        }
    }

    /// <summary>
    /// A route: where a sound plays and how loud the holder's voice is. Speaker is set only for
    /// Kind.Speaker.
    /// </summary>
    private struct Route
    {
        public Kind Kind;

        public Transform Speaker;

        /// <summary>The holder's voice volume, 0..1.</summary>
        public float Gain;
    }

    /// <summary>
    /// A candidate walkie for one sound. Volume already includes the distance falloff, the
    /// setting's strength and the holder's gain. The default value has Kind None and Volume 0.
    /// </summary>
    private struct Hit
    {
        public Route Route;

        public float Volume;
    }

    /// <summary>Where one is to be played.</summary>
    private enum Kind
    {
        /// <summary>Nowhere.</summary>
        None,

        /// <summary>The listener's own walkie's speakers - centred where the listener is.</summary>
        Centered,

        /// <summary>Another player's walkie's speaker - pinned to that player's speaker.</summary>
        Speaker,
    }

    /// <summary>
    /// A source of its own together with the radio filters on the same object.
    /// </summary>
    private sealed class Copy
    {
        public GameObject Object;

        public AudioSource Source;

        public AudioLowPassFilter Low;

        public AudioHighPassFilter High;
    }

    /// <summary>
    /// True while the walkie is in use and its holder has been heard talking within the last
    /// HangSeconds.
    /// </summary>
    private static bool Transmitting(WalkieTalkie walkie, out PlayerControllerB holder)
    {
        holder = walkie.playerHeldBy;
        // The walkie must be held, used, and spoken into by its holder; voice activity is checked
        // only after that.
        if (holder == null || !walkie.clientIsHoldingAndSpeakingIntoThis || !walkie.isBeingUsed)
        {
            return false;
        }

        // Remember when the holder was last heard, so the pauses between words do not end the transmission.
        float now = Time.unscaledTime;
        if (IsTalkingNow(holder))
        {
            LastSpoke[holder.playerClientId] = now;
        }

        // A holder who has never been heard has no entry, so their walkie does not count until
        // they first speak.
        return LastSpoke.TryGetValue(holder.playerClientId, out float at) && (now - at) < HangSeconds;
    }

    /// <summary>Whether this player is heard talking this instant.</summary>
    private static bool IsTalkingNow(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return false;
        }

        if (player == Routing.GetLocal())
        {
            DissonanceComms comms = round.voiceChatModule;
            if (comms == null || comms.IsMuted)
            {
                return false;
            }

            VoicePlayerState state = comms.FindPlayer(comms.LocalPlayerName);
            // Speaking with an amplitude at or below 0.002 counts as silence.
            return state != null && state.IsSpeaking && state.Amplitude > 0.002f;
        }

        return VoiceHud.IsHeardTalking(player);
    }

    /// <summary>The volume a player's voice slider gives them, 0..1: -60 or less is silence.</summary>
    private static float VoiceGain(PlayerControllerB player)
    {
        float[] volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
        // A missing volume table, or a player id past its end, gives full volume.
        if (volumes == null || player.playerClientId >= (ulong)volumes.Length)
        {
            return 1f;
        }

        float db = volumes[player.playerClientId];
        if (db <= -60f)
        {
            return 0f;
        }

        // The slider value is capped at 1, then mapped as 10^(0.8·(dB−1)). For example, 1 gives 1,
        // 0.5 gives about 0.40, and 0 gives about 0.16.
        return Mathf.Clamp01(Mathf.Pow(10f, 0.8f * (Mathf.Min(db, 1f) - 1f)));
    }

    /// <summary>Where a neighbour's noise is to be played, given the walkies among the listeners.</summary>
    private static Route RouteFor(PlayerControllerB holder, PlayerControllerB listener, bool ownWalkie, Transform speaker)
    {
        Route nothing = new() { Kind = Kind.None };
        // The listener's own noises are never relayed back to them.
        if (holder == listener)
        {
            return nothing;
        }

        VoicePlayerState state = holder.voicePlayerState;
        if (state is { IsLocallyMuted: true })
        {
            return nothing;
        }

        if (VoiceHud.IsSliderMuted(holder))
        {
            return nothing;
        }

        if (!Routing.TryGetLinked(holder, out bool linked) || !linked)
        {
            return nothing;
        }

        // The holder's own voice volume scales what is heard of them.
        float gain = VoiceGain(holder);
        if (gain <= 0.001f)
        {
            return nothing;
        }

        // A walkie the listener is not holding: another player's, so the sound is pinned to its speaker.
        if (!ownWalkie && speaker != null)
        {
            return new Route { Kind = Kind.Speaker, Speaker = speaker, Gain = gain };
        }

        // The listener's own walkie's speaker: nowhere to aim but where the listener is, and centred there.
        return new Route { Kind = Kind.Centered, Gain = gain };
    }

    /// <summary>A one-shot at a walkie is being played - from the game or from another plugin's patch of it.</summary>
    internal static void OneShot(AudioSource audioSource, AudioClip clip, float volume)
    {
        float strength = Mathf.Clamp01(Plugin.NearbySoundsVolume.Value);
        List<WalkieTalkie> walkies = WalkieTalkie.allWalkieTalkies;
        PlayerControllerB listener = Routing.CurrentListener();
        // This returns before seenShots is counted, so the summary only counts one-shots that were
        // actually weighed.
        if (strength <= 0.001f || clip == null || audioSource == null || walkies == null || listener == null || listener.isPlayerDead)
        {
            return;
        }

        // Decide where the listener hears walkies once, not once per walkie.
        bool ownWalkie = AutoTransmit.HasPoweredWalkie(listener);
        // The speaker is only looked for when the listener has no powered walkie of their own.
        Transform speaker = ownWalkie ? null : Routing.FindSpeaker(listener);

        seenShots++;
        bool anyTransmitter = false;
        bool anyAudible = false;
        Hit best = default;
        for (int i = 0; i < walkies.Count; i++)
        {
            WalkieTalkie walkie = walkies[i];
            if (walkie == null)
            {
                continue;
            }

            if (!Transmitting(walkie, out PlayerControllerB holder))
            {
                continue;
            }

            anyTransmitter = true;
            float range = recordingRange(walkie);
            float distance = Vector3.Distance(walkie.transform.position, audioSource.transform.position);
            // At or past the recording range the sound is not picked up, though the walkie still
            // counts as transmitting for the summary.
            if (distance >= range)
            {
                continue;
            }

            anyAudible = true;

            Route route = RouteFor(holder, listener, ownWalkie, speaker);
            if (route.Kind == Kind.None)
            {
                continue;
            }

            // Mathf.Lerp clamps its fraction to 0..1, and the +3 keeps the fraction under 1 inside
            // the range. With a range of 20 and a distance of 10, the fraction is 10/23 ≈ 0.43, so
            // the volume is 0.57 of the maximum.
            float volumeHigh = Mathf.Lerp(maxVolume(walkie), 0f, distance / (range + 3f));
            float audible = volumeHigh * volume * strength * route.Gain;
            if (audible > best.Volume)
            {
                best = new Hit { Route = route, Volume = audible };
            }
        }

        // The first reason that applies is counted: no transmitter, then out of range, then no
        // audible route.
        if (best.Volume <= DropBelow)
        {
            if (!anyTransmitter)
            {
                noTransmitter++;
            }
            else if (!anyAudible)
            {
                outOfRange++;
            }
            else
            {
                notOnRadio++;
            }
            return;
        }

        playedShots++;

        // One source for each kind of route, so the two kinds never rewrite a shared source.
        Copy one = best.Route.Kind != Kind.Speaker
            ? (shotCentered ??= NewCopy("one-shot (centered)"))
            : (shotSpeaker ??= NewCopy("one-shot (speaker)"));
        Configure(one, best.Route);
        // Several one-shots on the same shared source overlap rather than cut each other off.
        one.Source.PlayOneShot(clip, Mathf.Clamp01(best.Volume));
    }

    /// <summary>Once a frame: make every source the transmitting walkies would replay audible, and drop what stopped.</summary>
    internal static void Tick()
    {
        if (!Available)
        {
            return;
        }

        LogPatchOwners();
        LogSummary();

        List<WalkieTalkie> walkies = WalkieTalkie.allWalkieTalkies;
        PlayerControllerB listener = Routing.CurrentListener();
        float strength = Mathf.Clamp01(Plugin.NearbySoundsVolume.Value);
        bool wanted = walkies != null && listener != null && !listener.isPlayerDead && strength > 0.001f;

        Best.Clear();
        if (walkies != null)
        {
            bool ownWalkie = false;
            Transform speaker = null;
            // When nothing is wanted, the loop still prunes the lists but adds nothing to Best, so
            // the sweep below discards every copy.
            if (wanted)
            {
                ownWalkie = AutoTransmit.HasPoweredWalkie(listener);
                speaker = ownWalkie ? null : Routing.FindSpeaker(listener);
                CollectVoiceSources();
            }

            for (int w = 0; w < walkies.Count; w++)
            {
                WalkieTalkie walkie = walkies[w];
                if (walkie == null)
                {
                    continue;
                }

                // Any source missing from Best gets no copy and is stopped by the sweep below.
                List<AudioSource> sources = toReplay(walkie);
                float range = recordingRange(walkie);

                // Sources can be destroyed (and a walkie deregistered) between frames, so the list is looked at backwards
                // and anything empty or too far from its walkie is let go of.
                Prune(sources, walkie, range);

                // This is checked after Prune, so lists are trimmed even for walkies that are not
                // transmitting.
                if (!wanted || sources.Count == 0 || !Transmitting(walkie, out PlayerControllerB holder))
                {
                    continue;
                }

                Route route = RouteFor(holder, listener, ownWalkie, speaker);
                if (route.Kind == Kind.None)
                {
                    continue;
                }

                // This local shadows the field of the same name, which is why the field is reached
                // through the class name on this line.
                float maxVolume = NearbySounds.maxVolume(walkie);
                for (int i = 0; i < sources.Count; i++)
                {
                    AudioSource original = sources[i];
                    // A player's voice is already carried by the voice chat, so copying it would
                    // play it twice.
                    if (original == null || VoiceSources.Contains(original))
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(original.transform.position, walkie.transform.position);
                    float volumeHigh = Mathf.Lerp(maxVolume, 0f, distance / (range + 3f));

                    // The volume falls off with the distance from the walkie; below the floor nothing plays.
                    float target = volumeHigh * strength * route.Gain;
                    if (target <= DropBelow)
                    {
                        continue;
                    }

                    // When several walkies replay the same source, only the loudest one decides
                    // its route and volume.
                    if (!Best.TryGetValue(original, out Hit held) || target > held.Volume)
                    {
                        Best[original] = new Hit { Route = route, Volume = target };
                    }
                }
            }
        }

        // A copy with no qualifying walkie left (it stopped, the walkies are out of range, or the route is off) goes.
        Forget.Clear();
        // Forget collects keys first because Discard removes entries from Copies, which must not
        // change while it is being enumerated.
        foreach (KeyValuePair<AudioSource, Copy> pair in Copies)
        {
            // A destroyed original compares equal to null, yet it is still a key and must still be
            // discarded.
            if (pair.Key == null || !Best.ContainsKey(pair.Key))
            {
                Forget.Add(pair.Key);
            }
        }

        for (int i = 0; i < Forget.Count; i++)
        {
            Discard(Forget[i]);
        }

        Forget.Clear();

        foreach (KeyValuePair<AudioSource, Hit> pair in Best)
        {
            AudioSource original = pair.Key;
            if (!Copies.TryGetValue(original, out Copy copy))
            {
                copy = NewCopy("copy");
                Copies[original] = copy;
            }

            Configure(copy, pair.Value.Route);
            copy.Source.volume = Mathf.Clamp01(pair.Value.Volume);
            Follow(original, copy.Source);
        }
    }

    /// <summary>Makes a copy play, move and stop as its original does.</summary>
    private static void Follow(AudioSource original, AudioSource copy)
    {
        AudioClip clip = original.clip;
        // An original on an inactive object counts as stopped even if its source reports that it
        // is playing.
        bool playing = clip != null && original.isPlaying && original.gameObject.activeInHierarchy;

        if (clip == null)
        {
            return;
        }

        // When the original's clip changes, the copy takes the new clip and only starts if the
        // original is playing.
        if (copy.clip != clip)
        {
            copy.clip = clip;
            if (playing)
            {
                copy.time = ClampTime(original.time, clip);
                copy.Play();
            }

            return;
        }

        if (playing)
        {
            if (!copy.isPlaying)
            {
                copy.time = ClampTime(original.time, clip);
                copy.Play();
                return;
            }

            // A copy that has drifted from the original is put back in time with it.
            if (Mathf.Abs(copy.time - original.time) > SyncDrift)
            {
                copy.time = ClampTime(original.time, clip);
            }
        }
        else if (copy.isPlaying)
        {
            copy.Stop();
        }
    }

    /// <summary>
    /// A playback position that a seek on the clip can accept.
    /// </summary>
    private static float ClampTime(float time, AudioClip clip)
    {
        // This keeps the position 0.01 s before the end of the clip, so a 2.0 s clip never seeks
        // past 1.99 s. A clip shorter than that is clamped to 0.
        return Mathf.Clamp(time, 0f, Mathf.Max(0f, clip.length - 0.01f));
    }

    /// <summary>Drops sources that no longer exist or are clearly not at their walkie any more.</summary>
    private static void Prune(List<AudioSource> sources, WalkieTalkie walkie, float range)
    {
        for (int i = sources.Count - 1; i >= 0; i--)
        {
            AudioSource original = sources[i];
            if (original == null || Vector3.Distance(original.transform.position, walkie.transform.position) > range + 7f)
            {
                sources.RemoveAt(i);
            }
        }
    }

    /// <summary>Collects every player's voice source - their own voice must not be copied.</summary>
    private static void CollectVoiceSources()
    {
        VoiceSources.Clear();
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            AudioSource source = player != null ? player.currentVoiceChatAudioSource : null;
            if (source != null)
            {
                VoiceSources.Add(source);
            }
        }
    }

    /// <summary>
    /// Writes, once, who patches the walkie's relay methods.
    /// </summary>
    private static void LogPatchOwners()
    {
        if (patchesLogged)
        {
            return;
        }

        patchesLogged = true;
        // A method that no plugin patches has no patch info, and nothing is written for it.
        string[] names = { "TransmitOneShotAudio", "TimeAllAudioSources", "GetAllAudioSourcesToReplay" };
        for (int i = 0; i < names.Length; i++)
        {
            System.Reflection.MethodBase original = AccessTools.Method(typeof(WalkieTalkie), names[i]);
            HarmonyLib.Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
            if (info != null)
            {
                Plugin.Logger.LogInfo($"[nearby] {names[i]}: prefixes [{Owners(info.Prefixes)}], postfixes [{Owners(info.Postfixes)}], transpilers [{Owners(info.Transpilers)}]");
            }
        }

        static string Owners(System.Collections.Generic.IEnumerable<Patch> patches)
        {
            return string.Join(", ", System.Linq.Enumerable.Select(patches, p => $"{p.owner} (priority {p.priority})"));
        }
    }

    /// <summary>Writes the one-shot counts every <see cref="LogEvery"/> seconds, at most <see cref="MaxLogLines"/> times.</summary>
    private static void LogSummary()
    {
        float now = Time.unscaledTime;
        if (now < nextSummary)
        {
            return;
        }

        nextSummary = now + LogEvery;
        // The time is advanced even when nothing is written, so a line appears at most once every
        // LogEvery seconds.
        if (seenShots == 0 || summaryLines >= MaxLogLines)
        {
            return;
        }

        summaryLines++;
        Plugin.Logger.LogInfo(
            $"{Clock.Stamp()} [nearby] last {LogEvery:F0}s: {seenShots} one-shot sounds, {playedShots} passed on; "
            + $"not passed on: no player transmitting and talking {noTransmitter}, out of range of the walkie {outOfRange}, "
            + $"heard in person or muted or not linked {notOnRadio}; {Copies.Count} continuous copies");
        seenShots = playedShots = noTransmitter = outOfRange = notOnRadio = 0;
    }

    /// <summary>A new source with its radio filters, under the shared parent.</summary>
    private static Copy NewCopy(string name)
    {
        if (root == null)
        {
            root = new GameObject("BetterVC nearby sounds");
            // This lets copies survive scene loads; Reset destroys the root explicitly.
            Object.DontDestroyOnLoad(root);
        }

        GameObject holder = new(name);
        holder.transform.SetParent(root.transform, false);

        AudioSource source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // A looping original is still followed, because Follow restarts a stopped copy whenever
        // the original is still playing.
        source.loop = false;
        source.dopplerLevel = 0f;
        source.spatialize = false;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;

        // Audible as far as an active walkie is heard.
        source.maxDistance = Mathf.Max(5f, Compatibility.AlwaysHearActiveWalkies.AudibleDistance);

        return new Copy
        {
            Object = holder,
            Source = source,
            Low = holder.AddComponent<AudioLowPassFilter>(),
            High = holder.AddComponent<AudioHighPassFilter>(),
        };
    }

    /// <summary>Sets a copy's place, and the walkie effect on it, from a route.</summary>
    private static void Configure(Copy copy, Route route)
    {
        float strength = Mathf.Clamp01(Plugin.RadioEffectStrength.Value);

        // A sound pinned to another player's walkie takes the greater of the radio and speaker effect strengths.
        if (route.Kind == Kind.Speaker && route.Speaker != null)
        {
            strength = Mathf.Max(strength, Mathf.Clamp01(Plugin.SpeakerEffectStrength.Value));
            // A copy pinned to a speaker is fully 3D at the speaker's position; a centred copy is
            // 2D and is heard flat at the listener.
            copy.Source.spatialBlend = 1f;
            copy.Source.panStereo = 0f;
            copy.Object.transform.position = route.Speaker.position;
        }
        else
        {
            copy.Source.spatialBlend = 0f;
            copy.Source.panStereo = 0f;
        }

        // The radio's cutoffs for this strength (see RadioFilter).
        Routing.RadioFilter(strength, out float highPass, out float lowPass, out float resonance);

        // The high-pass is kept at or below its cap.
        highPass = Mathf.Min(highPass, HighPassCap);
        if (!copy.High.enabled)
        {
            copy.High.enabled = true;
        }

        if (!copy.Low.enabled)
        {
            copy.Low.enabled = true;
        }

        // Only touched when the value actually changes.
        if (Mathf.Abs(copy.High.cutoffFrequency - highPass) > 0.5f)
        {
            copy.High.cutoffFrequency = highPass;
        }

        if (Mathf.Abs(copy.Low.cutoffFrequency - lowPass) > 0.5f)
        {
            copy.Low.cutoffFrequency = lowPass;
        }

        if (Mathf.Abs(copy.Low.lowpassResonanceQ - resonance) > 0.01f)
        {
            copy.Low.lowpassResonanceQ = resonance;
        }
    }

    /// <summary>Destroys one copy.</summary>
    private static void Discard(AudioSource original)
    {
        if (!Copies.TryGetValue(original, out Copy copy))
        {
            return;
        }

        // The entry is removed even when the copy's object is already gone.
        Copies.Remove(original);
        if (copy.Object != null)
        {
            Object.Destroy(copy.Object);
        }
    }

    /// <summary>Destroys every copy and forgets what was remembered.</summary>
    internal static void Reset()
    {
        foreach (Copy copy in Copies.Values)
        {
            if (copy.Object != null)
            {
                Object.Destroy(copy.Object);
            }
        }

        Copies.Clear();
        Best.Clear();
        LastSpoke.Clear();
        VoiceSources.Clear();
        if (root != null)
        {
            // The shared one-shot sources are children of the root, so they are destroyed along
            // with it.
            Object.Destroy(root);
        }

        // Clearing these makes NewCopy build a fresh root and new one-shot sources the next time
        // they are needed.
        root = null;
        shotCentered = null;
        shotSpeaker = null;
    }
}
