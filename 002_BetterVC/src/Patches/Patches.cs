using System;
using System.Collections.Generic;
using System.Reflection;
using BetterVC.Compatibility;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

using UN = Unity.Netcode;

namespace BetterVC.Patches;

// Runs after the game's voice effect update, last among postfixes, and applies this mod's routing
// on top of it.
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdatePlayerVoiceEffects))]
internal static class VoiceEffectsPatch
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        // Exceptions are kept out of the game's voice update, so a failure in this routing does
        // not break it.
        try
        {
            Routing.ResetIfNewLobby();
            Routing.Evaluate();
            Routing.Apply();
        }
        catch (Exception e)
        {
            Plugin.ReportFailure("Applying voice routing", e);
        }
    }
}

// While automatic transmission wants the walkie on, the game's own call that stops speaking is
// skipped, unless automatic transmission is making that call itself.
[HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.SetLocalClientSpeaking))]
internal static class WalkieSpeakPatch
{
    [HarmonyPrefix]
    private static bool Prefix(bool speaking)
    {
        // Returning false skips the game's method. Calls with speaking set to true always go
        // through.
        return speaking || !AutoTransmit.Wanted || AutoTransmit.Sending;
    }
}

// While automatic transmission is available and wanted, the walkie's button is ignored.
[HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.ItemActivate))]
internal static class WalkieButtonPatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // The button is skipped only when automatic transmission is both available and wanted.
        return !AutoTransmit.Available || !AutoTransmit.Wanted;
    }
}

// While Nearby Sounds is available, the game's own timing of the walkie audio sources is skipped.
[HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.TimeAllAudioSources))]
internal static class WalkieReplayPatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !NearbySounds.Available;
    }
}

// Lets the MoreScreams compatibility hold back a sound broadcast from a walkie. Patched only when
// the method exists.
[HarmonyPatch]
internal static class WalkieDeathToneHoldPatch
{
    private static MethodBase Method => AccessTools.Method(typeof(WalkieTalkie),
        nameof(WalkieTalkie.BroadcastSFXFromWalkieTalkie));

    /// <summary>
    /// When Prepare returns false, Harmony does not apply this patch class.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => Method != null;

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => Method;

    [HarmonyPrefix]
    private static bool Prefix(WalkieTalkie __instance, AudioClip sfx, int fromPlayerId)
    {
        // On an exception the game's broadcast still runs.
        try { return !MoreScreams.HoldBack(__instance, sfx, fromPlayerId); }
        catch (Exception e) { Plugin.ReportFailure("MoreScreams death tone", e); return true; }
    }
}

// While Nearby Sounds is available, it plays the walkie's one-shot sounds in place of the game.
[HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.TransmitOneShotAudio))]
internal static class WalkieOneShotPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(AudioSource audioSource, AudioClip clip, float vol)
    {
        if (!NearbySounds.Available) return true;
        try { NearbySounds.OneShot(audioSource, clip, vol); }
        catch (Exception e) { Plugin.ReportFailure("Nearby sounds (one-shot)", e); }
        // Even when OneShot throws, the game's own sound is skipped.
        return false;
    }
}

// Remembers, per player, whether the last transmission sound sent was the start or the end one,
// so that the same one is not sent twice in a row. The record is cleared whenever the round
// object changes.
internal static class TransmitSfx
{
    /// <summary>
    /// The key is the player id. The value is true when the last sound sent was the start sound.
    /// </summary>
    private static readonly Dictionary<int, bool> LastAnnounced = new();
    private static object lastRound;

    internal static void Forget(int playerId)
    {
        LastAnnounced.Remove(playerId);
    }

    internal static bool IsRepeat(int playerId, bool speaking)
    {
        // Comparing the round object by reference clears the record whenever a different round
        // instance appears.
        object round = StartOfRound.Instance;
        if (round != lastRound)
        {
            LastAnnounced.Clear();
            lastRound = round;
        }

        // A player's first sound is never a repeat.
        bool repeat = LastAnnounced.TryGetValue(playerId, out var last) && last == speaking;
        // The record is updated even for a repeat.
        LastAnnounced[playerId] = speaking;
        return repeat;
    }
}

/// <summary>
/// The start sound is skipped when the last one sent for this player was also a start sound.
/// </summary>
[HarmonyPatch(typeof(WalkieTalkie), "SendWalkieTalkieStartTransmissionSFX")]
internal static class WalkieStartSfxPatch
{
    [HarmonyPrefix]
    private static bool Prefix(int playerId)
    {
        return !TransmitSfx.IsRepeat(playerId, true);
    }
}

// The end sound is skipped when it repeats, and for a player who is dead.
[HarmonyPatch(typeof(WalkieTalkie), "SendWalkieTalkieEndTransmissionSFX")]
internal static class WalkieEndSfxPatch
{
    [HarmonyPrefix]
    private static bool Prefix(int playerId)
    {
        // This check runs first, so a dead player's end sound is still recorded as the last one
        // sent.
        if (TransmitSfx.IsRepeat(playerId, false)) return false;

        var round = StartOfRound.Instance;
        // Ids outside allPlayerScripts are not treated as dead, and their end sound is sent.
        if (round != null && playerId >= 0 && playerId < round.allPlayerScripts.Length)
        {
            PlayerControllerB player = round.allPlayerScripts[playerId];
            if (player != null && player.isPlayerDead) return false;
        }
        return true;
    }
}
