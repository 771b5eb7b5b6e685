using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace moveposters;

/// <summary>
/// Keeps the game's use-item input from firing while the control bar takes the click.
/// </summary>
internal static class PosterControlsPatches
{
    /// <summary>True when the use-item input could be patched.</summary>
    internal static bool Install(Harmony harmony)
    {
        try
        {
            var target = AccessTools.Method(typeof(PlayerControllerB), "ActivateItem_performed");
            if (target == null)
            {
                Plugin.LogWarning("[Poster controls] The use-item input was not found; the control bar is off.");
                return false;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(PosterControlsPatches), nameof(BeforeActivateItem)));
            return true;
        }
        catch (Exception e)
        {
            Plugin.LogWarning($"[Poster controls] The use-item input could not be patched; the control bar is off: {e.Message}");
            return false;
        }
    }

    private static bool BeforeActivateItem()
    {
        return !PosterControls.BlocksUseItem;
    }
}
