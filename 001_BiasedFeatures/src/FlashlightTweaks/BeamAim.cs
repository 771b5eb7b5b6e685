using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    // Re-aims the put-away flashlight's beam. At the game's own setting the beam is left as it is,
    // at 0.5 it is centred and points straight ahead, and other values scale the game's sideways
    // offset and angle up or down.
    internal static class BeamAim
    {
        public const float VanillaPosition = 0.65f;
        private const float SettingSmoothingSeconds = 0.15f;
        private const float MaxScale = 2f;

        private static bool _logged;
        private static float _position = VanillaPosition;
        private static int _advanceFrame = -1;

        private static float Setting => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightBeamPosition.Value);

        // Stays on while the smoothed position is still moving back to the game's own value.
        public static bool Enabled => Mathf.Abs(Setting - VanillaPosition) > 0.0001f || Mathf.Abs(_position - VanillaPosition) > 0.001f;

        // The extra turn, about the camera's up axis, and the sideways slide that carry the beam
        // from the game's own pose to the one the setting asks for. `vanillaPosition` and
        // `vanillaRotation` are the game's own for the bulb, so what is returned is applied on top.
        public static Quaternion Correction(Camera camera, Vector3 vanillaPosition, Quaternion vanillaRotation, out Vector3 slide)
        {
            slide = Vector3.zero;
            // Smoothed only once per frame, however many times this is called in it.
            if (_advanceFrame != Time.frameCount)
            {
                _advanceFrame = Time.frameCount;
                // Frame-rate independent easing. At 60 fps the weight is about 0.105 of the gap
                // per frame.
                float weight = 1f - Mathf.Exp(-Time.deltaTime / SettingSmoothingSeconds);
                _position = Mathf.Lerp(_position, Setting, weight);
            }

            var transform = camera.transform;
            var toLocal = Quaternion.Inverse(transform.rotation);
            var localFromCamera = toLocal * (vanillaPosition - transform.position);
            float sideOffset = localFromCamera.x;
            var localForward = toLocal * (vanillaRotation * Vector3.forward);
            // The beam's yaw in camera space, in degrees, positive to the right.
            float yaw = Mathf.Atan2(localForward.x, localForward.z) * Mathf.Rad2Deg;

            // Logged only the first time in a session.
            if (!_logged)
            {
                _logged = true;
                BiasedFeatures.Logger.LogDebug(
                    $"Put-away beam: source {localFromCamera.x:F3} m right, {localFromCamera.y:F3} m up, {localFromCamera.z:F3} m ahead of the camera, " +
                    $"aimed {yaw:F2} deg right " +
                    $"(the game's own beam is at setting {VanillaPosition}; 0.5 = centred and straight ahead).");
            }

            // +1 at the game's own setting, so that reproduces the game's own pose and leaves the
            // facing alone.
            float span = VanillaPosition - 0.5f;
            // span is 0.15. A setting of 0.5 gives scale 0 and scaleChange -1, which undoes the whole
            // offset and angle. A setting of 0.8 gives 2, which doubles them. A setting of 0 gives
            // -3.33, which is clamped to -2.
            float scale = Mathf.Abs(span) < 0.001f ? 1f : Mathf.Clamp((_position - 0.5f) / span, -MaxScale, MaxScale);
            float scaleChange = scale - 1f;
            slide = transform.right * (sideOffset * scaleChange);
            return Quaternion.AngleAxis(yaw * scaleChange, transform.up);
        }
    }
}
