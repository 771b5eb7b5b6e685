using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    // Holds a sticking-out flashlight's beam inside the view by shortening the rotation that does
    // the sticking out.
    //
    // The beam is treated as a cone and the view as a rectangle, and the share of the cone's
    // cross-section that falls inside the view is measured.
    //
    // The rotation is scaled rather than its axis, because shortening it is what turning less by
    // hand does.
    internal static class BeamFrameLimiter
    {
        // The share of the unrotated beam's visible area that has to stay on screen.
        private const float MinVisibleFraction = 0.75f;
        private const int Slices = 40;
        private const int Iterations = 10;

        private const float DefaultSpotAngle = 60f;

        // A beam pointing behind or nearly across the camera counts as not visible.
        private const float MinForwardComponent = 0.05f;

        // Lights that are not spots fall back to a default cone.
        public static float SpotAngleOf(Light light)
        {
            if (light == null || light.type != LightType.Spot)
                return DefaultSpotAngle;
            return light.spotAngle;
        }

        public static float FindSafeScale(Camera camera, Quaternion deviation, Vector3 vanillaBeamDirection, float spotAngleDegrees)
        {
            var inverseCamera = Quaternion.Inverse(camera.transform.rotation);
            float halfTanY = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Measured on the plane one unit in front of the camera. With a 60° vertical FOV at
            // 16:9 this is about ±1.03 by ±0.58.
            float halfTanX = halfTanY * camera.aspect;
            // The half-angle is clamped to 1–80°, so the tangent stays finite. A 60° cone gives a
            // radius of about 0.577.
            float radius = Mathf.Tan(Mathf.Clamp(spotAngleDegrees * 0.5f, 1f, 80f) * Mathf.Deg2Rad);

            float VisibleAt(float scale)
            {
                // Slerp from identity scales the deviation's angle but keeps its axis.
                var rotation = Quaternion.Slerp(Quaternion.identity, deviation, scale);
                var inCamera = inverseCamera * (rotation * vanillaBeamDirection);
                return VisibleFraction(inCamera, halfTanX, halfTanY, radius);
            }

            // Measured against the unrotated beam's own fraction rather than a fixed one, since
            // that beam may already be partly off screen.
            float required = MinVisibleFraction * VisibleAt(0f);
            // 0.75 times the unrotated fraction is never above the unrotated fraction itself, so
            // scale 0 always passes and low is always a valid answer.
            if (VisibleAt(1f) >= required)
                return 1f;

            // Bisects for the largest scale that still keeps enough of the beam visible.
            float low = 0f, high = 1f;
            // Ten halvings pin the scale to within 1/1024.
            for (int i = 0; i < Iterations; i++)
            {
                float mid = (low + high) * 0.5f;
                if (VisibleAt(mid) >= required) low = mid;
                else high = mid;
            }
            return low;
        }

        private static float VisibleFraction(Vector3 direction, float halfTanX, float halfTanY, float radius)
        {
            // direction.z is the forward part in camera space. At or below it the projection would
            // blow up or flip.
            if (direction.z <= MinForwardComponent)
                return 0f;

            float ax = direction.x / direction.z;
            float ay = direction.y / direction.z;
            // Clipped horizontally first, so the slices only cover columns inside the view.
            float x0 = Mathf.Max(ax - radius, -halfTanX);
            float x1 = Mathf.Min(ax + radius, halfTanX);
            if (x1 <= x0)
                return 0f;

            // Divided by the cone's full cross-section, so a beam entirely inside the view reads
            // as 1.
            float dx = (x1 - x0) / Slices;
            float area = 0f;
            for (int i = 0; i < Slices; i++)
            {
                // Midpoint rule: t is the slice centre's offset from the cone's centre in radii,
                // and half is the circle's half-height there.
                float t = (x0 + (i + 0.5f) * dx - ax) / radius;
                float half = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                float y0 = Mathf.Max(ay - half, -halfTanY);
                float y1 = Mathf.Min(ay + half, halfTanY);
                if (y1 > y0)
                    area += (y1 - y0) * dx;
            }
            return area / (Mathf.PI * radius * radius);
        }
    }
}
