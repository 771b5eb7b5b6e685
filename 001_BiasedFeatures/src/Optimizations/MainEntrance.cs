using UnityEngine;

namespace BiasedFeatures.Optimizations
{
    /// <summary>
    /// Tells whether a point is near the main entrance or its entrance point. The entrance is looked up
    /// once and, while none is found, again every few seconds.
    /// </summary>
    internal static class MainEntrance
    {
        private const float SearchSeconds = 5;
        private static EntranceTeleport _teleport;
        private static float _nextSearch;

        public static bool Near(Vector3 point, float radius)
        {
            if (radius <= 0) return false;
            // Once an entrance is found, no search runs until it is destroyed, which Unity's null
            // check treats as null. Until then, at most one search runs every five seconds.
            if (_teleport == null && Time.unscaledTime >= _nextSearch)
            {
                _nextSearch = Time.unscaledTime + SearchSeconds;
                foreach (EntranceTeleport candidate in Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
                {
                    if (candidate != null && candidate.entranceId == 0 && !candidate.isEntranceToBuilding) { _teleport = candidate; break; }
                }
            }
            if (_teleport == null) return false;

            // Squared distances are compared, so a radius of 3 is compared as 9.
            float near = radius * radius;
            if ((point - _teleport.transform.position).sqrMagnitude < near) return true;
            return _teleport.entrancePoint != null && (point - _teleport.entrancePoint.position).sqrMagnitude < near;
        }
    }
}
