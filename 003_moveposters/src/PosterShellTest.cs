/*
 * Makes a shell look like a poster by pointing the shell's Cube child at the poster's own mesh
 * asset and materials, and copying whether the poster's renderer is enabled. Every check happens
 * before the first assignment, so a null argument, a missing component or a missing Cube child
 * only logs a warning and leaves the shell unchanged.
 */
using UnityEngine;

namespace moveposters
{
    internal static class PosterShellTest
    {
        public static void ApplyPosterVisual(
            GameObject shell,
            GameObject poster)
        {
            if (shell == null ||
                poster == null)
            {
                Plugin.LogWarning(
                    "Cannot apply poster visual: " +
                    "shell or poster is null.");

                return;
            }

            // These are read from the poster object itself, not from its children.
            MeshFilter posterFilter =
                poster.GetComponent<MeshFilter>();

            MeshRenderer posterRenderer =
                poster.GetComponent<MeshRenderer>();

            if (posterFilter == null ||
                posterRenderer == null)
            {
                Plugin.LogWarning(
                    $"Poster {poster.name} is missing " +
                    $"MeshFilter or MeshRenderer.");

                return;
            }

            // A plain name makes Transform.Find search only direct children, so a Cube nested
            // deeper is not found.
            Transform cubeTransform =
                shell.transform.Find("Cube");

            if (cubeTransform == null)
            {
                Plugin.LogWarning(
                    "Classic Painting shell has no Cube child.");

                return;
            }

            MeshFilter shellFilter =
                cubeTransform.GetComponent<MeshFilter>();

            MeshRenderer shellRenderer =
                cubeTransform.GetComponent<MeshRenderer>();

            if (shellFilter == null ||
                shellRenderer == null)
            {
                Plugin.LogWarning(
                    "Classic Painting Cube is missing " +
                    "MeshFilter or MeshRenderer.");

                return;
            }

            // IMPORTANT:
            // Do NOT assign posterFilter.mesh.
            // That would create an unnecessary mesh instance
            // and waste memory.
            //
            // Instead, reference the same underlying mesh asset.
            shellFilter.sharedMesh =
                posterFilter.sharedMesh;

            // Copy the exact material references.
            shellRenderer.sharedMaterials =
                posterRenderer.sharedMaterials;

            // Preserve whether the renderer should currently
            // be drawing anything at all.
            shellRenderer.enabled =
                posterRenderer.enabled;

            Plugin.LogInfo(
                $"Applied {poster.name} visual to shell.");

            // Logs the poster's mesh and material count, which the shell now shares.
            Plugin.LogInfo(
                $"  Mesh: " +
                $"{posterFilter.sharedMesh}");

            Plugin.LogInfo(
                $"  Material count: " +
                $"{posterRenderer.sharedMaterials.Length}");
        }
    }
}
