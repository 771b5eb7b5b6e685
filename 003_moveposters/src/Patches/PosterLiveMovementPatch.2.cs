/*
 * Makes a poster follow the build-mode ghost while it is being placed, and puts it back if
 * placement is cancelled. A postfix on EnterBuildMode stores, in static fields, which poster is
 * being placed and its starting position and rotation. The Update postfix then copies the ghost's
 * pose to that poster each frame. The CancelBuildMode postfix restores the saved pose when the
 * cancel came before placement, and it clears the state in every case. The Update step does
 * nothing until EnterBuildMode has stored an index, so these hooks pass state to each other in
 * that order.
 */
using HarmonyLib;
using moveposters.Patches;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class PosterLiveMovementPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("EnterBuildMode")]
        private static void AfterEnterBuildMode(
            ShipBuildModeManager __instance)
        {
            PlaceableShipObject placingObject =
                AccessTools.Field(
                        typeof(ShipBuildModeManager),
                        "placingObject")?
                    .GetValue(__instance)
                as PlaceableShipObject;

            if (placingObject == null)
            {
                return;
            }

            // Ids that are not posters leave the state untouched, so other furniture in build mode
            // never starts a live move.
            int unlockableId =
                placingObject.unlockableID;

            if (!PosterUnlockables.IsPosterId(
                    unlockableId))
            {
                return;
            }

            int posterIndex =
                PosterFeature.GetPosterIndexByUnlockableId(
                    unlockableId);

            if (posterIndex < 0)
            {
                return;
            }

            GameObject poster =
                PosterFeature.GetPoster(
                    posterIndex);

            if (poster == null)
            {
                return;
            }

            // The pose is saved only after the poster object is found, so a later restore always
            // pairs a real pose with this index.
            _activePosterIndex =
                posterIndex;

            _originalPosterPosition =
                poster.transform.position;

            _originalPosterRotation =
                poster.transform.rotation;

            _hasOriginalPosterTransform = true;

            // Indexes are zero-based, so index 0 is logged as Poster 1.
            Plugin.LogInfo(
                $"Started live movement for Poster " +
                $"{posterIndex + 1}. " +
                $"Original position=" +
                $"{_originalPosterPosition}, " +
                $"rotation=" +
                $"{_originalPosterRotation.eulerAngles}");
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void FollowPosterGhost(
            ShipBuildModeManager __instance)
        {
            if (!__instance.InBuildMode)
            {
                return;
            }

            if (_activePosterIndex < 0)
            {
                return;
            }

            PlaceableShipObject placingObject =
                AccessTools.Field(
                        typeof(ShipBuildModeManager),
                        "placingObject")?
                    .GetValue(__instance)
                as PlaceableShipObject;

            if (placingObject == null)
            {
                return;
            }

            // This only checks that some poster is being placed. The poster moved is the one whose
            // index was stored at EnterBuildMode.
            if (!PosterUnlockables.IsPosterId(
                    placingObject.unlockableID))
            {
                return;
            }

            Transform ghost =
                __instance.ghostObject;

            if (ghost == null)
            {
                return;
            }

            // Runs after the game's Update for this frame, so it copies the ghost pose as that
            // call left it.
            PosterFeature.SyncPosterToTransform(
                _activePosterIndex,
                ghost.transform.position,
                ghost.transform.rotation);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(ShipBuildModeManager.CancelBuildMode))]
        private static void AfterCancelBuildMode(
            ShipBuildModeManager __instance,
            bool cancelBeforePlacement)
        {
            if (_activePosterIndex < 0)
            {
                return;
            }

            // A cancel with cancelBeforePlacement false leaves the poster where it is. Either way,
            // the reset below ends the live move.
            if (cancelBeforePlacement &&
                _hasOriginalPosterTransform)
            {
                PosterFeature.SyncPosterToTransform(
                    _activePosterIndex,
                    _originalPosterPosition,
                    _originalPosterRotation);

                Plugin.LogInfo(
                    $"Cancelled Poster " +
                    $"{_activePosterIndex + 1} movement; " +
                    "restored original transform.");
            }

            _activePosterIndex = -1;
            _hasOriginalPosterTransform = false;
        }
        
        /// <summary>
        /// -1 marks that no poster is being moved. Any value of 0 or more is a poster index used
        /// with PosterFeature.
        /// </summary>
        private static int _activePosterIndex = -1;
        private static bool _hasOriginalPosterTransform;

        private static Vector3 _originalPosterPosition;
        private static Quaternion _originalPosterRotation;
    }
}
