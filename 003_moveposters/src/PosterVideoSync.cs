using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    /// <summary>
    /// Keeps the video posters in step on every player. The host decides play, pause and seek and
    /// sends each change, plus a snapshot every few seconds against drift; a client follows the
    /// host's latest state, counting the time the message took from the host's clock.
    /// </summary>
    internal static class PosterVideoSync
    {
        private const int PosterCount = 4;
        /// <summary>Seconds between the host's drift-correction broadcasts.</summary>
        private const float BroadcastInterval = 5f;
        /// <summary>A client more than this many seconds off the host's time seeks back in step.</summary>
        private const double DriftSeconds = 0.5;

        /// <summary>Host: which videos the host has paused.</summary>
        private static readonly bool[] _paused = new bool[PosterCount];

        /// <summary>Client: the host's latest state per poster.</summary>
        private static readonly bool[] _hasState = new bool[PosterCount];
        private static readonly bool[] _statePaused = new bool[PosterCount];
        private static readonly double[] _stateMediaTime = new double[PosterCount];
        private static readonly double[] _stateServerTime = new double[PosterCount];

        private static float _nextBroadcast;

        internal static void Reset()
        {
            for (int i = 0; i < PosterCount; i++)
            {
                _paused[i] = false;
                _hasState[i] = false;
            }
            _nextBroadcast = 0f;
        }

        /// <summary>The poster's video player, or null when the poster shows a picture.</summary>
        internal static VideoPlayer GetVideo(int index)
        {
            GameObject poster = PosterFeature.GetPoster(index);
            return poster != null ? poster.GetComponent<VideoPlayer>() : null;
        }

        internal static bool IsPaused(int index)
        {
            if (index < 0 || index >= PosterCount)
            {
                return false;
            }
            return PosterNet.IsRemoteClient ? _hasState[index] && _statePaused[index] : _paused[index];
        }

        /// <summary>Host: play or pause a video for everyone.</summary>
        internal static void HostTogglePause(int index)
        {
            VideoPlayer video = GetVideo(index);
            if (!PosterNet.IsHost || video == null)
            {
                return;
            }
            _paused[index] = !_paused[index];
            if (_paused[index])
            {
                video.Pause();
            }
            else
            {
                video.Play();
            }
            Send(PosterNet.AllClients, index, video);
        }

        /// <summary>Host: move a video to a time, for everyone.</summary>
        internal static void HostSeek(int index, double seconds)
        {
            VideoPlayer video = GetVideo(index);
            if (!PosterNet.IsHost || video == null)
            {
                return;
            }
            video.time = System.Math.Max(0.0, seconds);
            Send(PosterNet.AllClients, index, video);
        }

        /// <summary>Host: the current state of every video, for a player who just joined.</summary>
        internal static void SendSnapshotsTo(ulong clientId)
        {
            for (int i = 0; i < PosterCount; i++)
            {
                VideoPlayer video = GetVideo(i);
                if (video != null)
                {
                    Send(clientId, i, video);
                }
            }
        }

        /// <summary>Client: the host's state for one video.</summary>
        internal static void OnStateReceived(byte index, bool paused, double mediaTime, double serverTime)
        {
            if (index >= PosterCount)
            {
                return;
            }
            _hasState[index] = true;
            _statePaused[index] = paused;
            _stateMediaTime[index] = mediaTime;
            _stateServerTime[index] = serverTime;
            Follow(index, true);
        }

        internal static void Tick(float dt)
        {
            if (PosterNet.IsHost)
            {
                for (int i = 0; i < PosterCount; i++)
                {
                    Hold(i);
                }
                if (Time.unscaledTime >= _nextBroadcast)
                {
                    _nextBroadcast = Time.unscaledTime + BroadcastInterval;
                    SendSnapshotsTo(PosterNet.AllClients);
                }
                return;
            }
            if (PosterNet.IsRemoteClient)
            {
                for (int i = 0; i < PosterCount; i++)
                {
                    Follow(i, false);
                }
            }
        }

        /// <summary>
        /// Host: a prepared video that the host has not paused keeps playing, also after it was
        /// stopped and prepared again for its sound.
        /// </summary>
        private static void Hold(int index)
        {
            VideoPlayer video = GetVideo(index);
            if (video == null || !video.isPrepared || PosterStorage.IsStored(index))
            {
                return;
            }
            if (!_paused[index] && !video.isPlaying)
            {
                video.Play();
            }
            else if (_paused[index] && video.isPlaying)
            {
                video.Pause();
            }
        }

        /// <summary>Client: bring one video to the host's state; seeks only past the drift limit unless forced.</summary>
        private static void Follow(int index, bool seek)
        {
            VideoPlayer video = GetVideo(index);
            if (!_hasState[index] || video == null || !video.isPrepared || PosterStorage.IsStored(index))
            {
                return;
            }
            double expected = _stateMediaTime[index];
            if (!_statePaused[index])
            {
                expected += System.Math.Max(0.0, ServerTime() - _stateServerTime[index]);
            }
            if (video.length > 0.0)
            {
                expected %= video.length;
            }
            if (_statePaused[index] && video.isPlaying)
            {
                video.Pause();
            }
            else if (!_statePaused[index] && !video.isPlaying)
            {
                video.Play();
            }
            if (seek || System.Math.Abs(video.time - expected) > DriftSeconds)
            {
                video.time = expected;
            }
            // Later frames measure drift only: the state stays as the host sent it.
        }

        private static void Send(ulong clientId, int index, VideoPlayer video)
        {
            PosterNet.HostSendVideoState(clientId, index, _paused[index], video.time, ServerTime());
        }

        private static double ServerTime()
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm != null ? nm.ServerTime.Time : Time.realtimeSinceStartupAsDouble;
        }
    }
}
