using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;
using Debug = UnityEngine.Debug;

namespace BiasedFeatures.MeshGridScanner
{
    // Runs the scanner's per-frame work.
    internal sealed class MeshGridScannerRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs after every Update of this frame, so Tick sees the frame's final state.
        /// </summary>
        private void LateUpdate()
        {
            MeshGridScanner.Tick();
        }
    }

    // Starts the scanner when the game's ping scan is performed; the scanner counts the presses itself.
    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    internal static class MeshGridScannerPatch
    {
        /// <summary>
        /// A prefix, so the scanner is running before the game's own ping scan handler runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Before(HUDManager __instance)
        {
            MeshGridScanner.EnsureStarted();
        }
    }
}
