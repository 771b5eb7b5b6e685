/*
 * These Harmony hooks connect the game's walkie and voice methods to the plugin's router. The
 * power, equip, pocket, discard and player-connect postfixes mark routing dirty; connect also logs
 * the event and requests an auto-transmit burst. The UpdatePlayerVoiceEffects postfix resets for a
 * new lobby, then refreshes and applies routing. Other hooks filter the sources a walkie
 * re-broadcasts, skip stop-speaking calls while auto-transmit is wanted, and drop one-shot
 * transmissions when nearby sounds are off.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC.Patches
{
    [HarmonyPatch(typeof(WalkieTalkie), "SwitchWalkieTalkieOn")]
    internal static class WalkiePowerPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            VoiceRouter.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "EquipItem")]
    internal static class WalkieEquipPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            VoiceRouter.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "PocketItem")]
    internal static class WalkiePocketPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            VoiceRouter.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "DiscardItem")]
    internal static class WalkieDiscardPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            VoiceRouter.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    internal static class PlayerJoinPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerControllerB __instance)
        {
            VoiceDiag.Event($"player connected: {__instance.playerUsername} (#{__instance.playerClientId})");
            VoiceRouter.MarkDirty();
            AutoTransmit.RequestBurst();
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceIngameSettings), "LateUpdate")]
    internal static class VoiceIngameSettingsLateUpdatePatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerVoiceIngameSettings __instance)
        {
            VoiceRouter.ReapplyBlendAfterGame(__instance);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
    internal static class VoiceEffectsPatch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the method, so its routing is
        /// what remains. Exceptions are logged instead of propagating into the game's method.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            try
            {
                VoiceRouter.ResetIfNewLobby();
                VoiceRouter.Refresh();
                VoiceRouter.ApplyAll();
                VoiceRouter.MarkDirty();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Applying voice routing failed: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "GetAllAudioSourcesToReplay")]
    internal static class WalkieReplayPatch
    {
        [HarmonyPostfix]
        static void Postfix(List<AudioSource> ___audioSourcesToReplay)
        {
            if (___audioSourcesToReplay == null || ___audioSourcesToReplay.Count == 0)
            {
                return;
            }

            try
            {
                // At or below 0.001, nothing is re-broadcast. Otherwise only the sources that
                // IsVoiceOfWalkiePlayer flags are removed.
                if (Plugin.NearbySoundsVolume.Value <= 0.001f)
                {
                    ___audioSourcesToReplay.Clear();
                    return;
                }

                int removed = ___audioSourcesToReplay.RemoveAll(VoiceRouter.IsVoiceOfWalkiePlayer);
                if (removed > 0)
                {
                    Plugin.Debug($"{Clock.Stamp()} [overlap] kept {removed} voice source(s) out of the walkie re-broadcast");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Replay filter failed: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "SetLocalClientSpeaking")]
    internal static class WalkieSpeakPatch
    {
        [HarmonyPrefix]
        static bool Prefix(bool speaking)
        {
            // Returning false skips the original. A speaking-true call always runs, while a stop
            // call is skipped only when AutoTransmit is Wanted and not Sending.
            return speaking || !AutoTransmit.Wanted || AutoTransmit.Sending;
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "TransmitOneShotAudio")]
    internal static class WalkieOneShotPatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // This uses the same 0.001 threshold as the replay filter, so one-shot audio is
            // dropped exactly when the replay list is cleared.
            return Plugin.NearbySoundsVolume.Value > 0.001f;
        }
    }
}
