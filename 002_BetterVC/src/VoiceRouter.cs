using System;
using System.Collections.Generic;
using System.Reflection;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

namespace BetterVC;

internal static class VoiceRouter
{
    // ----- Per-link state ---------------------------------------------------------------------

    private sealed class Link
    {
        // Smoothed walkie amount: 0 = you hear that player as in person, 1 = as walkie-talkies,
        // anything between is the two voice models mixed into one.
        public float Radio;
        public VoiceMode Mode;
        public VoiceMode Applied;

        // Warned once per link: the game keeps rewriting spatialBlend on a blend link.
        public bool BlendResetLogged;

        // The game's low-pass cutoff as last seen while the link was in person.
        public float OcclusionCutoff = OpenLowPass;

        // The spatialBlend we expect to find between game frames; whoever wrote another value got
        // the last write. -1 while nothing has been written.
        public float LastBlend = -1f;

        // The effect strength the filters were last applied with; -1 until then. Lets a setting
        // change mid-call be picked up.
        public float AppliedStrength = -1f;

        // The last frame where spatialBlend flipped between 2D and 3D; the rewrite check holds
        // off for a few frames after it.
        public int FlipFrame = -100;
    }

    // A voice source that stopped playing while its player is marked as speaking.
    private sealed class Stall
    {
        public float NextTry;
        public int Tries;
        public float Since = -1f;
    }

    // How often the filters of one player were found rewritten by something else.
    private struct Fight
    {
        public int Count;
        public float WindowStart;
        public float PausedUntil;
    }

    private static readonly Dictionary<PlayerVoiceIngameSettings, float> BlendTargets = new();
    private static readonly Dictionary<ulong, Link> Links = new();

    // The "nothing touched this" values captured the first time each player's components are
    // used, and a frame stamp so the cleanup does not fight the hook that already ran this frame.
    private static readonly Dictionary<ulong, float> HighPassDefaults = new();
    private static readonly Dictionary<ulong, float> SpreadDefaults = new();
    private static int lastPostfixFrame = -1;
    private static string lastCensus = "";
    private static bool dirty = true;
    private static bool inTick;

    private static readonly Dictionary<ulong, string> SeenWalkie = new();
    private static readonly Dictionary<ulong, Stall> Stalls = new();
    private static readonly Dictionary<ulong, Fight> Fights = new();

    private const float RadioLowPass = 4000f;       // Hz: the "telephone" low-pass
    private const float RadioQ = 3f;                // resonance of that low-pass at full effect, for the blend tint
    private const float OpenLowPass = 22000f;       // Hz: the low-pass passes everything at this point

    // The radio amount at which the spread has fully opened to 180 degrees.
    private const float SpreadDoneAtRadio = 0.75f;

    // How often an unchanged situation is repeated into the log. The snapshot runs every three
    // seconds, but a line that says nothing changed is still enough to tell us the boundary
    // behaved itself.
    private const float SnapshotRepeat = 15f;
    private static readonly Dictionary<ulong, KeyValuePair<float, string>> SnapSeen = new();

    // Counts how often the game was found to have rewritten spatialBlend on a blend link.
    private const int BlendResetWarnAfter = 30;
    private static int blendResets;

    // How fast the walkie amount is allowed to move per second. The distance-to-amount mapping can
    // change a lot between two frames (several metres of someone walking), and some of the
    // stuttering came from the voice source being handed those jumps directly, which the two
    // models do not take well. Capped, the same walk is felt as the distance change it is instead
    // of a quality jump.
    private const float MaxRadioRate = 1.5f;

    private static float stallTimer;
    private static int driftCount;

    // When something else keeps rewriting the filters: more than FightLimit rewrites within
    // FightWindow seconds pauses the re-apply for FightPause seconds.
    private const int FightLimit = 6;
    private const float FightWindow = 4f;
    private const float FightPause = 30f;

    // ----- Settings ---------------------------------------------------------------------------

    internal static float WalkieVolume => Plugin.WalkieVolume.Value;

    internal static float RadioEffectStrength =>
        Mathf.Clamp01(Plugin.RadioEffectStrength.Value);

    // How far the voice is spread, by radio amount: from the base game's spread up to fully open
    // at SpreadDoneAtRadio.
    private static float SpreadFor(ulong id, float radio)
    {
        float baseSpread = SpreadDefaults.TryGetValue(id, out float spread) ? spread : 0f;
        // Ease of radio/0.75: spread is fully 180 at radio 0.75 and above.
        return Mathf.Lerp(baseSpread, 180f, Ease(Mathf.Clamp01(radio / SpreadDoneAtRadio)));
    }

    // ----- Reading state, used by the voice model patch and the HUD ---------------------------

    internal static VoiceMode ModeFor(PlayerControllerB player) =>
        Links.TryGetValue(player.playerClientId, out Link link) ? link.Mode : VoiceMode.Vanilla;

    internal static float RadioAmountFor(PlayerControllerB player) =>
        Links.TryGetValue(player.playerClientId, out Link link) ? link.Radio : 0f;

    internal static bool HasActiveWalkie(PlayerControllerB player) =>
        FindActiveWalkie(player) != null;

    internal static string FindActiveWalkie(PlayerControllerB player)
    {
        FindPoweredWalkie(player, out string where);
        return where;
    }

