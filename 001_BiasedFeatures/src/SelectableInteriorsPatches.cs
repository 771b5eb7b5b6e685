/*
 * Forces the configured interior for one floor generation: the GenerateNewFloor prefix swaps the
 * current level's dungeonFlowTypes for a single entry naming the resolved RoundManager index, and
 * the finalizer puts the saved array back, even if generation throws. The Start postfixes on
 * MenuManager, RoundManager and StartOfRound refresh the dropdown options as installed interiors
 * become known. _original is the state the prefix hands to the finalizer.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures;

[HarmonyPatch]
internal static class SelectableInteriorsPatches
{
    private const int ChosenRarity = 300;

    private static IntWithRarity[]? _original;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MenuManager), "Start")]
    private static void MenuManagerStartPostfix() => SelectableInteriors.RefreshOptions();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RoundManager), "Start")]
    private static void RoundManagerStartPostfix(RoundManager __instance) => SelectableInteriors.RefreshOptions(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    private static void StartOfRoundStartPostfix() => SelectableInteriors.RefreshOptions();

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    private static void GenerateNewFloorPrefix(RoundManager __instance)
    {
        // Cleared first so that an array left over from an earlier call is never restored by the
        // finalizer.
        _original = null;

        var selected = SelectableInteriors.Selected;
        if (SelectableInteriors.IsGenerated(selected) || __instance.currentLevel == null) return;

        SelectableInteriors.RefreshOptions(__instance);
        if (!SelectableInteriors.TryResolve(__instance, selected, out var id, out var name))
        {
            BiasedFeatures.Logger.LogWarning($"Selected interior '{selected}' is not installed here, leaving the interior to the game.");
            return;
        }

        // Keep the level's own rarity array so the finalizer can restore it once the floor is generated.
        _original = __instance.currentLevel.dungeonFlowTypes;
        // A single-entry array makes the selected interior the only candidate.
        __instance.currentLevel.dungeonFlowTypes = [new(id, ChosenRarity)];
        BiasedFeatures.Logger.LogDebug($"Selectable interiors: forcing '{name}' on {__instance.currentLevel.PlanetName}.");
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    private static void GenerateNewFloorFinalizer(RoundManager __instance)
    {
        // Null means the prefix changed nothing, so the level's array is left as it is.
        if (_original is null) return;
        if (__instance.currentLevel != null) __instance.currentLevel.dungeonFlowTypes = _original;
        _original = null;
    }
}
