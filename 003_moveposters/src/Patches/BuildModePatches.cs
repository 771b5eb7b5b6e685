/*
 * Logs each change of the ship's build-mode flag and, while build mode is on, logs every move or
 * turn of the first poster's shell. A Harmony postfix on ShipBuildModeManager.Update runs once per
 * frame. The static fields keep the previous flag and the last seen shell transform, so only
 * changes are logged.
 */
using HarmonyLib;

using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class BuildModePatches
    {
        private static bool _lastBuildModeState;
        private static Vector3 _lastPosition;
        private static Vector3 _lastRotation;

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void LogBuildModeState(
            ShipBuildModeManager __instance)
        {
            // Compared with last frame's value, so the message and the shell dump happen once per
            // transition rather than every frame.
            if (__instance.InBuildMode != _lastBuildModeState)
            {
                _lastBuildModeState =
                    __instance.InBuildMode;

                Plugin.LogInfo(
                    $"ShipBuildModeManager InBuildMode changed " +
                    $"to {__instance.InBuildMode}");

                if (PosterFeature.AllPosters.Count > 0)
                {
                    PosterFeature.LogTestShellTransform();
                }
            }

            // Shell tracking below runs only inside build mode and needs at least one registered
            // poster and an existing shell at index 0.
            if (!__instance.InBuildMode)
            {
                return;
            }

            var posters =
                PosterFeature.AllPosters;

            if (posters.Count == 0)
            {
                return;
            }

            GameObject shell =
                PosterFeature.GetShell(0);

            if (shell == null)
            {
                return;
            }

            Vector3 position =
                shell.transform.position;

            Vector3 rotation =
                shell.transform.rotation.eulerAngles;

            // Unity's Vector3 inequality is approximate, so movement below its small tolerance is
            // not logged.
            if (position != _lastPosition ||
                rotation != _lastRotation)
            {
                _lastPosition = position;
                _lastRotation = rotation;

                Plugin.LogInfo(
                    "TEST SHELL MOVED: " +
                    $"position={position}, " +
                    $"rotation={rotation}");
            }
        }
    }
}
