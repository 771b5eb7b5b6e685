/*
 * Finishes a poster placement after the game places a ship object. It corrects a non-upright pose
 * on the host, moves the shell to its offset, syncs the visible poster to the shell, publishes the
 * slot state and saves the placement. Every PlaceShipObject overload on ShipBuildModeManager is
 * patched, and the postfix reads the arguments as a plain array so one method fits them all.
 * Objects that are not posters are ignored. On the host, a corrected pose is applied by calling
 * PlaceShipObject again, which runs this postfix a second time under a guard flag.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using moveposters.Patches;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class PosterPlacementPatch
    {
        /// <summary>
        /// True only during the corrective PlaceShipObject call, so the nested postfix does not try
        /// to correct the pose again and recurse.
        /// </summary>
        private static bool _healingPlacement;

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Harmony patches each method yielded here, so every instance method of that name,
            // public or not, gets the postfix.
            MethodInfo[] methods =
                typeof(ShipBuildModeManager)
                    .GetMethods(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method.Name != nameof(
                        ShipBuildModeManager.PlaceShipObject))
                {
                    continue;
                }

                Plugin.LogInfo(
                    $"Found PlaceShipObject overload: " +
                    $"{method}");

                yield return method;
            }
        }

        [HarmonyPostfix]
        private static void AfterPlaceShipObject(
            object[] __args)
        {
            if (__args == null)
            {
                return;
            }

            PlaceableShipObject placedObject = null;

            // The first PlaceableShipObject in argument order is taken as the placed object.
            foreach (object argument in __args)
            {
                if (argument is PlaceableShipObject posterPlaceable)
                {
                    placedObject = posterPlaceable;
                    break;
                }
            }

            if (placedObject == null)
            {
                Plugin.LogWarning(
                    "PlaceShipObject completed, but no " +
                    "PlaceableShipObject argument was found.");

                return;
            }

            int unlockableId =
                placedObject.unlockableID;

            if (!PosterUnlockables.IsPosterId(
                    unlockableId))
            {
                return;
            }

            if (PosterNet.IsHost &&
                !_healingPlacement &&
                ShipBuildModeManager.Instance != null)
            {
                int healedIndex =
                    PosterFeature.GetPosterIndexByUnlockableId(
                        unlockableId);

                if (healedIndex >= 0 &&
                    PosterFeature.TryGetHealedPlacement(
                        healedIndex,
                        out Vector3 healedPosition,
                        out Vector3 healedRotation))
                {
                    Plugin.LogWarning(
                        $"Poster {healedIndex + 1} was placed with a non-upright rotation; " +
                        $"correcting to {healedRotation}.");

                    _healingPlacement = true;

                    try
                    {
                        // This re-enters AfterPlaceShipObject. The false argument is the first
                        // bool there, so the nested pass skips the save step, and the outer pass
                        // then carries on with its own steps.
                        ShipBuildModeManager.Instance.PlaceShipObject(
                            healedPosition,
                            healedRotation,
                            placedObject,
                            false);
                    }
                    finally
                    {
                        // The finally block clears the flag even if the call throws, so later
                        // placements can still be corrected.
                        _healingPlacement = false;
                    }
                }
            }

            Plugin.LogInfo(
                "POSTER PLACED: " +
                $"id={unlockableId}, " +
                $"placeable={placedObject.gameObject.name}");

            AutoParentToShip parent =
                placedObject.parentObject;

            if (parent == null)
            {
                Plugin.LogError(
                    $"Poster id={unlockableId} has no " +
                    "AutoParentToShip.");

                return;
            }

            Plugin.LogInfo(
                "Before MoveToOffset: " +
                $"shellPosition=" +
                $"{parent.transform.position}, " +
                $"shellRotation=" +
                $"{parent.transform.eulerAngles}, " +
                $"positionOffset=" +
                $"{parent.positionOffset}, " +
                $"rotationOffset=" +
                $"{parent.rotationOffset}");

            // Called before the sync, so SyncPosterToShell reads the shell after MoveToOffset has
            // run.
            parent.MoveToOffset();

            int posterIndex =
                PosterFeature.GetPosterIndexByUnlockableId(
                    unlockableId);

            if (posterIndex >= 0)
            {
                PosterFeature.SyncPosterToShell(
                    posterIndex);

                PosterFeature.PublishSlotState(
                    posterIndex);

                Plugin.LogInfo(
                    $"Synced actual Poster " +
                    $"{posterIndex + 1} to placed shell.");

                // With no bool argument the save defaults to on. With one, the first bool decides,
                // so a call passing false does not save.
                bool unparent = true;
                foreach (object argument in __args)
                {
                    if (argument is bool value)
                    {
                        unparent = value;
                        break;
                    }
                }

                if (unparent)
                {
                    List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
                    // The id must be a valid index into the unlockables list. Only an unlockable
                    // flagged hasBeenMoved is saved, using its stored placed position and
                    // rotation.
                    if (unlockables != null && unlockableId >= 0 && unlockableId < unlockables.Count)
                    {
                        UnlockableItem unlockable = unlockables[unlockableId];
                        if (unlockable.hasBeenMoved)
                        {
                            PosterSaveData.SavePoster(posterIndex, unlockable.placedPosition, unlockable.placedRotation);
                        }
                    }
                }
            }

            Plugin.LogInfo(
                "After MoveToOffset: " +
                $"shellPosition=" +
                $"{parent.transform.position}, " +
                $"shellRotation=" +
                $"{parent.transform.eulerAngles}");
        }
    }
}
