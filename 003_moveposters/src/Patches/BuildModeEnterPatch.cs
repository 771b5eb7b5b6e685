/*
 * Logs what the local player's view would pick for building, just before the game's build mode
 * starts. It reads the manager's private placeable-object mask by reflection and casts a 10 m ray
 * from the gameplay camera along its forward direction. A hit logs the object and any
 * PlaceableShipObject on it, then stops. A miss falls through to two more probes: a direct ray at
 * the placement collider of the shell PosterFeature returns for index 0, and an overlap sphere
 * ahead of the camera. The prefix returns void and only writes to the log, so the original
 * EnterBuildMode still runs with its state untouched.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using moveposters.Patches;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class BuildModeEnterPatch
    {
        /// <summary>
        /// As a Harmony prefix this sees the manager before EnterBuildMode changes anything, so the
        /// logged InBuildMode is the state just before the call.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("EnterBuildMode")]
        private static void BeforeEnterBuildMode(
            ShipBuildModeManager __instance)
        {
            PlayerControllerB player =
                GameNetworkManager.Instance.localPlayerController;

            // Both null checks end the probe with a warning, since every ray below starts from
            // this player's camera.
            if (player == null)
            {
                Plugin.LogWarning(
                    "EnterBuildMode called, but local player is null.");

                return;
            }

            if (player.gameplayCamera == null)
            {
                Plugin.LogWarning(
                    "EnterBuildMode called, but gameplay camera is null.");

                return;
            }

            // AccessTools.Field also finds non-public fields. A null result means the type has no
            // field of that name, and the probe stops.
            FieldInfo maskField = AccessTools.Field(
                typeof(ShipBuildModeManager),
                "placeableShipObjectsMask");

            if (maskField == null)
            {
                Plugin.LogError(
                    "Could not find placeableShipObjectsMask field.");

                return;
            }

            int placeableMask =
                (int)maskField.GetValue(__instance);

            Ray ray = new Ray(
                player.gameplayCamera.transform.position,
                player.gameplayCamera.transform.forward);

            Plugin.LogInfo(
                "EnterBuildMode pressed. " +
                $"InBuildMode={__instance.InBuildMode}, " +
                $"mask={placeableMask}, " +
                $"camera={ray.origin}, " +
                $"forward={ray.direction}");

            // Trigger colliders are skipped, so only solid colliders on the placeable layers
            // count. The first hit within 10 m ends the method.
            if (Physics.Raycast(
                    ray,
                    out RaycastHit hit,
                    10f,
                    placeableMask,
                    QueryTriggerInteraction.Ignore))
            {
                Plugin.LogInfo(
                    "BUILD RAY HIT: " +
                    $"object={hit.collider.gameObject.name}, " +
                    $"tag={hit.collider.gameObject.tag}, " +
                    $"layer={hit.collider.gameObject.layer}, " +
                    $"distance={hit.distance}");

                // GetComponent looks only on the hit collider's own object, so a
                // PlaceableShipObject on a parent is logged as NULL.
                PlaceableShipObject placeable =
                    hit.collider.gameObject
                        .GetComponent<PlaceableShipObject>();

                Plugin.LogInfo(
                    "BUILD RAY PlaceableShipObject=" +
                    (placeable != null
                        ? placeable.gameObject.name
                        : "NULL"));

                return;
            }

            Plugin.LogInfo("BUILD RAY HIT NOTHING.");

            GameObject shell =
                PosterFeature.GetShell(0);

            if (shell != null)
            {
                PlaceableShipObject shellPlaceable =
                    shell.GetComponentInChildren<
                        PlaceableShipObject>();

                if (shellPlaceable != null &&
                    shellPlaceable.placeObjectCollider != null)
                {
                    Collider placeCollider =
                        shellPlaceable.placeObjectCollider;

                    // Aims at the centre of the collider's world-space bounds instead of along the
                    // view, to test whether that collider can be hit on this mask at all.
                    Vector3 target =
                        placeCollider.bounds.center;

                    Vector3 toTarget =
                        (target - ray.origin).normalized;

                    float distance =
                        Vector3.Distance(
                            ray.origin,
                            target);

                    Plugin.LogInfo(
                        "DIRECT SHELL TEST: " +
                        $"target={target}, " +
                        $"distance={distance}, " +
                        $"direction={toTarget}");

                    // The extra 0.5 m lets the ray reach past the bounds centre: for a target 2 m
                    // away it is cast 2.5 m. A miss means something else is hit first or the
                    // collider is not on the mask.
                    if (Physics.Raycast(
                            ray.origin,
                            toTarget,
                            out RaycastHit shellHit,
                            distance + 0.5f,
                            placeableMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        Plugin.LogInfo(
                            "DIRECT SHELL RAY HIT: " +
                            $"object={shellHit.collider.gameObject.name}, " +
                            $"tag={shellHit.collider.gameObject.tag}, " +
                            $"layer={shellHit.collider.gameObject.layer}, " +
                            $"distance={shellHit.distance}");
                    }
                    else
                    {
                        Plugin.LogError(
                            "DIRECT SHELL RAY MISSED THE SHELL!");
                    }
                }
            }

            // The sphere is centred 3 m along the view with a 3 m radius, so it spans from the
            // camera out to 6 m ahead. It lists every placeable-layer collider there, whether or
            // not the ray could reach it.
            Collider[] nearby =
                Physics.OverlapSphere(
                    ray.origin + ray.direction * 3f,
                    3f,
                    placeableMask,
                    QueryTriggerInteraction.Ignore);

            Plugin.LogInfo(
                $"Found {nearby.Length} layer-" +
                $"{26} colliders " +
                "within 3m of ray.");

            foreach (Collider collider in nearby)
            {
                Plugin.LogInfo(
                    "Nearby build collider: " +
                    $"object={collider.gameObject.name}, " +
                    $"tag={collider.gameObject.tag}, " +
                    $"layer={collider.gameObject.layer}, " +
                    $"position={collider.transform.position}");
            }
        }
    }
}
