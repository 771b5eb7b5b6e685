/*
 * Calls InteriorLightFlicker.Tick once per frame from LateUpdate, after every Update has run.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BiasedFeatures.LightSources
{
    internal sealed class InteriorLightFlickerRunner : MonoBehaviour
    {
        private void LateUpdate() => InteriorLightFlicker.Tick();
    }
}
