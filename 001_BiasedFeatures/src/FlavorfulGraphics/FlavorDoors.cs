using System.Collections.Generic;
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Where the doors and entrances are, so the surface pass can tell them apart from the walls
    /// around them. A part counts as a door when it sits under a door lock or an entrance, when one
    /// of its parents (up to the dungeon tile or doorway) is named like a door, or when it is a
    /// small renderer right next to an entrance.
    /// </summary>
    internal static class FlavorDoors
    {
        /// <summary>Seconds between re-reading the scene's entrances.</summary>
        private const float RefreshInterval = 15f;

        /// <summary>
        /// 0 makes the next Refresh read the scene at once; Forget resets to this.
        /// </summary>
        private static float _nextLookup;

        public static void Forget()
        {
            _nextLookup = 0f;
        }

        public static void Refresh()
        {
            // Unscaled time, so the interval keeps running while the game is paused.
            if (Time.unscaledTime < _nextLookup)
            {
                return;
            }
            _nextLookup = Time.unscaledTime + RefreshInterval;
            // Rebuilt from scratch, so entrances that no longer exist drop out.
            Entrances.Clear();
            foreach (var entrance in UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
            {
                if (entrance != null)
                {
                    Entrances.Add(entrance.transform.position);
                }
            }
        }

        public static bool IsDoor(Component part)
        {
            if (part == null)
            {
                return false;
            }
            if (part.GetComponentInParent<DoorLock>() != null || part.GetComponentInParent<EntranceTeleport>() != null)
            {
                return true;
            }
            // The walk stops at the dungeon tile or doorway, so a tile's own name never marks all
            // its parts as doors.
            for (Transform current = part.transform; current != null; current = current.parent)
            {
                if (current.GetComponent<DunGen.Tile>() != null || current.GetComponent<DunGen.Doorway>() != null)
                {
                    break;
                }
                if (NamedLikeDoor(current.name))
                {
                    return true;
                }
            }
            if (part is Renderer renderer && Entrances.Count > 0)
            {
                Vector3 size = renderer.bounds.size;
                // Only renderers under 4.5 x 5 x 4.5 units count, within 2.2 units across and 3.5
                // units up or down of an entrance.
                if (size.x < 4.5f && size.y < 5f && size.z < 4.5f)
                {
                    return NearEntrance(renderer.bounds.center, 2.2f);
                }
            }
            return false;
        }

        private static bool NearEntrance(Vector3 point, float distance)
        {
            foreach (Vector3 entrance in Entrances)
            {
                // Horizontal distance and height are tested separately, giving a cylinder rather
                // than a sphere.
                var flat = new Vector3(point.x - entrance.x, 0f, point.z - entrance.z);
                if (flat.sqrMagnitude < distance * distance && Mathf.Abs(point.y - entrance.y) < 3.5f)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool NamedLikeDoor(string name)
        {
            string lower = name.ToLowerInvariant();
            // These words win even if "door" also appears, so "DoorFrameWall" and any "doorway"
            // are not doors.
            if (lower.Contains("block") || lower.Contains("wall") || lower.Contains("doorway"))
            {
                return false;
            }
            return lower.Contains("door") || lower.Contains("fireexit") || lower.Contains("fire exit");
        }

        /// <summary>
        /// Fill <paramref name="doors"/> with the bounds of the door colliders around
        /// <paramref name="area"/> (grown by two units on each side), plus a box at each entrance
        /// within three units of it.
        /// </summary>
        public static void Collect(Bounds area, List<Bounds> doors)
        {
            doors.Clear();
            // All layers, triggers included. Colliders beyond the buffer's 4096 are not seen.
            int count = Physics.OverlapBoxNonAlloc(area.center, area.extents + Vector3.one * 2f, Buffer,
                Quaternion.identity, -1, QueryTriggerInteraction.Collide);
            for (int index = 0; index < count; index++)
            {
                Collider collider = Buffer[index];
                // Clears the slot so the static buffer does not hold colliders between calls.
                Buffer[index] = null;
                if (collider == null)
                {
                    continue;
                }
                Vector3 size = collider.bounds.size;
                // Colliders over 6 x 7 x 6 units are taken as too large to be doors.
                if (size.x > 6f || size.y > 7f || size.z > 6f)
                {
                    continue;
                }
                if (IsDoor(collider))
                {
                    doors.Add(collider.bounds);
                }
            }
            foreach (Vector3 entrance in Entrances)
            {
                // A squared distance under 9 means within 3 units; it is 0 when the entrance is
                // inside the area.
                if (area.SqrDistance(entrance) < 9f)
                {
                    // A 3.6 x 4 x 3.6 box, centred 1.5 units above the entrance.
                    doors.Add(new Bounds(entrance + Vector3.up * 1.5f, new Vector3(3.6f, 4f, 3.6f)));
                }
            }
        }

        private static readonly Collider[] Buffer = new Collider[4096];
        private static readonly List<Vector3> Entrances = new List<Vector3>();
    }
}
