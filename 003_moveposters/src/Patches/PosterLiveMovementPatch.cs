using HarmonyLib;
using System;
using UnityEngine;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal static class PosterLiveMovementPatch
    {
        /// <summary>
        /// -1 means no poster is being carried. Cancelling build mode resets it.
        /// </summary>
        private static int _activePosterIndex = -1;
        private static Mesh _ghostMesh;

        internal static int ActivePosterIndex => _activePosterIndex;

        [HarmonyPostfix]
        [HarmonyPatch("EnterBuildMode")]
        private static void AfterEnterBuildMode(ShipBuildModeManager __instance)
        {
            // Read by reflection; if the field is missing, the result is null and the method
            // returns.
            var placingObjectField = AccessTools.Field(typeof(ShipBuildModeManager), "placingObject");
            PlaceableShipObject placingObject = placingObjectField?.GetValue(__instance) as PlaceableShipObject;
            if (placingObject == null || !PosterUnlockables.IsPosterId(placingObject.unlockableID))
            {
                return;
            }

            int index = PosterFeature.GetPosterIndexByUnlockableId(placingObject.unlockableID);
            if (index >= 0)
            {
                _activePosterIndex = index;
                UseThickGhost(__instance, index);
            }
        }

        /// <summary>
        /// Swap the placement preview's mesh for one built from the poster itself,
        /// with a fixed depth and the poster's rail height, so the object being
        /// carried does not look flat against the walls.
        /// </summary>
        private static void UseThickGhost(ShipBuildModeManager manager, int posterIndex)
        {
            MeshFilter filter = manager.ghostObjectMesh;
            GameObject poster = PosterFeature.GetPoster(posterIndex);
            if (filter == null || poster == null)
            {
                return;
            }

            // Abs keeps a mirrored scale from inverting the depth, and the 0.0001 floor avoids
            // dividing by zero. For example, a z scale of 0.5 gives a local depth of 0.06 and a
            // world depth of 0.03.
            float scaleZ = Mathf.Max(0.0001f, Mathf.Abs(filter.transform.localScale.z));
            float scaleY = Mathf.Max(0.0001f, Mathf.Abs(filter.transform.localScale.y));

            // The body is sized from the poster's own bounds rather than from the
            // canvas, so what is being carried is the thing that will be placed.
            Mesh replacement = PosterBody.BuildGhostMesh(poster, 0.03f / scaleZ, PosterBody.RailHeightOf(poster) / scaleY);
            if (replacement == null)
            {
                return;
            }

            // The previous mesh is destroyed only after the new one is assigned, and only meshes
            // made here are destroyed, never the game's own ghost mesh.
            Mesh previous = _ghostMesh;
            filter.mesh = replacement;
            _ghostMesh = replacement;

            if (previous != null)
            {
                UnityEngine.Object.Destroy(previous);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CancelBuildMode")]
        private static void AfterCancelBuildMode()
        {
            // Only cancelling clears the index here.
            _activePosterIndex = -1;
        }
    }
}
