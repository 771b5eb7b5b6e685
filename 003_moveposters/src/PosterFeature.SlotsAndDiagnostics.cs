/*
 * Gives bounds-checked reads and writes on the per-poster Entries list, diagnostics that log
 * poster, build-mode and raycast state, and ApplyTiltToShell, which turns a shell by its
 * configured tilt. Each accessor checks the index against Entries first. On a bad index it returns
 * a neutral value or logs a warning; it never throws. ApplyTiltToShell changes the shell and then
 * calls SyncPosterToTransform and PublishSlotState, in that order. Log messages number posters
 * from 1, so Entries[0] shows as Poster 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    internal static partial class PosterFeature
    {
        /// <summary>
        /// An index outside Entries gives Vector2.zero, so a zero size can mean an empty source or
        /// a bad index. x is the source width in pixels and y the height.
        /// </summary>
        public static Vector2 GetSourceDimensionsPixels(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return Vector2.zero;

            PosterEntry entry = Entries[index];

            return new Vector2(
                entry.SourceWidthPixels,
                entry.SourceHeightPixels);
        }

        /// <summary>
        /// -1 marks an index outside Entries; any id stored by SetUnlockableId comes back
        /// unchanged.
        /// </summary>
        public static int GetUnlockableId(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return -1;

            return Entries[index].UnlockableId;
        }

        /// <summary>
        /// A bad index only logs a warning and stores nothing. The id itself is not checked, so a
        /// negative id, or one repeated across posters, is stored as given.
        /// </summary>
        public static void SetUnlockableId(
            int index,
            int unlockableId)
        {
            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot assign unlockable ID. " +
                    $"Invalid poster index: {index}");
                return;
            }

            Entries[index].UnlockableId = unlockableId;

            Plugin.LogInfo(
                $"Poster {index} assigned synthetic unlockable ID " +
                $"{unlockableId}");
        }

        /// <summary>
        /// A bad index logs a warning and stores nothing. Otherwise the shell replaces any earlier
        /// one for that entry; the earlier shell is not destroyed here.
        /// </summary>
        public static void SetShell(
            int index,
            GameObject shell)
        {
            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot assign shell. " +
                    $"Invalid poster index: {index}");
                return;
            }

            Entries[index].Shell = shell;

            Plugin.LogInfo(
                $"Poster {index} assigned shell: {shell.name}");
        }

        /// <summary>
        /// Writes one poster's components, colliders, root mesh and transform to the info log. It
        /// then writes the poster's source size and scale when the poster maps to a movable slot.
        /// </summary>
        private static void LogPosterDiagnostics(GameObject poster)
        {
            Component[] components =
                poster.GetComponents<Component>();

            foreach (Component component in components)
            {
                // GetComponents can return null entries for scripts whose class is missing, so
                // those are skipped instead of read.
                if (component == null)
                    continue;

                Plugin.LogInfo(
                    "  Component: " +
                    component.GetType().FullName);
            }

            // Passing true also lists colliders on inactive children. A collider under a disabled
            // object therefore still appears, and enabled shows only the collider's own flag.
            Collider[] colliders =
                poster.GetComponentsInChildren<Collider>(true);

            if (colliders.Length == 0)
            {
                Plugin.LogInfo("  Collider: NONE");
            }
            else
            {
                foreach (Collider collider in colliders)
                {
                    Plugin.LogInfo(
                        "  Collider: " +
                        collider.GetType().FullName +
                        $", enabled={collider.enabled}" +
                        $", isTrigger={collider.isTrigger}");
                }
            }

            // Only a MeshFilter on the poster object itself is checked; meshes on children report
            // NONE.
            MeshFilter meshFilter =
                poster.GetComponent<MeshFilter>();

            if (meshFilter != null &&
                meshFilter.sharedMesh != null)
            {
                Mesh mesh = meshFilter.sharedMesh;

                Plugin.LogInfo(
                    $"  Mesh: {mesh.name}" +
                    $", vertices={mesh.vertexCount}" +
                    $", boundsCenter={mesh.bounds.center}" +
                    $", boundsSize="
                    + $"{mesh.bounds.size}");
            }
            else
            {
                Plugin.LogInfo("  Mesh: NONE");
            }

            Transform t =
                poster.transform;

            Plugin.LogInfo(
                $"Position: {t.position}, " +
                $"Rotation: {t.rotation}, " +
                $"Forward: {t.forward}, " +
                $"Up: {t.up}, " +
                $"Right: {t.right}");

            // The geometry line is written only when the index runs from 0 to MovablePosterCount -
            // 1. Example: index 0 with a 1024x512 source and scale 1.5 logs 'Poster1 |
            // sourcePixels=1024x512 | scale=1.5x'.
            int posterIndex =
                GetPosterIndex(poster);

            if (posterIndex >= 0 &&
                posterIndex < MovablePosterCount)
            {
                Vector2 sourcePixels =
                    GetSourceDimensionsPixels(posterIndex);

                Plugin.LogInfo(
                    $"POSTER GEOMETRY CONFIG: " +
                    $"Poster{posterIndex + 1} | " +
                    $"sourcePixels=" +
                    $"{sourcePixels.x:0}x" +
                    $"{sourcePixels.y:0} | " +
                    $"scale=" +
                    $"{PosterConfig.GetScale(posterIndex):0.###}x");
            }
        }

        /// <summary>
        /// Reports the build-mode manager and, for each entry, the PlaceableShipObject under its
        /// shell: the object name, its layer, the placement collider's layer and tag, and the main
        /// mesh. A missing manager or an empty list stops the whole report. A missing shell or
        /// placeable only skips that poster, with a warning.
        /// </summary>
        public static void LogBuildModeState()
        {
            ShipBuildModeManager build =
                ShipBuildModeManager.Instance;

            if (build == null)
            {
                Plugin.LogWarning(
                    "ShipBuildModeManager.Instance is null.");
                return;
            }

            Plugin.LogInfo(
                "ShipBuildModeManager found: " +
                $"InBuildMode={build.InBuildMode}");

            if (Entries.Count == 0)
            {
                Plugin.LogWarning(
                    "No poster entries exist.");
                return;
            }

            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                {
                    Plugin.LogWarning(
                        $"Poster {i + 1} shell is null.");
                    continue;
                }

                PlaceableShipObject placeable =
                    shell.GetComponentInChildren<
                        PlaceableShipObject>();

                if (placeable == null)
                {
                    Plugin.LogWarning(
                        $"Poster {i + 1} shell has no " +
                        "PlaceableShipObject.");
                    continue;
                }

                Plugin.LogInfo(
                    $"Poster {i + 1} shell " +
                    "PlaceableShipObject: " +
                    $"{placeable.gameObject.name}");

                Plugin.LogInfo(
                    $"Poster {i + 1} shell layer=" +
                    $"{placeable.gameObject.layer}");

                // Collider layer and tag are logged only when a placement collider is set; without
                // one, neither line is written.
                if (placeable.placeObjectCollider != null)
                {
                    Plugin.LogInfo(
                        $"Poster {i + 1} shell collider layer=" +
                        $"{placeable.placeObjectCollider.gameObject.layer}");

                    Plugin.LogInfo(
                        $"Poster {i + 1} shell collider tag=" +
                        $"{placeable.placeObjectCollider.gameObject.tag}");
                }

                Plugin.LogInfo(
                    $"Poster {i + 1} shell mainMesh=" +
                    $"{(placeable.mainMesh?.gameObject.name ?? "NULL")}");

                Plugin.LogInfo(
                    $"Poster {i + 1} shell mainMesh.mesh=" +
                    $"{(placeable.mainMesh?.sharedMesh?.name ?? "NULL")}");
            }
        }

        /// <summary>
        /// Casts one ray from the local player's gameplay camera along its forward direction. For
        /// each shell, it logs what the ray hits within 4 units on that shell's placement collider
        /// layer. Misses are not logged, and shells without a PlaceableShipObject or placement
        /// collider are skipped silently.
        /// </summary>
        public static void TestShellRaycast()
        {
            if (Entries.Count == 0)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: no posters.");
                return;
            }

            GameNetcodeStuff.PlayerControllerB player =
                GameNetworkManager.Instance.localPlayerController;

            if (player == null)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: local player " +
                    "is null.");
                return;
            }

            Camera camera =
                player.gameplayCamera;

            if (camera == null)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: gameplay camera " +
                    "is null.");
                return;
            }

            // The ray is built once, before the loop, so every poster is probed from the same
            // camera pose.
            Ray ray =
                new Ray(
                    camera.transform.position,
                    camera.transform.forward);

            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                    continue;

                PlaceableShipObject placeable =
                    shell.GetComponentInChildren<
                        PlaceableShipObject>();

                if (placeable == null)
                    continue;

                Collider collider =
                    placeable.placeObjectCollider;

                if (collider == null)
                    continue;

                int previousLayer =
                    collider.gameObject.layer;

                // The mask holds only the collider's current layer, so the probe reports only hits
                // on that layer within 4 units.
                int tempPlaceableLayer =
                    1 << previousLayer;

                // Triggers are ignored and the nearest hit on the layer is reported, which may be
                // another object on that layer and not this poster's collider. Example: layer 8
                // gives the mask 256.
                bool hit =
                    Physics.Raycast(
                        ray,
                        out RaycastHit hitInfo,
                        4f,
                        tempPlaceableLayer,
                        QueryTriggerInteraction.Ignore);

                if (hit)
                {
                    Plugin.LogInfo(
                        $"POSTER {i + 1} TEST RAY HIT: " +
                        $"object=" +
                        $"{hitInfo.collider.gameObject.name}" +
                        ", tag=" +
                        $"{hitInfo.collider.gameObject.tag}" +
                        $", layer=" +
                        $"{hitInfo.collider.gameObject.layer}" +
                        $", distance=" +
                        $"{hitInfo.distance}");
                }
            }
        }

        /// <summary>
        /// Logs the world position, and the rotation as Euler angles in degrees, for each existing
        /// shell; entries without a shell are skipped without a warning.
        /// </summary>
        public static void LogTestShellTransform()
        {
            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                    continue;

                Plugin.LogInfo(
                    $"POSTER {i + 1} SHELL TRANSFORM: " +
                    $"position={shell.transform.position}" +
                    $", rotation="
                    + $"{shell.transform.rotation.eulerAngles}");
            }
        }

        /// <summary>
        /// Re-applies the configured tilt for one poster. An index outside Entries returns without
        /// a log; a missing shell logs a warning.
        /// </summary>
        public static void ApplyTiltToShell(int index)
        {
            if (index < 0 ||
                index >= Entries.Count)
                return;

            PosterEntry entry =
                Entries[index];

            if (entry.Shell == null)
            {
                Plugin.LogWarning(
                    $"Cannot apply tilt to Poster {index + 1}: " +
                    "shell does not exist.");
                return;
            }

            GameObject shell =
                entry.Shell;

            // eulerAngles.y is read once here and reused for the log, so the logged Y matches the
            // applied yaw.
            Vector3 currentEuler =
                shell.transform.eulerAngles;

            // Example: OriginalEuler (0, 90, 0), tilt X 10, tilt Z -5 and a current yaw of 180
            // give Euler(10, 180, -5). Applying again with the same tilts gives the same rotation.
            float finalX =
                entry.OriginalEuler.x +
                PosterConfig.GetTiltX(index);

            float finalZ =
                entry.OriginalEuler.z +
                PosterConfig.GetTiltZ(index);

            // The current yaw is kept, so a tilt change does not undo a build-mode rotation. Pitch
            // and roll are rebuilt from the stored original, so tilts never add up.
            shell.transform.rotation =
                Quaternion.Euler(
                    finalX,
                    currentEuler.y,
                    finalZ);

            // The picture copies the shell's new rotation directly. The published state then
            // carries the tilted rotation to clients.
            SyncPosterToTransform(
                index,
                shell.transform.position,
                shell.transform.rotation);

            Plugin.LogInfo(
                $"Applied live tilt to Poster {index + 1}: " +
                $"X={finalX:0.###}, " +
                $"Y={currentEuler.y:0.###}, " +
                $"Z={finalZ:0.###}");

            PublishSlotState(index);
        }
    }
}
