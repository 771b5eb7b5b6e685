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

    // Starts a scan whenever the game's ping scan is performed.
    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    internal static class MeshGridScannerPatch
    {
        /// <summary>
        /// A prefix, so the scan starts before the game's own ping scan handler runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Before(HUDManager __instance)
        {
            MeshGridScanner.OnScanPressed(__instance);
        }
    }
}
