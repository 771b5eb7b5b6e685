using System;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// The geometry for the overlay, with no Unity runtime behind it, so it can be checked by itself.
    /// </summary>
    internal static class PosterOverlayMath
    {
        /// <summary>
        /// A poster's facing and its edges. The facing is the normal on the camera's side; of the two edges, the more upright one is the vertical edge, pointed up, and the other is the horizontal edge, pointed to the viewer's right.
        /// </summary>
        internal static void BuildQuad(Vector3 center, Vector3 edgeA, Vector3 edgeB, Vector3 cameraPosition, Vector3 worldUp,
            out Vector3 origin, out Vector3 uEdge, out Vector3 vEdge, out Vector3 facing)
        {
            var normal = Vector3.Cross(edgeA, edgeB).normalized;
            // The >= test picks the normal itself when the camera lies in the poster's plane.
            facing = Vector3.Dot(cameraPosition - center, normal) >= 0 ? normal : -normal;

            // On a tie, edgeB becomes the vertical edge.
            var aIsUp = Math.Abs(Vector3.Dot(edgeA.normalized, worldUp)) > Math.Abs(Vector3.Dot(edgeB.normalized, worldUp));
            vEdge = aIsUp ? edgeA : edgeB;
            uEdge = aIsUp ? edgeB : edgeA;
            if (Vector3.Dot(vEdge, worldUp) < 0) vEdge = -vEdge;

            // -facing points away from the viewer, so crossing up with it gives the viewer's right
            // in Unity's left-handed axes.
            var right = Vector3.Cross(worldUp, -facing).normalized;
            if (Vector3.Dot(uEdge, right) < 0) uEdge = -uEdge;

            // The origin is the lower-left corner as the viewer sees it, with the edges running
            // from there.
            origin = center - uEdge * 0.5f - vEdge * 0.5f;
        }

        /// <summary>
        /// Maps a UV through an orientation: 1 swaps u and v, 2 flips u, 4 flips v, combined up to 7.
        /// </summary>
        internal static void MapUv(int orientation, float u, float v, out float mappedU, out float mappedV)
        {
            // Only the low three bits count. The swap happens before the flips, so 3 swaps u and v
            // and then flips the new u.
            orientation &= 7;
            if ((orientation & 1) != 0) { var swap = u; u = v; v = swap; }
            if ((orientation & 2) != 0) u = 1f - u;
            if ((orientation & 4) != 0) v = 1f - v;
            mappedU = u;
            mappedV = v;
        }

        /// <summary>
        /// The grid lines along one axis as values from 0 to 1.
        /// </summary>
        internal static float[] GridValues(int segments)
        {
            // This gives segments + 1 values: 4 gives 0, 0.25, 0.5, 0.75 and 1.
            var values = new float[segments + 1];
            for (int i = 0; i <= segments; i++) values[i] = (float)i / segments;
            return values;
        }

        /// <summary>Which axis of a renderer is its depth, from its size alone: the smallest one, the earlier axis on ties.</summary>
        internal static int ThinAxis(Vector3 size)
        {
            if (size.x <= size.y && size.x <= size.z) return 0;
            return size.y <= size.z ? 1 : 2;
        }
    }
}
