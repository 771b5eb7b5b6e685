/*
 * Calls PosterNet.Hook after each run of GameNetworkManager.Start.
 */
using HarmonyLib;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal static class PosterNetHooks
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void AfterGameNetworkManagerStart()
        {
            PosterNet.Hook();
        }
    }
}
