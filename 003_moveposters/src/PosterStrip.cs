using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// One run of the wall the overlay is drawn over: an origin, its two edges and the camera it is drawn for.
    /// </summary>
    internal struct PosterStrip
    {
        /// <summary>
        /// The origin is a corner, and U and V are the full edge vectors, so their lengths are
        /// world sizes.
        /// </summary>
        public Vector3 Origin;
        public Vector3 U;
        public Vector3 V;
        public Camera Camera;

        public float Width => U.magnitude;
        public float Height => V.magnitude;
    }
}
