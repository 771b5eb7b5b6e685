using HarmonyLib;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Fits a poster's backplate flush against whatever wall it was placed on, so no gap is left
    /// between the wall and the back of the frame.
    /// </summary>
    internal static class PosterWallFit
    {
        internal const float PlacementBoxFactor = 0.285f;
        internal const float PlacementGap = 0.04f;

        /// <summary>
        /// Reflection fields are looked up only while a manager exists. If a lookup returns null,
        /// it is retried on every later call.
        /// </summary>
        private static System.Reflection.FieldInfo _placementMaskField;
        internal const float ContactMargin = 0.002f;
        internal const float EdgeMargin = 0.01f;
        private const float WallSearchDistance = 0.75f;
        private const float ProbeSkin = 0.05f;
        private const float MaxCorrection = 0.5f;
        /// <summary>
        /// These are fallbacks used when there is no manager or the field can't be read as an int.
        /// </summary>
        private const int VanillaPlacementMask = 2305;
        private static System.Reflection.FieldInfo _placementMaskAndBlockersField;
        private const int VanillaPlacementMaskAndBlockers = 134220033;

        internal static int GetPlacementMask()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            if (manager == null)
            {
                return VanillaPlacementMask;
            }

            if (_placementMaskField == null)
            {
                _placementMaskField = AccessTools.Field(typeof(ShipBuildModeManager), "placementMask");
            }

            object value = _placementMaskField?.GetValue(manager);
            return value is int mask ? mask : VanillaPlacementMask;
        }

        /// <summary>
        /// Half extent of a rotated box projected onto the given axis.
        /// </summary>
        internal static float ExtentAlong(Quaternion rotation, Vector3 normal, Vector3 halfExtents)
        {
            // Example: with identity rotation and halfExtents (0.5, 1, 0.1), a normal along right
            // gives 0.5. A normal midway between right and up gives 0.707*0.5 + 0.707*1 ≈ 1.06.
            return Mathf.Abs(Vector3.Dot(normal, rotation * Vector3.right)) * halfExtents.x
                 + Mathf.Abs(Vector3.Dot(normal, rotation * Vector3.up)) * halfExtents.y
                 + Mathf.Abs(Vector3.Dot(normal, rotation * Vector3.forward)) * halfExtents.z;
        }

        /// <summary>
        /// Largest push-in along normal any backplate corner needs to reach the wall plane. The
        /// bottom corners reach an extra "below" under the backplate.
        /// </summary>
        internal static float ContactDepth(Quaternion rotation, Vector3 wallNormal, float width, float height, float thickness, float backSign, float below = 0f)
        {
            // Starting at zero means a backplate fully in front of the wall gives depth 0, never a
            // negative value.
            float depth = 0f;
            for (int widthSign = -1; widthSign <= 1; widthSign += 2)
            {
                for (int heightSign = -1; heightSign <= 1; heightSign += 2)
                {
                    // depthSign 0 is the face plane; depthSign 1 is the plane thickness away, on
                    // the side given by backSign.
                    for (int depthSign = 0; depthSign <= 1; depthSign++)
                    {
                        float cornerHeight = heightSign > 0 ? height * 0.5f : -(height * 0.5f + below);
                        Vector3 corner = new Vector3(
                            widthSign * width * 0.5f,
                            cornerHeight,
                            depthSign * backSign * thickness);
                        // This is how far the corner lies behind the pivot along -wallNormal.
                        // Example: identity rotation, wallNormal (0,0,-1), thickness 0.02 and
                        // backSign 1 give sink 0.02 for the back corners.
                        float sink = -Vector3.Dot(wallNormal, rotation * corner);
                        if (sink > depth)
                        {
                            depth = sink;
                        }
                    }
                }
            }

            return depth;
        }

        /// <summary>
        /// Casts forward and backward along the poster's facing and returns the nearest
        /// wall-like surface hit head-on.
        /// </summary>
        internal static bool TryFindWall(Vector3 position, Quaternion rotation, out RaycastHit wall)
        {
            wall = default;

            int mask = PosterWallFit.GetPlacementMask();

            Vector3 forward = rotation * Vector3.forward;
            float best = float.MaxValue;
            // The wall may lie in front of or behind the pivot, so both directions are cast and
            // the nearer valid hit wins.
            for (int side = 0; side < 2; side++)
            {
                Vector3 direction = side == 0 ? forward : -forward;
                if (!Physics.Raycast(position, direction, out RaycastHit hit, WallSearchDistance, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (Vector3.Angle(hit.normal, Vector3.up) < 45f)
                {
                    continue; // floors and shallow slopes are not walls.
                }

                // 0.64 allows the ray to be up to about 50 degrees off the surface normal.
                if (Vector3.Dot(direction, -hit.normal) < 0.64f)
                {
                    continue; // the ray must hit the surface nearly head-on.
                }

                if (hit.distance < best)
                {
                    best = hit.distance;
                    wall = hit;
                }
            }

            // best stays at MaxValue only when neither ray produced a hit that passed both
            // filters.
            return best < float.MaxValue;
        }

        /// <summary>
        /// Returns the pose with its backplate flush to the wall plane it touches; false when
        /// there is no wall within reach or the fit would push the poster further than
        /// MaxCorrection from where it was targeted.
        /// </summary>
        internal static bool TryFit(Vector3 position, Quaternion rotation, float width, float height, float thickness, float backSign, out Vector3 fitted, float below = 0f)
        {
            fitted = position;
            if (!TryFindWall(position, rotation, out RaycastHit wall))
            {
                return false;
            }

            // ContactMargin leaves the back 0.002 in front of the wall plane instead of exactly on
            // it.
            float depth = ContactDepth(rotation, wall.normal, width, height, thickness, backSign, below) + ContactMargin;
            float current = Vector3.Dot(position - wall.point, wall.normal);
            // Example: depth 0.022 and current 0.1 give -0.078, pulling the poster toward the
            // wall. The move is along the wall normal only.
            float correction = depth - current;
            // Moves larger than 0.5 either way are rejected, and fitted is left at the original
            // position.
            if (Mathf.Abs(correction) > MaxCorrection)
            {
                return false;
            }

            fitted = position + wall.normal * correction;
            return true;
        }

        internal static int GetPlacementMaskAndBlockers()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            if (manager == null)
            {
                return VanillaPlacementMaskAndBlockers;
            }

            if (_placementMaskAndBlockersField == null)
            {
                _placementMaskAndBlockersField = AccessTools.Field(typeof(ShipBuildModeManager), "placementMaskAndBlockers");
            }

            object value = _placementMaskAndBlockersField?.GetValue(manager);
            return value is int mask ? mask : VanillaPlacementMaskAndBlockers;
        }

        /// <summary>
        /// Pushes the box away from geometry it overlaps along the right and up axes, up to three
        /// passes, so it stays clear of the surrounding surfaces.
        /// </summary>
        internal static Vector3 KeepInsideRoom(Vector3 center, Quaternion rotation, Vector3 right, Vector3 up, Vector3 halfExtents, int mask)
        {
            float halfWidth = ExtentAlong(rotation, right, halfExtents);
            float halfHeight = ExtentAlong(rotation, up, halfExtents);

            // At most three passes are made, so the result can still touch geometry when pushes
            // keep conflicting.
            for (int iteration = 0; iteration < 3; iteration++)
            {
                float pushLeft = PushNeeded(center, right, up, halfWidth, halfHeight, mask);
                float pushRight = PushNeeded(center, -right, up, halfWidth, halfHeight, mask);
                float pushDown = PushNeeded(center, up, right, halfHeight, halfWidth, mask);
                float pushUp = PushNeeded(center, -up, right, halfHeight, halfWidth, mask);
                if (pushLeft <= 0f && pushRight <= 0f && pushDown <= 0f && pushUp <= 0f)
                {
                    break;
                }

                // Pushes from opposite sides cancel each other. In a gap narrower than the box,
                // the net move is their difference.
                center += right * (pushRight - pushLeft) + up * (pushUp - pushDown);
            }

            return center;
        }

        private static float PushNeeded(Vector3 center, Vector3 direction, Vector3 sideAxis, float halfWidth, float halfHeight, int mask)
        {
            float needed = 0f;
            for (int side = -1; side <= 1; side++)
            {
                // Three parallel rays start at -0.8, 0 and +0.8 of the perpendicular half extent.
                // Each reaches ProbeSkin past the edge.
                if (Physics.Raycast(center + sideAxis * (side * halfHeight * 0.8f), direction, out RaycastHit hit, halfWidth + ProbeSkin, mask, QueryTriggerInteraction.Ignore))
                {
                    // Example: halfWidth 0.3 and a hit at 0.25 need 0.3 + 0.01 - 0.25 = 0.06. A
                    // hit beyond 0.31 needs no push.
                    needed = Mathf.Max(needed, halfWidth + EdgeMargin - hit.distance);
                }
            }

            return needed;
        }
    }
}
