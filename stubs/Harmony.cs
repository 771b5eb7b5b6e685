// Completes Lib.Harmony (the real package) with the one call the parts use that it lacks.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch that this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
