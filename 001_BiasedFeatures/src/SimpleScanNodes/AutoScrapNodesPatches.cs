/*
 * Connects AutoScrapNodes to HUDManager's scan cycle through postfixes. A scan ping records the
 * scan, new-node assignment reselects the node, each scan-node update redraws or hides the marker,
 * and disabling all scan elements resets it.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace BiasedFeatures.SimpleScanNodes
{
    // Hooks the scrap marker into the HUD's scan cycle; the game's own scan nodes are left as they are.
    [HarmonyPatch(typeof(HUDManager))]
    internal static class AutoScrapNodesPatches
    {
        /// <summary>
        /// Runs last so that the game's scanNodes is final before IsValid checks it.
        /// </summary>
        [HarmonyPatch("AssignNewNodes")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterAssignNewNodes(HUDManager __instance, PlayerControllerB playerScript) =>
            AutoScrapNodes.Collect(__instance, playerScript);

        [HarmonyPatch("PingScan_performed")]
        [HarmonyPostfix]
        private static void AfterPingScan(HUDManager __instance) =>
            AutoScrapNodes.OnScan(__instance);

        /// <summary>
        /// Runs last for the same reason, so Refresh sees the final scanNodes.
        /// </summary>
        [HarmonyPatch("UpdateScanNodes")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterUpdateScanNodes(HUDManager __instance, PlayerControllerB playerScript) =>
            AutoScrapNodes.Refresh(__instance, playerScript);

        [HarmonyPatch("DisableAllScanElements")]
        [HarmonyPostfix]
        private static void AfterDisableAllScanElements() => AutoScrapNodes.HideAll();
    }
}
