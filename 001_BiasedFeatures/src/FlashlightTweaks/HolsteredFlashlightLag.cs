/*
 * Drives the local player's helmet light each frame from a hidden, persistent runner object,
 * blending a lagged rotation, the shared instability offset and a beam aim correction. Enable
 * creates the runner, Disable destroys it and puts the light back, and Tick runs from the runner's
 * LateUpdate. The first active frame only captures the light's local pose; later frames restore
 * it, read the unmodified rotation as target, follow it and write the combined result. The light
 * turning off, a different light transform, or a missing or dead player restores the captured
 * pose.
 */
using System.Text;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    /// <summary>
    /// Delays the helmet-mounted flashlight's pose toward its target and adds
    /// the shared instability offset and beam aim correction. The light's local
    /// pose is captured when the effect starts and restored every frame before
    /// the new offset is applied, late in the frame.
    /// </summary>
    internal static class HolsteredFlashlightLag
    {
        /// <summary>
        /// The runner also serves as the enabled flag, so Enable does nothing while it exists.
        /// </summary>
        private static GameObject _runner;
        private static bool _active;
        private static bool _loggedFirstTick;
        /// <summary>
        /// Nullable so the first Tick always logs the light state.
        /// </summary>
        private static bool? _lastHelmetLightEnabled;

        private static Transform _lightTransform;
        private static Vector3 _localPosition;
        private static Quaternion _localRotation;
        private static Quaternion _smoothed;

        public static void Enable()
        {
            if (_runner != null)
                return;

            _runner = new GameObject("BiasedFeatures.HolsteredFlashlightLag")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<HolsteredFlashlightLagRunner>();

            BiasedFeatures.Logger.LogDebug("Holstered flashlight lag: runner created.");
        }

        public static void Disable()
        {
            if (_runner != null)
                Object.Destroy(_runner);
            _runner = null;
            Restore();
        }

        internal static void Tick()
        {
            var player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead)
            {
                if (_active)
                    Restore();
                return;
            }

            if (!_loggedFirstTick)
            {
                _loggedFirstTick = true;
                BiasedFeatures.Logger.LogDebug("Holstered flashlight lag: running, local player found.");
            }

            var helmetLight = player.helmetLight;
            float strength = LagMath.Strength;

            bool lit = helmetLight != null && helmetLight.enabled;
            bool want = (strength > 0f || FlashlightInstability.Enabled || BeamAim.Enabled) && lit;

            if (_lastHelmetLightEnabled != lit)
            {
                _lastHelmetLightEnabled = lit;
                BiasedFeatures.Logger.LogDebug($"Helmet light enabled={lit}, delay strength={strength}, light={(helmetLight == null ? "none" : helmetLight.name)}");
            }

            // A different light transform means the captured pose belongs to the old one, so it is
            // restored before recapture below.
            if (_active && (!want || helmetLight.transform != _lightTransform))
                Restore();

            if (!want)
                return;

            var t = helmetLight.transform;
            if (!_active)
            {
                // The first frame only captures; changes begin next frame.
                _active = true;
                _lightTransform = t;
                _localPosition = t.localPosition;
                _localRotation = t.localRotation;
                _smoothed = t.rotation;
                BiasedFeatures.Logger.LogDebug($"Holstered flashlight lag started. Helmet light: {PathOf(t)}");
                return;
            }

            // Restore the captured local pose so the target is the unmodified one.
            t.localPosition = _localPosition;
            t.localRotation = _localRotation;
            var target = t.rotation;

            // Strength 1 gives a 0.5 s time constant; strength 0 returns the target, leaving only
            // the offsets.
            _smoothed = LagMath.Follow(_smoothed, target, strength * LagMath.MaxLagSeconds);

            var camera = player.gameplayCamera;
            var offset = Quaternion.identity;
            var positionOffset = Vector3.zero;
            // BeamAim gets the light position and unmodified rotation and also returns a position
            // shift.
            if (camera != null && BeamAim.Enabled)
                offset = BeamAim.Correction(camera, t.position, target, out positionOffset);

            // Beam correction, then instability, both world-space, applied over the lagged
            // rotation.
            var final = offset * FlashlightInstability.GetOffset(player) * _smoothed;

            if (camera != null)
            {
                var wanted = final * Quaternion.Inverse(target);
                // The frame check uses the target's forward and the light's spot angle.
                float scale = BeamFrameLimiter.FindSafeScale(camera, wanted, target * Vector3.forward, BeamFrameLimiter.SpotAngleOf(helmetLight));
                if (scale < 1f)
                {
                    // Folded into _smoothed so the follow continues from the limited pose.
                    final = Quaternion.Slerp(Quaternion.identity, wanted, scale) * target;
                    _smoothed = Quaternion.Slerp(target, _smoothed, scale);
                }
            }

            // Applied after the restore above, so the shift does not build up from frame to frame.
            t.position += positionOffset;
            t.rotation = final;
        }

        private static void Restore()
        {
            if (_lightTransform != null)
            {
                _lightTransform.localPosition = _localPosition;
                _lightTransform.localRotation = _localRotation;
            }
            _lightTransform = null;
            _active = false;
        }

        private static string PathOf(Transform transform)
        {
            // Builds a slash-separated path from the root; used only in the log.
            var result = new StringBuilder(transform.name);
            for (var p = transform.parent; p != null; p = p.parent)
                result.Insert(0, p.name + "/");
            return result.ToString();
        }
    }

    // Runs late so the offset is applied after the game has posed the light.
    [DefaultExecutionOrder(10000)]
    internal sealed class HolsteredFlashlightLagRunner : MonoBehaviour
    {
        /// <summary>
        /// Execution order 10000 makes this LateUpdate run after default-order scripts.
        /// </summary>
        private void LateUpdate() => HolsteredFlashlightLag.Tick();
    }
}