    // A walkie that is switched on from this player's point of view, wherever they are holding
    // it: the utility slot, any of the hand slots, or (for the extra-slot mods that store them
    // where the game does not look) any switched-on walkie held by this player.
    // `where` says which of these it was.
    internal static WalkieTalkie FindPoweredWalkie(PlayerControllerB player, out string where)
    {
        where = null;
        if (player == null) return null;

        // The null check after the pattern handles destroyed Unity objects, which pass the type
        // test but compare equal to null.
        if (player.ItemOnlySlot is WalkieTalkie onlySlot
            && onlySlot != null && onlySlot.isBeingUsed)
        {
            where = "utility slot";
            return onlySlot;
        }

        GrabbableObject[] slots = player.ItemSlots;
        if (slots != null)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] is WalkieTalkie walkie && walkie != null && walkie.isBeingUsed)
                {
                    where = $"slot {i + 1}";
                    return walkie;
                }
            }
        }

        // Anything else switched on and held by this player, from the game's list of all walkies.
        List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
        if (all != null)
        {
            for (int i = 0; i < all.Count; i++)
            {
                WalkieTalkie walkie = all[i];
                if (walkie == null) continue;
                if (!walkie.isBeingUsed) continue;
                // Covers walkies held where neither the utility slot nor ItemSlots hold them.
                if (walkie.playerHeldBy != player) continue;
                if (walkie.isHeldByEnemy) continue;
                where = "carried (extra slot)";
                return walkie;
            }
        }
        return null;
    }

    // Where on the body a walkie that is in the right hands actually sits. Written for the day
    // something breaks, so it must run only when asked for.
    private static string SlotOf(PlayerControllerB player, WalkieTalkie walkie)
    {
        if (player.ItemOnlySlot == walkie) return "utility slot";
        GrabbableObject[] slots = player.ItemSlots;
        if (slots != null)
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == walkie) return $"slot {i + 1}/{slots.Length}";
        return "NOT in ItemSlots (extra-slot mod?)";
    }

    // Every walkie this client believes is being carried, and whose hands they are in, written to
    // the log only when that picture has changed. This is what explains a link that never forms.
    private static void LogCensus()
    {
        List<WalkieTalkie> walkies = WalkieTalkie.allWalkieTalkies;
        if (walkies == null) return;

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < walkies.Count; i++)
        {
            WalkieTalkie walkie = walkies[i];
            if (walkie == null || walkie.playerHeldBy == null) continue;
            PlayerControllerB holder = walkie.playerHeldBy;
            if (sb.Length > 0) sb.Append("; ");
            sb.Append($"{holder.playerUsername}#{holder.playerClientId} " +
                      $"{(walkie.isBeingUsed ? "ON" : "off")} " +
                      $"{(walkie.isPocketed ? "pocketed" : "in hand")} @ {SlotOf(holder, walkie)}, " +
                      $"transmit flag={holder.speakingToWalkieTalkie}");
        }
        string census = sb.Length == 0 ? "nobody is carrying a walkie" : sb.ToString();
        if (census == lastCensus) return;
        lastCensus = census;
        Plugin.Logger.LogInfo($"{Clock.Stamp()} [census] walkies as seen by this client: {census}");
    }

    // ----- Mapping and easing -----------------------------------------------------------------

    // How far between MixLower and MixUpper a distance is, as the target the radio mix is eased
    // towards. Below MixLower it is 0 (indistinguishable from the base game) and reaches 1 at
    // MixUpper, where the mix is fully on.
    internal static float TargetRadio(float distance)
    {
        float min = Plugin.MixLowerDistance.Value;
        // InverseLerp clamps to 0..1, so distances outside the range give 0 or 1.
        return Mathf.InverseLerp(min, MixUpper, distance);
    }

    // The upper end of the range, never below the lower one: a misedited config with the two the
    // wrong way round would otherwise collapse the mapping into a step.
    internal static float MixUpper => Mathf.Max(
        Plugin.MixLowerDistance.Value + 0.5f, Plugin.MixUpperDistance.Value);

    internal static VoiceMode Classify(float radio)
    {
        // Only exact 0 and 1 count as pure modes; anything in between, however close, is Blend.
        if (radio <= 0f) return VoiceMode.Spatial;
        if (radio >= 1f) return VoiceMode.Walkie;
        return VoiceMode.Blend;
    }

    // Smoothed approach to the target, capped per second. The exponential only finishes its
    // approach asymptotically, so once within a whisker of the target the target is taken as is.
    internal static float SmoothRadio(float current, float target, float dt)
    {
        // Exponential approach with a rate of 6 per second, which covers about 10% of the gap per
        // frame at 60 fps. The clamp below then caps the step at 1.5 per second, 0.025 per frame
        // at 60 fps.
        float radio = Mathf.Lerp(current, target, 1f - Mathf.Exp(-6f * dt));
        float rate = MaxRadioRate * dt;
        radio = current + Mathf.Clamp(radio - current, -rate, rate);
        // Snaps within 0.004 of the target, so radio reaches exactly 0 or 1 and Classify can
        // report Spatial or Walkie.
        return Mathf.Abs(radio - target) < 0.004f ? target : radio;
    }

    private static float Ease(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    // Interpolation between two cutoff frequencies in log2-frequency space, which is
    // perceptually even. Falls back to a linear blend when an endpoint is not positive.
    internal static float LogLerp(float from, float to, float t)
    {
        // The ratio needs both ends positive; otherwise a plain linear blend is used.
        if (from <= 0f || to <= 0f) return Mathf.Lerp(from, to, t);
        return from * Mathf.Pow(to / from, Mathf.Clamp01(t));
    }

    // Exponential interpolation from `from` towards `to` at parameter t, without clamping t
    // (with t > 1 it continues past `to`).
    internal static float LogLerpUnclamped(float from, float to, float t)
    {
        if (from <= 0f || to <= 0f) return Mathf.LerpUnclamped(from, to, t);
        return from * Mathf.Pow(to / from, t);
    }

    // ----- Application --------------------------------------------------------------------------

    private static float BaseVolume(bool localDead) => localDead ? 0.8f : 1f;

    // The dead freelook spectates somebody else, and the voice used to be heard from the dead
    // player's own position: their body stays where they died, so the picture and the sound came
    // from two different places. The listener is the spectated player whenever there is one.
    private static PlayerControllerB GetListener(PlayerControllerB local) =>
        local.isPlayerDead && local.spectatedPlayerScript != null
            ? local.spectatedPlayerScript
            : local;

    internal static PlayerControllerB CurrentListener()
    {
        PlayerControllerB local = GetLocal();
        return local == null ? null : GetListener(local);
    }

    // The client's own player object, as held by the GameNetworkManager.
    internal static PlayerControllerB GetLocal()
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        return network != null ? network.localPlayerController : null;
    }

    // Whether this player's voice can be routed: not the local player or the listener, present
    // in the game, alive, and with a complete voice setup.
    private static bool IsRoutable(PlayerControllerB p, PlayerControllerB local, PlayerControllerB listener)
    {
        if (p == local || p == listener) return false;
        // Players neither controlled nor dead are empty seats in allPlayerScripts.
        if (!p.isPlayerControlled && !p.isPlayerDead) return false;

        // Dead players are left to the base game.
        if (p.isPlayerDead) return false;

        if (p.voicePlayerState == null || p.currentVoiceChatAudioSource == null
            || p.currentVoiceChatIngameSettings == null) return false;

        // A binding left stale by a rejoin is healed by the game's own refresh. If that does not
        // help, the player is left to the base game.
        if (p.currentVoiceChatIngameSettings._playerState != p.voicePlayerState)
        {
            // The game-wide refresh is called from here, so one stale player rebinds every voice
            // object; the binding is checked again afterwards.
            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();

            if (p.voicePlayerState == null
                || p.currentVoiceChatIngameSettings._playerState != p.voicePlayerState)
            {
                Plugin.Logger.LogWarning($"{Clock.Stamp()} [voice] {p.playerUsername} (#{p.playerClientId}): " +
                                         "voice state does not match the audio source even after a refresh; " +
                                         "leaving them to the base game");
                return false;
            }

            Plugin.Debug($"{Clock.Stamp()} [voice] {p.playerUsername} (#{p.playerClientId}): " +
                         "stale voice state replaced after a rejoin");
        }

        return true;
    }

    private static bool hadRound;

    // The lobby is recognised by its StartOfRound instance: a different instance, or none at all,
    // means the links and everything captured for them belong to objects the game no longer uses.
    private static StartOfRound knownRound;
    private static float snapshotTimer;

    internal static void ResetIfNewLobby()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            if (hadRound)
            {
                hadRound = false;
                knownRound = null;
                ResetState("lobby ended");
            }
            return;
        }

        // Same instance means the same lobby; nothing is reset.
        if (round == knownRound) return;

        bool hadBefore = hadRound;
        knownRound = round;
        hadRound = true;
        // The first lobby seen does not reset, since there is nothing to clear yet.
        if (hadBefore) ResetState("a different lobby started");
    }

    private static void ResetState(string why)
    {
        blendResets = 0;
        Stalls.Clear();
        BlendTargets.Clear();
        VoiceDiag.Reset();
        Links.Clear();
        HighPassDefaults.Clear();
        SpreadDefaults.Clear();
        SeenWalkie.Clear();
        SnapSeen.Clear();
        lastCensus = "";
        lastPostfixFrame = -1;
        snapshotTimer = 0f;
        driftCount = 0;
        Fights.Clear();
        dirty = true;
        // Cleared in case a reset happens during a tick, so MarkDirty works again.
        inTick = false;
        AutoTransmit.Reset();
        VoiceHud.Reset();
        Plugin.Debug($"{Clock.Stamp()} [lobby] {why}: routing, transmit and HUD state cleared");
    }

    internal static void MarkDirty()
    {
        // Changes made by the tick itself must not schedule another tick.
        if (!inTick) dirty = true;
    }

    internal static void TickIfDirty()
    {
        if (!dirty) return;
        dirty = false;
        Tick();
    }

    private static void Tick()
    {
        // Stays dirty while there is no round, so the tick runs once a round exists.
        if (StartOfRound.Instance == null)
        {
            dirty = true;
            return;
        }

        inTick = true;
        try
        {
            LogCensus();
            AutoTransmit.Tick();
            // The game's voice-effect update runs only when a link formed or ended.
            if (Refresh()) StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }
        finally
        {
            inTick = false;
        }
    }

    // Forms and ends links: a player is linked while both the listener and they have a powered
    // walkie (or they are transmitting) and their voice can be routed. Returns whether anything
    // changed.
    internal static bool Refresh()
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = GetLocal();
        if (round == null || local == null) return false;

        PlayerControllerB listener = GetListener(local);
        string yours = FindActiveWalkie(listener);
        bool listenerHasWalkie = yours != null;
        bool changed = false;

        LogWalkieSeen(listener, listener, yours, "you");

        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null) continue;

            ulong id = p.playerClientId;
            bool present = p.isPlayerControlled || p.isPlayerDead;
            // The listener's walkie is taken from yours; absent players are not searched.
            string theirs = p == listener || !present ? null : FindActiveWalkie(p);
            if (p != listener && present) LogWalkieSeen(listener, p, theirs, null);

            // The transmit flag alone is enough to count as on air, even without a powered walkie
            // found.
            bool onAir = p != listener && (p.speakingToWalkieTalkie || theirs != null);
            bool wanted = IsRoutable(p, local, listener) && listenerHasWalkie && onAir;
            bool linked = Links.ContainsKey(id);

            if (wanted && !linked)
            {
                float distance = Vector3.Distance(listener.transform.position, p.transform.position);
                float radio = TargetRadio(distance);
                // A new link starts at the distance target, not at 0, so it does not sweep through
                // the blend on forming.
                Links[id] = new Link { Radio = radio, Mode = Classify(radio) };
                changed = true;
                Plugin.Logger.LogInfo($"{Clock.Stamp()} [route] {p.playerUsername} (#{id}): LINKED, starting as " +
                                      $"{Links[id].Mode} (dist={distance:F1}m; yours: {yours}, " +
                                      $"theirs: {theirs ?? "none seen"}, transmit flag: {p.speakingToWalkieTalkie})");
            }
            else if (!wanted && linked)
            {
                // Filters are restored before the link is removed, while the id still maps to the
                // captured defaults.
                RestoreVanilla(p);
                Links.Remove(id);
                changed = true;
                Plugin.Logger.LogInfo($"{Clock.Stamp()} [route] {p.playerUsername} (#{id}): UNLINKED " +
                                      $"(yours: {yours ?? "no powered walkie"}, " +
                                      $"theirs: {theirs ?? "no powered walkie"}, " +
                                      $"transmit flag: {p.speakingToWalkieTalkie})");
            }
        }
        return changed;
    }

    // Logs where this client sees a player's powered walkie, only when that has changed.
    private static void LogWalkieSeen(PlayerControllerB listener, PlayerControllerB p, string where, string label)
    {
        string seen = where ?? "no powered walkie";
        if (SeenWalkie.TryGetValue(p.playerClientId, out string previous) && previous == seen) return;
        SeenWalkie[p.playerClientId] = seen;

        string who = label ?? $"{p.playerUsername} (#{p.playerClientId})";
        Plugin.Logger.LogInfo($"{Clock.Stamp()} [walkie] as seen by this client, {who}: {seen}");
    }

    // Every three seconds, the voice state of each other player, logged when it has changed or
    // SnapshotRepeat seconds have passed.
    internal static void LogSnapshot(float dt)
    {
        snapshotTimer += dt;
        if (snapshotTimer < 3f) return;
        snapshotTimer = 0f;

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = GetLocal();
        if (round == null || local == null) return;

        PlayerControllerB listener = GetListener(local);
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || p == local) continue;
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;

            VoicePlayerState state = p.voicePlayerState;
            AudioSource source = p.currentVoiceChatAudioSource;
            bool silent = state != null && source != null && state.IsSpeaking && !source.isPlaying;
            string key = $"{p.isPlayerDead}|{ModeFor(p)}|{state == null}|{source == null}|{silent}";

            float now = Time.unscaledTime;
            // Skips when the key is unchanged and less than 15 s have passed. The repeat interval
            // is measured from the last logged line.
            if (SnapSeen.TryGetValue(p.playerClientId, out KeyValuePair<float, string> seen)
                && seen.Value == key && now - seen.Key < SnapshotRepeat) continue;
            SnapSeen[p.playerClientId] = new KeyValuePair<float, string>(now, key);

            float mixerVolume = float.NaN;
            float[] volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            // The client id is used as an index only when it is inside the volumes array;
            // otherwise NaN is logged.
            if (volumes != null && p.playerClientId < (ulong)volumes.Length)
                mixerVolume = volumes[p.playerClientId];

            float distance = Vector3.Distance(listener.transform.position, p.transform.position);
            string head = $"{Clock.Stamp()} [voice] {p.playerUsername} (#{p.playerClientId}) " +
                          $"dead={p.isPlayerDead} mode={ModeFor(p)} dist={distance:F1}m ";
            string voice = string.Format("| dissonance: state={0} speaking={1} amp={2:F4} vol={3:F2} ",
                state == null ? "MISSING" : "ok",
                state == null ? (bool?)null : state.IsSpeaking,
                state != null ? state.Amplitude : 0f,
                state != null ? state.Volume : 0f);
            string output = source == null
                ? "MISSING"
                : $"playing={source.isPlaying} mute={source.mute} vol={source.volume:F2} " +
                  $"blend={source.spatialBlend:F2} mixerVol={mixerVolume:F2}";

            Plugin.Debug(head + voice + "| source: " + output);
        }
    }

    // A player marked as speaking whose audio source has stopped with no signal gets the source
    // restarted, after 1.5 s and then at intervals, with a playback reset from the third try on.
    internal static void RecoverStalledVoices(float dt)
    {
        stallTimer += dt;
        if (stallTimer < 0.5f) return;
        stallTimer = 0f;

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = GetLocal();
        if (round == null || local == null) return;

        float now = Time.unscaledTime;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || p == local) continue;
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;

            VoicePlayerState state = p.voicePlayerState;
            AudioSource source = p.currentVoiceChatAudioSource;
            if (state == null || source == null) continue;

            Stalls.TryGetValue(p.playerClientId, out Stall stall);
            // Stalled means speaking per Dissonance, a stopped source, and amplitude under 0.0001.
            bool stalled = state.IsSpeaking && !source.isPlaying && state.Amplitude < 0.0001f;

            if (!stalled)
            {
                if (stall != null && stall.Tries > 0)
                {
                    Plugin.Logger.LogInfo($"{Clock.Stamp()} [stall] {p.playerUsername} (#{p.playerClientId}): " +
                                          $"audible again after {stall.Tries} restart(s) of the audio source");
                }
                if (stall != null) Stalls.Remove(p.playerClientId);
                continue;
            }

            if (stall == null)
            {
                stall = new Stall { Since = now };
                Stalls[p.playerClientId] = stall;
            }

            // Waits 1.5 s of continuous stall before the first try. Tries 1 to 3 are 1.5 s apart,
            // and from the 4th on they are 10 s apart.
            if (now - stall.Since < 1.5f || now < stall.NextTry) continue;

            stall.Tries++;
            stall.NextTry = now + (stall.Tries < 4 ? 1.5f : 10f);
            // From the third try on, the playback object is reset before Play().
            string action = stall.Tries >= 3 ? ForceResetPlayback(state) + " + Play()" : "Play()";

            // Only the first four tries are logged; later tries run silently.
            if (stall.Tries <= 4)
            {
                Plugin.Logger.LogInfo($"{Clock.Stamp()} [stall] {p.playerUsername} (#{p.playerClientId}) is marked as " +
                                      $"speaking but its audio source is stopped for {now - stall.Since:F1}s; " +
                                      $"try {stall.Tries}: {action} | " +
                                      $"enabled={source.enabled} activeInHierarchy={source.gameObject.activeInHierarchy} " +
                                      $"mute={source.mute} locallyMuted={state.IsLocallyMuted} vol={source.volume:F2} " +
                                      $"mode={ModeFor(p)}");
            }

            try
            {
                source.Play();
            }
            catch (Exception e)
            {
                Plugin.Debug($"{Clock.Stamp()} [stall] restarting the audio source of {p.playerUsername} failed: {e.Message}");
            }
        }
    }

    // Resets the player's playback object through its public ForceReset method, if it has one.
    private static string ForceResetPlayback(VoicePlayerState state)
    {
        try
        {
            object playback = state.Playback;
            if (playback == null) return "no playback object";

            // Found by reflection on the runtime type, so a playback type without a public
            // ForceReset is reported, not thrown.
            MethodInfo reset = playback.GetType().GetMethod("ForceReset", BindingFlags.Instance | BindingFlags.Public);
            if (reset == null) return "no ForceReset method";

            reset.Invoke(playback, null);
            return "ForceReset()";
        }
        catch (Exception e)
        {
            // Invoke wraps the callee's exception; the base exception carries the actual message.
            return $"ForceReset() failed ({e.GetBaseException().Message})";
        }
    }

    // Hands a player back to the base game: the blend target is dropped and the high-pass cutoff
    // and spread captured before the first write are put back.
    private static void RestoreVanilla(PlayerControllerB p)
    {
        // The blend target is dropped first, so the game's write is no longer overridden even when
        // the source is gone.
        if (p.currentVoiceChatIngameSettings != null) BlendTargets.Remove(p.currentVoiceChatIngameSettings);
        if (p.currentVoiceChatAudioSource == null) return;

        AudioHighPassFilter highPass = p.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>();
        if (highPass != null && HighPassDefaults.TryGetValue(p.playerClientId, out float cutoff))
            highPass.cutoffFrequency = cutoff;

        if (SpreadDefaults.TryGetValue(p.playerClientId, out float spread))
            p.currentVoiceChatAudioSource.spread = spread;

        Plugin.Debug($"{Clock.Stamp()} [fx] {p.playerUsername} (#{p.playerClientId}): handed back to the base game");
    }

    // Moves each link's radio amount towards its distance target and applies the result.
    internal static void UpdateBlend(float dt)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = GetLocal();
        if (round == null || local == null || Links.Count == 0) return;

        PlayerControllerB listener = GetListener(local);
        if (listener == null) return;

        bool localDead = local.isPlayerDead;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !Links.TryGetValue(p.playerClientId, out Link link)) continue;
            if (p.currentVoiceChatAudioSource == null || p.currentVoiceChatIngameSettings == null
                || p.voicePlayerState == null) continue;

            float distance = Vector3.Distance(listener.transform.position, p.transform.position);
            link.Radio = SmoothRadio(link.Radio, TargetRadio(distance), dt);

            VoiceMode mode = Classify(link.Radio);
            if (mode != link.Mode)
            {
                Plugin.Debug($"{Clock.Stamp()} [route] {p.playerUsername} (#{p.playerClientId}): " +
                             $"{link.Mode} -> {mode} (dist={distance:F1}m, radio={link.Radio * 100f:F0}%)");
                link.Mode = mode;
            }

            // The occlusion cutoff is sampled only while the link was already applied as Spatial
            // and is still Spatial, so it holds the game's own muffling and never a cutoff this
            // code wrote.
            if (link.Applied == VoiceMode.Spatial && mode == VoiceMode.Spatial)
            {
                AudioLowPassFilter lowPass = p.currentVoiceChatAudioSource.GetComponent<AudioLowPassFilter>();
                if (lowPass != null) link.OcclusionCutoff = lowPass.cutoffFrequency;
            }

            // Blend is applied every frame because the radio amount moves; Spatial and Walkie are
            // applied only when the mode changes, and Walkie is checked for drift in between.
            if (mode == VoiceMode.Blend || mode != link.Applied)
                Apply(p, link, localDead);
            else if (mode == VoiceMode.Walkie)
                VerifyWalkie(p, link, localDead);
        }
    }

    // Puts the blend link's spatialBlend back right after the game's own write.
    internal static void ReapplyBlendAfterGame(PlayerVoiceIngameSettings settings)
    {
        // Quick exit, since this runs after every write the game makes to a voice setting.
        if (BlendTargets.Count == 0) return;
        if (!BlendTargets.TryGetValue(settings, out float blend)) return;

        AudioSource source = settings.voiceAudio;
        if (source != null) source.spatialBlend = blend;
    }

    // End-of-frame fix for blend links whose spatialBlend was rewritten since the last apply.
    internal static void ReassertBlendLate()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || Links.Count == 0) return;

        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !Links.TryGetValue(p.playerClientId, out Link link)) continue;
            // Only for links both classified and applied as Blend that have written a value; this
            // puts back a rewrite before the frame is heard.
            if (link.Mode != VoiceMode.Blend || link.Applied != VoiceMode.Blend || link.LastBlend < 0f) continue;

            AudioSource source = p.currentVoiceChatAudioSource;
            if (source != null && Mathf.Abs(source.spatialBlend - link.LastBlend) > 0.01f)
                source.spatialBlend = link.LastBlend;
        }
    }

    internal static void ApplyAll()
    {
        // Stamped before any early return, so Apply's rewrite check skips this whole frame.
        lastPostfixFrame = Time.frameCount;

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = GetLocal();
        if (round == null || local == null) return;

        bool localDead = local.isPlayerDead;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || !Links.TryGetValue(p.playerClientId, out Link link)) continue;
            if (p.currentVoiceChatAudioSource == null || p.currentVoiceChatIngameSettings == null
                || p.voicePlayerState == null) continue;

            Apply(p, link, localDead);
        }
    }

    // The filter settings for a radio amount: the high-pass rises towards the player's own cutoff,
    // the low-pass closes from the in-person cutoff towards the telephone band, and the resonance
    // builds up towards RadioQ.
    private static void RadioTargets(Link link, float highPassCutoff, float radio,
        out float highPassHz, out float lowPassHz, out float resonanceQ)
    {
        // Eased first, so the filters move slowly near 0 and 1; for example, radio 0.5 stays 0.5
        // and radio 0.25 becomes about 0.16.
        radio = Ease(radio);
        float effect = radio * RadioEffectStrength;
        float highPassShape = Mathf.Pow(effect, 0.6f);
        // Cubing keeps the resonance low until the end: effect 0.5 gives 0.125 of the way from Q 1
        // to RadioQ.
        float resonanceShape = effect * effect * effect;

        // The high-pass starts at 10 Hz (nothing cut) and rises towards the captured cutoff. A
        // power of 0.6 makes it arrive early, so effect 0.5 already gives about 0.66 of the way in
        // log frequency.
        highPassHz = Mathf.Clamp(LogLerp(10f, Mathf.Max(10f, highPassCutoff), highPassShape), 10f, 5000f);
        // The in-person cutoff opens towards 22000 Hz as radio rises, and then the effect pulls it
        // down towards 4000 Hz. With radio 1 and strength 1 this ends at 4000 Hz whatever the
        // occlusion was; with strength 0 it stays fully open.
        float open = LogLerp(link.OcclusionCutoff, OpenLowPass, radio);
        lowPassHz = Mathf.Clamp(LogLerp(open, RadioLowPass, effect), 300f, OpenLowPass);
        resonanceQ = Mathf.Clamp(Mathf.Lerp(1f, RadioQ, resonanceShape), 1f, 10f);
    }

    private static void ApplyRadioFilters(AudioLowPassFilter lowPass, AudioHighPassFilter highPass,
        OccludeAudio occlude, Link link, float highPassCutoff, float radio, bool gameMuffled = false)
    {
        RadioTargets(link, highPassCutoff, radio, out float highPassHz, out float lowPassHz, out float resonanceQ);

        lowPass.enabled = true;
        highPass.enabled = true;
        highPass.cutoffFrequency = highPassHz;
        occlude.overridingLowPass = true;
        // While the game muffles the voice (enemy), its own low-pass override value is left in
        // place; only the override flag is forced on.
        if (!gameMuffled) occlude.lowPassOverride = lowPassHz;
        lowPass.lowpassResonanceQ = resonanceQ;
    }

    // Checks that a full walkie link still has its filters and 2D voice, and re-applies them when
    // something else has changed them. A repeated tug of war over the filters pauses the re-apply.
    private static void VerifyWalkie(PlayerControllerB p, Link link, bool localDead)
    {
        AudioSource source = p.currentVoiceChatAudioSource;
        AudioLowPassFilter lowPass = source.GetComponent<AudioLowPassFilter>();
        AudioHighPassFilter highPass = source.GetComponent<AudioHighPassFilter>();
        OccludeAudio occlude = source.GetComponent<OccludeAudio>();
        if (lowPass == null || highPass == null || occlude == null) return;

        if (!HighPassDefaults.TryGetValue(p.playerClientId, out float highPassCutoff)) return;

        // A changed effect-strength setting forces a full apply, which also records the new
        // strength, instead of being reported as drift.
        if (Mathf.Abs(link.AppliedStrength - RadioEffectStrength) > 0.0001f)
        {
            Apply(p, link, localDead);
            return;
        }

        Fights.TryGetValue(p.playerClientId, out Fight fight);
        float now = Time.unscaledTime;
        // A default Fight (no entry) has PausedUntil 0, so a player never seen fighting is never
        // paused.
        bool paused = now < fight.PausedUntil;

        RadioTargets(link, highPassCutoff, 1f, out float highPassHz, out float lowPassHz, out float resonanceQ);
        bool muffled = p.voiceMuffledByEnemy;

        string drift = null;
        bool switchedBack = false;
        // Checks run in order and only the first mismatch is reported. The low-pass value is not
        // compared while muffled, because ApplyRadioFilters leaves it to the game then.
        if (!lowPass.enabled)
            drift = "low-pass filter was switched off";
        else if (!highPass.enabled)
            drift = "high-pass filter was switched off";
        else if (!occlude.overridingLowPass)
            drift = "low-pass override was released";
        else if (!muffled && Mathf.Abs(occlude.lowPassOverride - lowPassHz) > 1f)
            drift = $"low-pass target is {occlude.lowPassOverride:F0} Hz, expected {lowPassHz:F0}";
        else if (Mathf.Abs(lowPass.lowpassResonanceQ - resonanceQ) > 0.01f)
            drift = $"resonance is {lowPass.lowpassResonanceQ:F2}, expected {resonanceQ:F2}";
        else if (Mathf.Abs(highPass.cutoffFrequency - highPassHz) > 1f)
            drift = $"high-pass is {highPass.cutoffFrequency:F0} Hz, expected {highPassHz:F0}";
        else if (source.spatialBlend > 0.01f || !p.currentVoiceChatIngameSettings.set2D)
        {
            drift = "voice was switched back to in-person 3D";
            switchedBack = true;
        }

        if (drift == null) return;
        // A switch back to 3D is re-applied even during a pause and does not count towards the
        // fight limit, because a walkie link heard in 3D would be the wrong mode, not just a tint.
        if (paused && !switchedBack) return;

        if (!switchedBack)
        {
            // A fixed window, not a sliding one: the count restarts when more than FightWindow
            // seconds have passed since the window opened. The 7th rewrite inside 4 s starts a 30
            // s pause.
            if (now - fight.WindowStart > FightWindow)
            {
                fight.WindowStart = now;
                fight.Count = 0;
            }
            fight.Count++;
            if (fight.Count > FightLimit)
            {
                fight.Count = 0;
                fight.PausedUntil = now + FightPause;
                // Fight is a struct, so the changed copy must be stored back or the count and
                // pause would be lost.
                Fights[p.playerClientId] = fight;
                Plugin.Logger.LogWarning($"{Clock.Stamp()} [compat] the filters of {p.playerUsername}'s voice keep " +
                                         $"being rewritten by something else ({drift}). Not re-applying the radio " +
                                         $"filters for {FightPause:F0} s to avoid a tug of war.");
                return;
            }
            Fights[p.playerClientId] = fight;
        }

        driftCount++;
        // Logs the first 20 drifts and then every 100th, so a long fight cannot flood the log.
        if (driftCount <= 20 || driftCount % 100 == 0)
        {
            Plugin.Logger.LogWarning($"{Clock.Stamp()} [fx] {p.playerUsername} (#{p.playerClientId}): " +
                                     $"radio filters had drifted ({drift}); re-applied (#{driftCount})");
        }
        Apply(p, link, localDead);
    }

    /// <summary>
    /// Walkie volume is faded in by radio amount; with radio 0.5 and a walkie volume of 2, the
    /// volume is 1.5, times 0.8 if the local player is dead.
    /// </summary>
    private static float VoiceVolume(bool localDead, float radio) =>
        BaseVolume(localDead) * Mathf.Lerp(1f, Mathf.Max(0f, WalkieVolume), radio);

    // Applies the link's mode to the player's voice: in person (3D, game filters), walkie (2D,
    // full radio filters) or a blend of both by radio amount.
    private static void Apply(PlayerControllerB p, Link link, bool localDead)
    {
        AudioSource source = p.currentVoiceChatAudioSource;
        AudioLowPassFilter lowPass = source.GetComponent<AudioLowPassFilter>();
        AudioHighPassFilter highPass = source.GetComponent<AudioHighPassFilter>();
        OccludeAudio occlude = source.GetComponent<OccludeAudio>();

        // Captured on the first apply, before any write, so RestoreVanilla can put back the game's
        // value. Never refreshed while the lobby lasts; only ResetState clears it.
        if (!HighPassDefaults.TryGetValue(p.playerClientId, out float highPassCutoff))
        {
            highPassCutoff = highPass.cutoffFrequency;
            HighPassDefaults[p.playerClientId] = highPassCutoff;
        }
        // Same for spread. SpreadFor falls back to 0 until this exists.
        if (!SpreadDefaults.ContainsKey(p.playerClientId))
            SpreadDefaults[p.playerClientId] = source.spread;

        // Counts a blend link whose spatialBlend no longer matches the last applied value. Skipped
        // on the frame ApplyAll already ran, for 3 frames after a 2D/3D flip, and before the first
        // write (LastBlend -1), since a mismatch there comes from this code itself. The 0.05
        // margin ignores float noise.
        if (link.Mode == VoiceMode.Blend && link.LastBlend >= 0f && lastPostfixFrame != Time.frameCount
            && Time.frameCount - link.FlipFrame > 3 && Mathf.Abs(source.spatialBlend - link.LastBlend) > 0.05f)
        {
            blendResets++;
            if (!link.BlendResetLogged)
            {
                link.BlendResetLogged = true;
                Plugin.Debug($"{Clock.Stamp()} [blend] spatialBlend of {p.playerUsername} is rewritten every frame " +
                             $"by the game (expected {link.LastBlend:F2}, found {source.spatialBlend:F2}); " +
                             "it is put back right after the game's write");
            }
        }

        float radio = Mathf.Clamp01(link.Radio);
        link.AppliedStrength = RadioEffectStrength;

        bool walkie = link.Mode == VoiceMode.Walkie;
        // Marks the frame where set2D is about to change; the rewrite check waits more than 3
        // frames after this, so the flip is not counted as the game's write.
        if (p.currentVoiceChatIngameSettings.set2D != walkie) link.FlipFrame = Time.frameCount;

        source.bypassListenerEffects = false;
        source.bypassEffects = false;
        // Indexes playerVoiceMixers by client id without a bounds check, so every linked id must
        // be below the length of that array.
        source.outputAudioMixerGroup = SoundManager.Instance.playerVoiceMixers[p.playerClientId];
        p.voicePlayerState.Volume = VoiceVolume(localDead, radio);

        if (link.Mode == VoiceMode.Spatial)
        {
            lowPass.enabled = true;
            highPass.enabled = false;
            highPass.cutoffFrequency = highPassCutoff;
            // In person the game's override is used only while an enemy muffles the voice.
            occlude.overridingLowPass = p.voiceMuffledByEnemy;
            lowPass.lowpassResonanceQ = 1f;
            p.currentVoiceChatIngameSettings.set2D = false;
            source.spatialBlend = 1f;
            BlendTargets.Remove(p.currentVoiceChatIngameSettings);
            source.panStereo = 0f;
            source.spread = SpreadFor(p.playerClientId, 0f);
        }
        else if (link.Mode == VoiceMode.Walkie)
        {
            ApplyRadioFilters(lowPass, highPass, occlude, link, highPassCutoff, 1f, p.voiceMuffledByEnemy);
            p.currentVoiceChatIngameSettings.set2D = true;
            source.spatialBlend = 0f;
            BlendTargets.Remove(p.currentVoiceChatIngameSettings);
            source.panStereo = 0f;
            source.spread = SpreadFor(p.playerClientId, 1f);
        }
        else
        {
            ApplyRadioFilters(lowPass, highPass, occlude, link, highPassCutoff, radio, p.voiceMuffledByEnemy);
            p.currentVoiceChatIngameSettings.set2D = false;
            // The blend is 3D at radio 0 and 2D at radio 1, and the value is stored so the game's
            // rewrite can be undone.
            source.spatialBlend = 1f - radio;
            BlendTargets[p.currentVoiceChatIngameSettings] = source.spatialBlend;
            source.panStereo = 0f;
            source.spread = SpreadFor(p.playerClientId, radio);
        }

        if (link.Applied != link.Mode)
        {
            Plugin.Debug($"{Clock.Stamp()} [fx] {p.playerUsername} (#{p.playerClientId}): applied {link.Mode} | " +
                         $"low-pass on={lowPass.enabled} override={occlude.overridingLowPass}/{occlude.lowPassOverride:F0}Hz " +
                         $"Q={lowPass.lowpassResonanceQ:F1} | " +
                         $"high-pass on={highPass.enabled} {highPass.cutoffFrequency:F0}Hz | " +
                         $"blend={source.spatialBlend:F2} set2D={p.currentVoiceChatIngameSettings.set2D} " +
                         $"pan={source.panStereo:F2} vol={p.voicePlayerState.Volume:F2}");
        }

        // Recorded after every apply so ReassertBlendLate and the rewrite check compare against
        // what was actually written, not against the target.
        link.LastBlend = source.spatialBlend;
        link.Applied = link.Mode;
        // Clearing this on leaving Blend lets a later blend phase of the same link warn once more.
        if (link.Mode != VoiceMode.Blend) link.BlendResetLogged = false;
    }

    // Whether this source is the voice of a player who has a powered walkie.
    internal static bool IsVoiceOfWalkiePlayer(AudioSource source)
    {
        StartOfRound round = StartOfRound.Instance;
        if (source == null || round == null) return false;

        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            // Checks every player's walkie, linked or not, so this costs a walkie search per
            // match.
            if (p != null && p.currentVoiceChatAudioSource == source && HasActiveWalkie(p))
                return true;
        }
        return false;
    }
}
