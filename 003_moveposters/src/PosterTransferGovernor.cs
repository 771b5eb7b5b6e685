using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// The host's send rate for poster files, bounded by Content Transfer/TransferKBPerSecond, with
    /// the measurements the transfer log reports: acknowledged throughput, host frame time and
    /// acknowledgement round trip.
    /// </summary>
    internal static class PosterTransferGovernor
    {
        /// <summary>Smoothing weight of a new sample.</summary>
        private const float Smoothing = 0.1f;
        /// <summary>Acknowledged bytes are averaged over windows of this many seconds.</summary>
        private const float DeliveryWindow = 1f;

        private static long _deliveredBytes;
        private static float _windowSeconds;

        internal static float DeliveredKBps { get; private set; }
        internal static float FrameMilliseconds { get; private set; }
        internal static float RoundTripMilliseconds { get; private set; }

        internal static void Reset()
        {
            _deliveredBytes = 0;
            _windowSeconds = 0f;
            DeliveredKBps = 0f;
            FrameMilliseconds = 0f;
            RoundTripMilliseconds = 0f;
        }

        /// <summary>Bytes a downloader has acknowledged.</summary>
        internal static void NoteDelivered(long bytes)
        {
            _deliveredBytes += bytes;
        }

        /// <summary>Seconds between a chunk leaving and its acknowledgement arriving.</summary>
        internal static void NoteRoundTrip(float seconds)
        {
            float ms = seconds * 1000f;
            RoundTripMilliseconds = RoundTripMilliseconds <= 0f ? ms : Mathf.Lerp(RoundTripMilliseconds, ms, Smoothing);
        }

        /// <summary>The allowed send rate in KB/s for this frame of dt seconds.</summary>
        internal static float Rate(float dt)
        {
            float ms = dt * 1000f;
            FrameMilliseconds = FrameMilliseconds <= 0f ? ms : Mathf.Lerp(FrameMilliseconds, ms, Smoothing);

            _windowSeconds += dt;
            if (_windowSeconds >= DeliveryWindow)
            {
                DeliveredKBps = _deliveredBytes / 1024f / _windowSeconds;
                _deliveredBytes = 0;
                _windowSeconds = 0f;
            }

            return PosterConfig.TransferKBPerSecond != null ? PosterConfig.TransferKBPerSecond.Value : 10 * 1024;
        }
    }
}
