using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    // Aim correction for the put-away flashlight beam. The setting (clamped to 0..1)
    // scales the game's own sideways offset and aim of the beam:
    //  - 0.65: the game's own beam, unchanged.
    //  - 0.50: beam centred and pointing straight ahead.
    //  - further out: the offset and aim mirrored or exaggerated, up to MaxScale times
    //    the game's own either way.
    internal static class BeamAim
    {
        public const float VanillaPosition = 0.65f;

        // Time constant for easing towards a changed setting.
        private const float SettingSmoothingSeconds = 0.15f;

        // Caps the scale applied to the game's offset and aim.
        private const float MaxScale = 2f;

        private static bool _logged;

        // Eased towards the setting, advanced once per frame.
        private static float _position = VanillaPosition;
        private static int _advanceFrame = -1;
        private static float Setting => Mathf.Clamp01(Settings.FlashlightBeamPosition.Value);

        /// <summary>
        /// Stays on while the eased value is still returning to 0.65, so the beam glides back
        /// instead of snapping.
        /// </summary>
        public static bool Enabled => Mathf.Abs(Setting - VanillaPosition) > 0.0001f || Mathf.Abs(_position - VanillaPosition) > 0.001f;

        // Returns the extra rotation about the camera's up axis and, in slide, the extra
        // sideways shift that move the game's beam pose to the eased setting.
        public static Quaternion Correction(Camera camera, Vector3 vanillaPosition, Quaternion vanillaRotation,
            out Vector3 slide)
        {
            slide = Vector3.zero;
            // The eased value advances at most once per frame, however often this is called.
            if (_advanceFrame != Time.frameCount)
            {
                _advanceFrame = Time.frameCount;
                // The easing step doesn't depend on the frame rate: at 60 fps each frame closes
                // about 10.5% of the gap (1 - exp(-0.0167 / 0.15)), about 63% every 0.15 s.
                _position = Mathf.Lerp(_position, Setting, 1f - Mathf.Exp(-Time.deltaTime / SettingSmoothingSeconds));
            }
            Transform cameraTransform = camera.transform;
            Quaternion cameraRotation = cameraTransform.rotation;
            Quaternion inverseCamera = Quaternion.Inverse(cameraRotation);
            Vector3 vanillaFromCamera = inverseCamera * (vanillaPosition - cameraTransform.position);
            // Camera space: x is to the right, y up and z ahead.
            float lateral = vanillaFromCamera.x;

            // The beam's sideways offset and its yaw, both relative to the camera.
            Vector3 aheadFromCamera = inverseCamera * (vanillaRotation * Vector3.forward);
            // 0 when aimed straight ahead, positive when aimed to the right.
            float vanillaAngleDeg = Mathf.Atan2(aheadFromCamera.x, aheadFromCamera.z) * Mathf.Rad2Deg;

            if (!_logged)
            {
                _logged = true;
                Logger.LogDebug($"Put-away beam: source {lateral:F3} m right, {vanillaFromCamera.y:F3} m up, {vanillaFromCamera.z:F3} m ahead of the camera, aimed {vanillaAngleDeg:F2} deg right " +
                    $"(the game's own beam is at setting {VanillaPosition}; 0.5 = centred and straight ahead).");
            }

            // Scale 1 at the game's own setting, 0 at 0.5, capped at +-MaxScale.
            const float deviationAngleScale = VanillaPosition - 0.5f;
            float scale = Mathf.Abs(deviationAngleScale) < 0.001f
                ? 1f
                : Mathf.Clamp((_position - 0.5f) / deviationAngleScale, -MaxScale, MaxScale);
            // Both corrections use scale - 1 because they are added on top of the game's own pose,
            // giving scale times its offset and yaw; scale 0 moves the beam by -lateral, to the
            // centre.
            slide = cameraTransform.right * (lateral * (scale - 1f));
            return Quaternion.AngleAxis(vanillaAngleDeg * (scale - 1f), cameraTransform.up);
        }
    }

    // Limits how much of a beam deviation is applied, so that the beam's light cone
    // stays mostly on screen.
    internal static class BeamFrameLimiter
    {
        private const float MinVisibleFraction = 0.75f;

        // Slices for the visibility integral, bisection steps, the spot angle assumed
        // for lights that are not spots, and the smallest forward component counted.
        private const int Slices = 40;
        private const int Iterations = 10;
        private const float DefaultSpotAngle = 60f;
        private const float MinForwardComponent = 0.05f;

        // The light's spot angle, or DefaultSpotAngle for a missing or non-spot light.
        public static float SpotAngleOf(Light light)
            => light != null && light.type == LightType.Spot ? light.spotAngle : DefaultSpotAngle;

        // Largest fraction (0..1) of the deviation that keeps the beam's cone at least
        // MinVisibleFraction as visible on screen as without the deviation, found by
        // bisection.
        public static float FindSafeScale(Camera camera, Quaternion deviation,
            Vector3 vanillaBeamDirection, float spotAngleDegrees)
        {
            // Unity's fieldOfView is the vertical angle; the horizontal half extent follows from
            // the aspect ratio.
            float vfov = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfTanY = Mathf.Tan(vfov);
            float halfTanX = halfTanY * camera.aspect;
            Quaternion inverseCamera = Quaternion.Inverse(camera.transform.rotation);
            // The half angle is clamped to 1..80 degrees so the tangent stays finite; a 60 degree
            // spot gives a radius of tan 30°, about 0.577.
            float radius = Mathf.Tan(Mathf.Clamp(spotAngleDegrees * 0.5f, 1f, 80f) * Mathf.Deg2Rad);

            float VisibleAt(float scale)
            {
                Quaternion partial = Quaternion.Slerp(Quaternion.identity, deviation, scale);
                return VisibleFraction(inverseCamera * (partial * vanillaBeamDirection), halfTanX, halfTanY, radius);
            }

            // Measured against the undeviated beam, so a beam that already starts partly off
            // screen is not held to the whole screen.
            float required = MinVisibleFraction * VisibleAt(0f);
            // If the full deviation passes, no search is needed.
            if (VisibleAt(1f) >= required) return 1f;

            float low = 0f;
            float high = 1f;
            // Ten halvings narrow the bound to 1/1024; low always holds a scale that passed.
            for (int i = 0; i < Iterations; i++)
            {
                float middle = (low + high) * 0.5f;
                if (VisibleAt(middle) >= required) low = middle;
                else high = middle;
            }
            return low;
        }

        // Fraction of the beam cone's footprint (a circle of the given radius around the
        // ray's point on the view plane, in tangent units) that lies inside the view,
        // summed over vertical slices. Rays that are not ahead of the camera count as 0.
        private static float VisibleFraction(Vector3 direction, float halfTanX, float halfTanY, float radius)
        {
            // Also keeps the division below from using a tiny or negative z.
            if (direction.z <= MinForwardComponent) return 0f;
            // Projects the ray onto the plane one unit ahead of the camera, in the same tangent
            // units as halfTanX and halfTanY.
            float x0 = direction.x / direction.z;
            float y0 = direction.y / direction.z;

            // No horizontal overlap with the view at all.
            float minX = Mathf.Max(x0 - radius, -halfTanX);
            float maxX = Mathf.Min(x0 + radius, halfTanX);
            if (maxX <= minX) return 0f;

            float step = (maxX - minX) / Slices;
            float visible = 0f;
            for (int slice = 0; slice < Slices; slice++)
            {
                float x = minX + (slice + 0.5f) * step;
                float v = (x - x0) / radius;
                // Half the circle's height at this x; the clamp keeps rounding error out of the
                // square root.
                float half = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - v * v));
                float minY = Mathf.Max(y0 - half, -halfTanY);
                float maxY = Mathf.Min(y0 + half, halfTanY);
                if (maxY > minY) visible += (maxY - minY) * step;
            }

            // Visible area over the footprint's whole area, not over the whole screen.
            return visible / (Mathf.PI * radius * radius);
        }
    }
}
