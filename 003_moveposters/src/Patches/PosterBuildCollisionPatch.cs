/*
 * Keeps poster colliders out of the way while the ship's build mode is active and turns them back
 * on afterwards; it also holds a throttled diagnostic for wall placement. The collision postfix
 * runs after every ShipBuildModeManager.Update and walks PosterFeature.AllPosters, skipping null
 * and stored posters. In build mode it turns off each enabled collider of those posters, and
 * outside build mode it turns disabled ones back on. It acts only on colliders whose state differs
 * from the target, so each collider is switched and logged once per change of mode, not every
 * frame. The nested diagnostic class only reads manager state and writes to the log.
 */
using System.Collections.Generic;
using HarmonyLib;
using moveposters.Patches;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class PosterBuildCollisionPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void HandlePosterBuildCollision(
            ShipBuildModeManager __instance)
        {
            IReadOnlyList<GameObject> posters =
                PosterFeature.AllPosters;

            // While the list is empty, every frame returns here before any work.
            if (posters.Count == 0)
            {
                return;
            }

            foreach (GameObject poster in posters)
            {
                // A stored poster keeps its colliders off.
                if (poster == null || PosterStorage.IsStoredPoster(poster))
                {
                    continue;
                }

                // Passing true includes colliders on inactive children, so they are switched off
                // too and come back on when build mode ends.
                Collider[] colliders =
                    poster.GetComponentsInChildren<Collider>(
                        true);

                foreach (Collider collider in colliders)
                {
                    // The mode is read per collider, but nothing in this loop changes it, so all
                    // colliders in one frame follow the same branch.
                    if (__instance.InBuildMode)
                    {
                        if (!collider.enabled)
                        {
                            continue;
                        }

                        collider.enabled = false;

                        Plugin.LogInfo(
                            $"Disabled collider on " +
                            $"{poster.name}: " +
                            $"{collider.gameObject.name}");
                    }
                    else
                    {
                        // Outside build mode this turns back on every collider of a poster on the
                        // wall that is off, including any that were off before build mode began.
                        if (collider.enabled)
                        {
                            continue;
                        }

                        collider.enabled = true;

                        Plugin.LogInfo(
                            $"Re-enabled collider on " +
                            $"{poster.name}: " +
                            $"{collider.gameObject.name}");
                    }
                }
            }
        }
        
        /// <summary>
        /// Logs, at most twice per second in build mode, what a 4 m view ray hits on the manager's
        /// private placement mask. It also logs the placing object's wall settings and the
        /// manager's current BoxCollider. Its throttle field is separate from the ghost
        /// diagnostic's, so neither delays the other.
        /// </summary>
        [HarmonyPatch(typeof(ShipBuildModeManager))]
        internal static class WallPlacementDiagnostics
        {
            private static float _nextLogTime;

            [HarmonyPostfix]
            [HarmonyPatch("Update")]
            private static void DiagnoseWallPlacement(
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

                _nextLogTime = Time.time + 0.5f;

                var player =
                    GameNetworkManager.Instance
                        .localPlayerController;

                if (player == null ||
                    player.gameplayCamera == null)
                {
                    return;
                }

                var placingObject =
                    AccessTools.Field(
                            typeof(ShipBuildModeManager),
                            "placingObject")?
                        .GetValue(__instance)
                    as PlaceableShipObject;

                // If the field is missing or its value is null, the mask falls back to 0, which
                // matches no layer, so the raycast below reports hit=False.
                var mask =
                    (int)(AccessTools.Field(
                            typeof(ShipBuildModeManager),
                            "placementMask")?
                        .GetValue(__instance) ?? 0);

                // The as-cast leaves this null when the field holds another collider type, and
                // that log line is then skipped.
                var currentCollider =
                    AccessTools.Field(
                            typeof(ShipBuildModeManager),
                            "currentCollider")?
                        .GetValue(__instance)
                    as BoxCollider;

                Ray ray =
                    new Ray(
                        player.gameplayCamera.transform.position,
                        player.gameplayCamera.transform.forward);

                bool hit =
                    Physics.Raycast(
                        ray,
                        out RaycastHit raycast,
                        4f,
                        mask,
                        QueryTriggerInteraction.Ignore);

                Plugin.LogInfo(
                    "WALL DIAG: " +
                    $"mask={mask}, " +
                    $"hit={hit}");

                if (placingObject != null)
                {
                    Plugin.LogInfo(
                        "WALL DIAG placingObject=" +
                        $"{placingObject.gameObject.name}, " +
                        $"AllowPlacementOnWalls=" +
                        $"{placingObject.AllowPlacementOnWalls}, " +
                        $"overrideWallOffset=" +
                        $"{placingObject.overrideWallOffset}, " +
                        $"wallOffset=" +
                        $"{placingObject.wallOffset}");
                }

                if (currentCollider != null)
                {
                    Plugin.LogInfo(
                        "WALL DIAG currentCollider=" +
                        $"{currentCollider.gameObject.name}, " +
                        $"size={currentCollider.size}, " +
                        $"center={currentCollider.center}");
                }

                if (hit)
                {
                    // This is the angle between the hit surface normal and world up: about 0 for a
                    // floor, 90 for an upright wall and 180 for a ceiling. Anything at 45 or more,
                    // ceilings included, is logged as a wall candidate. A normal halfway between
                    // up and sideways gives exactly 45 and qualifies.
                    float angleFromUp =
                        Vector3.Angle(
                            raycast.normal,
                            Vector3.up);

                    Plugin.LogInfo(
                        "WALL DIAG HIT: " +
                        $"object={raycast.collider.gameObject.name}, " +
                        $"layer={raycast.collider.gameObject.layer}, " +
                        $"tag={raycast.collider.gameObject.tag}, " +
                        $"point={raycast.point}, " +
                        $"normal={raycast.normal}, " +
                        $"angleFromUp={angleFromUp}");

                    if (placingObject != null &&
                        angleFromUp >= 45f)
                    {
                        Plugin.LogInfo(
                            "WALL DIAG: This is a WALL candidate. " +
                            "AllowPlacementOnWalls=" +
                            $"{placingObject.AllowPlacementOnWalls}");
                    }
                }
            }
        }
    }
}
