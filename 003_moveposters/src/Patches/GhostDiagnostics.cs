/*
 * While build mode is active, logs the placement ghost's pose, whether the position can be
 * confirmed, the object being placed, and every collider and renderer under the ghost. It runs as
 * a postfix after each ShipBuildModeManager.Update, throttled by one static timestamp to at most
 * once every 0.25 s whatever the frame rate. It only reads state, with the private placingObject
 * field fetched by reflection.
 */
using HarmonyLib;
using moveposters.Patches;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class GhostDiagnostics
    {
        /// <summary>
        /// Static, so one throttle is shared by every manager instance. It starts at 0, so the
        /// first build-mode frame logs at once.
        /// </summary>
        private static float _nextLogTime;
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void DiagnoseGhost(
            ShipBuildModeManager __instance)
        {
            if (!__instance.InBuildMode)
            {
                return;
            }

            if (Time.time < _nextLogTime)
            {
                return;
            }

            // Example: a log at Time.time 10.0 blocks further logs until Time.time reaches 10.25.
            _nextLogTime =
                Time.time + 0.25f;

            // The null-conditional after AccessTools.Field and the as-cast leave this null if the
            // field is missing or holds no PlaceableShipObject, and the block below is then
            // skipped.
            var placingObject =
                AccessTools.Field(
                        typeof(ShipBuildModeManager),
                        "placingObject")?
                    .GetValue(__instance)
                    as PlaceableShipObject;

            // With no ghost object, the null-conditionals print empty values instead of throwing.
            Plugin.LogInfo(
                "GHOST DIAG: " +
                $"ghostPos=" +
                $"{__instance.ghostObject?.transform.position}, " +
                $"ghostRot=" +
                $"{__instance.ghostObject?.transform.eulerAngles}, " +
                $"CanConfirm=" +
                $"{__instance.CanConfirmPosition}");

            if (placingObject != null)
            {
                Plugin.LogInfo(
                    "GHOST DIAG: placingObject=" +
                    $"{placingObject.gameObject.name}, " +
                    $"placingPos=" +
                    $"{placingObject.transform.position}, " +
                    $"placingRot=" +
                    $"{placingObject.transform.eulerAngles}");
            }

            if (__instance.ghostObject != null)
            {
                // Passing true includes colliders on inactive children, so disabled parts of the
                // ghost are listed too.
                var colliders =
                    __instance.ghostObject
                        .GetComponentsInChildren<Collider>(true);

                foreach (Collider collider in colliders)
                {
                    Plugin.LogInfo(
                        "GHOST COLLIDER: " +
                        $"object={collider.gameObject.name}, " +
                        $"enabled={collider.enabled}, " +
                        $"layer={collider.gameObject.layer}, " +
                        $"trigger={collider.isTrigger}, " +
                        $"boundsCenter=" +
                        $"{collider.bounds.center}, " +
                        $"boundsSize=" +
                        $"{collider.bounds.size}");
                }

                var renderers =
                    __instance.ghostObject
                        .GetComponentsInChildren<Renderer>(true);

                foreach (Renderer renderer in renderers)
                {
                    Plugin.LogInfo(
                        "GHOST RENDERER: " +
                        $"object={renderer.gameObject.name}, " +
                        $"enabled={renderer.enabled}, " +
                        $"boundsCenter=" +
                        $"{renderer.bounds.center}, " +
                        $"boundsSize=" +
                        $"{renderer.bounds.size}");
                }
            }
        }
    }
}
