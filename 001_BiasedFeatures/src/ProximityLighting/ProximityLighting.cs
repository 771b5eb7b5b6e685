using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BiasedFeatures.ProximityLighting
{
    /// <summary>
    /// Optional darkness inside the facility.
    ///
    /// The players' night-vision lights are scaled down, and a global volume on an otherwise unused
    /// layer lowers the indirect diffuse lighting. That layer is added to the cameras being drawn, so
    /// only they pick up the volume. The indirect light eases in as the viewer (or the player being
    /// spectated) goes inside and back out again when they leave.
    ///
    /// Turning the setting off puts everything back.
    /// </summary>
    internal static class ProximityLighting
    {
        /// <summary>Nightvision multiplier for Partial night vision.</summary>
        private const float PartialNightVision = 0.3f;
        /// <summary>Indirect-light multiplier for Partial darkness.</summary>
        private const float PartialIndirect = 0.5f;

        private static GameObject _runner;
        private static bool _failed;
        /// <summary>
        /// Once set, no volume is tried again until restart. Restore does not clear it.
        /// </summary>
        private static bool _noLayer;

        // Original nightvision intensity per light.
        private static readonly Dictionary<Light, float> OriginalIntensity = new Dictionary<Light, float>();

        // The dedicated layer is kept set on these; the first value is what they had before.
        private static readonly Dictionary<HDAdditionalCameraData, int> OriginalMasks = new Dictionary<HDAdditionalCameraData, int>();
        private static GameObject _volumeObject;
        private static VolumeProfile _profile;
        private static IndirectLightingController _indirect;
        /// <summary>
        /// -1 means no layer has been chosen.
        /// </summary>
        private static int _layer = -1;
        private static float _nextCameraSweep;

        // The per-camera mask sweep is the heaviest work here, so it runs on a timer instead of every frame.
        private const float CameraSweepSeconds = 1f;
        /// <summary>
        /// Every 20 s the sweep also covers inactive cameras, which Camera.allCameras leaves out.
        /// </summary>
        private const float FullSweepSeconds = 20f;
        private static float _nextFullSweep;

        private enum Darkness
        {
            Full,
            Partial,
            Off
        }

        /// <summary>How far the viewer has gone into the facility, from 0 outside to 1 inside.</summary>
        private static float _inside;

        public static void Enable()
        {
            if (_runner != null)
            {
                return;
            }
            _runner = new GameObject("BiasedFeatures.ProximityLighting") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            // Late in the frame.
            _runner.AddComponent<ProximityLightingRunner>();
            BiasedFeatures.Logger.LogDebug("Proximity Lighting: runner created.");
        }

        public static void Disable()
        {
            // Lights and camera masks are put back before the runner is destroyed.
            Restore();
            if (_runner != null)
            {
                UnityEngine.Object.Destroy(_runner);
            }
            _runner = null;
        }

        internal static void Tick()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Run();
            }
            catch (Exception e)
            {
                _failed = true;
                BiasedFeatures.Logger.LogError($"Proximity Lighting failed and has been switched off until the game is restarted: {e}");
                // Restore runs so no dimmed light or changed mask is left behind. A failure inside
                // it is only logged.
                try
                {
                    Restore();
                }
                catch (Exception inner)
                {
                    BiasedFeatures.Logger.LogError($"Proximity Lighting could not clean up completely: {inner.Message}");
                }
            }
        }

        private static void Run()
        {
            BiasedConfig settings = BiasedFeatures.Settings;
            StartOfRound round = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB local = round != null ? round.localPlayerController : null;

            // In the menu or while loading, everything is put back every frame. With nothing
            // recorded this is little work.
            if (settings == null || round == null || local == null)
            {
                Restore();
                return;
            }

            // Any value other than Off or Partial, including null or an unknown word, counts as
            // Full.
            Darkness darkness = ParseDarkness(settings.ProximityDarkness.Value);
            // A dead viewer follows the spectated player's inside or outside state.
            GameNetcodeStuff.PlayerControllerB viewer = local.isPlayerDead && local.spectatedPlayerScript != null
                ? local.spectatedPlayerScript
                : local;
            // Moves between outside (0) and inside (1) over half a second.
            _inside = Mathf.MoveTowards(_inside, viewer.isInsideFactory ? 1f : 0f, Time.unscaledDeltaTime * 2f);

            // Runs before the Off check so that Off puts the night-vision lights back.
            ApplyPlayerLight(round, darkness);
            if (darkness == Darkness.Off)
            {
                if (_volumeObject != null)
                {
                    RestoreVolume();
                }
                return;
            }

            // Without a free layer, only the night-vision part applies.
            if (_noLayer || !EnsureVolume())
            {
                return;
            }

            // Full takes the indirect light away inside, Partial halves it; outside it stays at 1.
            float indirect = darkness == Darkness.Partial ? PartialIndirect : 0f;
            _indirect.active = true;
            // Partial with _inside at 0.5 gives Lerp(1, 0.5, 0.5) = 0.75.
            _indirect.indirectDiffuseLightingMultiplier.Override(Mathf.Lerp(1f, indirect, _inside));

            // The cameras being drawn are checked every second, every camera less often.
            if (Time.unscaledTime >= _nextCameraSweep)
            {
                _nextCameraSweep = Time.unscaledTime + CameraSweepSeconds;
                bool full = Time.unscaledTime >= _nextFullSweep;
                if (full)
                {
                    _nextFullSweep = Time.unscaledTime + FullSweepSeconds;
                }
                // Layer 30, for example, gives the mask bit 0x40000000.
                AssignCameras(round, local, 1 << _layer, full);
            }
        }

        // --- night vision --------------------------------------------------------------

        private static Darkness ParseDarkness(string value)
        {
            string normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(normalized, BiasedConfig.DarknessOff, StringComparison.OrdinalIgnoreCase))
            {
                return Darkness.Off;
            }
            if (string.Equals(normalized, BiasedConfig.DarknessPartial, StringComparison.OrdinalIgnoreCase))
            {
                return Darkness.Partial;
            }
            return Darkness.Full;
        }

        private static void ApplyPlayerLight(StartOfRound round, Darkness darkness)
        {
            float factor = darkness switch
            {
                Darkness.Partial => PartialNightVision,
                Darkness.Full => 0f,
                _ => 1f
            };

            foreach (GameNetcodeStuff.PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player.nightVision == null)
                {
                    continue;
                }
                Light light = player.nightVision;

                // Off gives exactly 1. Anything within 0.001 of 1 is also treated as the identity.
                if (factor >= 0.999f)
                {
                    // At 1 the multiplier is the identity: put back whatever we replaced.
                    if (OriginalIntensity.TryGetValue(light, out float original))
                    {
                        light.intensity = original;
                        OriginalIntensity.Remove(light);
                    }
                    continue;
                }

                if (!OriginalIntensity.TryGetValue(light, out float baseline))
                {
                    // The first value seen is kept so the light can be put back.
                    baseline = light.intensity;
                    OriginalIntensity[light] = baseline;
                }
                // Full gives 0 and switches the light off; Partial keeps 30%.
                light.intensity = baseline * factor;
            }
        }

        // --- darkness -------------------------------------------------------------------

        /// <summary>
        /// Creates the volume and its dedicated layer. Run from the per-frame tick, so it may throw
        /// while the scene is still loading; the next frame tries again.
        /// </summary>
        private static bool EnsureVolume()
        {
            if (_volumeObject != null && _profile != null)
            {
                return true;
            }

            // Every layer a scene volume sits on, active or not, counts as taken.
            int occupied = 0;
            foreach (Volume sceneVolume in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sceneVolume != null)
                {
                    occupied |= 1 << sceneVolume.gameObject.layer;
                }
            }

            _layer = -1;
            // Searched from 31 down to 16, so the highest free layer is taken and layers below 16
            // are never used.
            for (int layer = 31; layer >= 16; layer--)
            {
                if ((occupied & (1 << layer)) == 0)
                {
                    _layer = layer;
                    break;
                }
            }
            if (_layer < 0)
            {
                BiasedFeatures.Logger.LogWarning("Proximity Lighting: no free volume layer was found, so the indirect-light part of Darkness is unavailable.");
                _noLayer = true;
                return false;
            }

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.hideFlags = HideFlags.HideAndDontSave;
            // Parameters start without overrides; only the multiplier is overridden.
            _indirect = _profile.Add<IndirectLightingController>(false);
            // A multiplier of 1 leaves indirect light unchanged until Run sets the real value.
            _indirect.indirectDiffuseLightingMultiplier.Override(1f);

            _volumeObject = new GameObject("BiasedFeatures.ProximityLighting.Volume")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = _layer
            };
            UnityEngine.Object.DontDestroyOnLoad(_volumeObject);
            Volume volume = _volumeObject.AddComponent<Volume>();
            volume.isGlobal = true;
            // Global at priority 1000, so its multiplier takes precedence over lower-priority
            // volumes the same camera sees.
            volume.priority = 1000f;
            volume.weight = 1f;
            volume.sharedProfile = _profile;
            // Zeroed so the new layer reaches the cameras on this same tick, through a full sweep.
            _nextCameraSweep = 0f;
            _nextFullSweep = 0f;
            return true;
        }

        /// <summary>
        /// Sets the layer on the cameras. The full sweep also takes in inactive ones and ones that
        /// appear later.
        /// </summary>
        private static void AssignCameras(StartOfRound round, GameNetcodeStuff.PlayerControllerB local, int bit, bool full)
        {
            if (full)
            {
                foreach (HDAdditionalCameraData data in UnityEngine.Object.FindObjectsByType<HDAdditionalCameraData>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    AssignCamera(round, local, bit, data);
                }
                return;
            }

            // Camera.allCameras lists only enabled cameras.
            foreach (Camera camera in Camera.allCameras)
            {
                if (camera != null && camera.TryGetComponent(out HDAdditionalCameraData data))
                {
                    AssignCamera(round, local, bit, data);
                }
            }
        }

        /// <summary>
        /// The dedicated layer is added to the active, gameplay and spectate cameras and removed from
        /// every other camera; their masks are otherwise left untouched.
        /// </summary>
        private static void AssignCamera(StartOfRound round, GameNetcodeStuff.PlayerControllerB local, int bit, HDAdditionalCameraData data)
        {
            if (data == null)
            {
                return;
            }
            Camera camera = data.GetComponent<Camera>();
            bool drawn = camera != null && (camera == round.activeCamera || camera == local.gameplayCamera || camera == round.spectateCamera);
            int before = data.volumeLayerMask.value;
            // The mask is recorded the first time a camera is seen, before any change, so
            // RestoreVolume puts back the earlier value.
            if (!OriginalMasks.ContainsKey(data))
            {
                OriginalMasks[data] = before;
            }
            // Only the dedicated bit changes. With bit 0x40000000, mask 0x1 becomes 0x40000001 on
            // a drawn camera and stays 0x1 elsewhere.
            int after = drawn ? before | bit : before & ~bit;
            if (after != before)
            {
                data.volumeLayerMask = after;
            }
        }

        /// <summary>Puts back the cameras' original masks and retires the volume.</summary>
        private static void RestoreVolume()
        {
            foreach (KeyValuePair<HDAdditionalCameraData, int> entry in OriginalMasks)
            {
                // Cameras destroyed since then compare equal to null and are skipped.
                if (entry.Key != null)
                {
                    entry.Key.volumeLayerMask = entry.Value;
                }
            }
            OriginalMasks.Clear();
            if (_volumeObject != null)
            {
                UnityEngine.Object.Destroy(_volumeObject);
            }
            if (_profile != null)
            {
                UnityEngine.Object.Destroy(_profile);
            }
            _volumeObject = null;
            _profile = null;
            _indirect = null;
        }

        private static void Restore()
        {
            foreach (KeyValuePair<Light, float> entry in OriginalIntensity)
            {
                if (entry.Key != null)
                {
                    entry.Key.intensity = entry.Value;
                }
            }
            OriginalIntensity.Clear();
            RestoreVolume();
            // Reset so the next run fades in from outside.
            _inside = 0f;
        }
    }

    /// <summary>Runs late in the frame.</summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class ProximityLightingRunner : MonoBehaviour
    {
        private void LateUpdate() => ProximityLighting.Tick();
    }
}
