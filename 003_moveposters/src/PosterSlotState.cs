using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Per-slot poster state; IsPublished marks that the values are set.
    /// </summary>
    internal struct PosterSlotState
    {
        /// <summary>
        /// Id of the network object for this slot's shell.
        /// </summary>
        public ulong ShellNetworkObjectId;
        public bool IsPublished;

        public Vector3 Position;
        public Quaternion Rotation;
        public float Scale;

        /// <summary>
        /// Pixel width and height of the poster image.
        /// </summary>
        public int SourceWidth;
        public int SourceHeight;

        /// <summary>
        /// Up/down tilt and lean of the poster in degrees.
        /// </summary>
        public float TiltX;
        public float TiltZ;

        /// <summary>
        /// The poster is in the ship's storage.
        /// </summary>
        public bool IsStored;
    }
}
