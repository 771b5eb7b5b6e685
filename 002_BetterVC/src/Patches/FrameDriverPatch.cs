/*
 * After every PlayerControllerB.Update call on any instance, this calls FrameDriver.Tick with a
 * label naming that hook.
 */
using HarmonyLib;

namespace BetterVC.Patches
{
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
    internal static class FrameDriverPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            FrameDriver.Tick("PlayerControllerB.Update");
        }
    }
}
