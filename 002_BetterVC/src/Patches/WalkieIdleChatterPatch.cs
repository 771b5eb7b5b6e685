using HarmonyLib;
using UnityEngine;

namespace BetterVC.Patches;

/// <summary>
/// Scales the walkie-talkies' idle chatter by the idle chatter volume option,
/// after the game has set the clip's volume.
/// </summary>
[HarmonyPatch(typeof(WalkieTalkie), "SetWallAudioVolume")]
internal static class WalkieIdleChatterPatch
{
    [HarmonyPostfix]
    private static void Postfix(WalkieTalkie __instance)
    {
        var source = __instance.wallAudio;
        if (source == null)
        {
            return;
        }
        // This scales the game's own volume by the option, clamped to 0 through 1. It can only
        // lower the chatter.
        source.volume *= Mathf.Clamp01(Plugin.IdleChatterVolume.Value);
    }
}
