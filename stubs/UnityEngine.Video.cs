// Stand-in for the engine's video playback (UnityEngine.Video.VideoPlayer). Plain: no frames are
// decoded. Prepare completes at the end of the frame (raising prepareCompleted) with the frame size
// and length read from the MP4 file's header (first video track's tkhd, the movie's mvhd); a
// playing video's time advances with the frame time and loops.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace UnityEngine.Video
{
    /// <summary>
    /// A missing or unreadable file, or a URL that is not a local path, raises no errorReceived
    /// here and leaves size and length at 0, unlike Unity, which reports a source it cannot open
    /// through that event.
    /// </summary>
    public enum VideoSource { VideoClip, Url }

    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoClip : Object
    {
        public uint width { get; set; }
        public uint height { get; set; }
        public double length { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private readonly AudioSource[] targets = new AudioSource[8];
        private bool preparing;

        public VideoSource source { get; set; } = VideoSource.Url;
        public string url { get; set; }
        public VideoClip clip { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;
        public RenderTexture targetTexture { get; set; }
        public Material targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; } = 1;
        public float playbackSpeed { get; set; } = 1f;

        /// <summary>The video's frame size in pixels (0 until prepared).</summary>
        public uint width { get; set; }
        public uint height { get; set; }
        public double length { get; set; }
        public double time { get; set; }
        public long frame { get; set; } = -1;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;

        public VideoPlayer()
        {
            PlayerLoop.FrameEnded += OnFrameEnded;
        }

        public void Prepare()
        {
            if (!isPrepared) preparing = true;
        }

        public void Play()
        {
            if (!isPrepared)
            {
                preparing = true;
                playAfterPrepare = true;
                return;
            }
            if (isPlaying) return;
            isPlaying = true;
            started?.Invoke(this);
        }

        private bool playAfterPrepare;

        public void Pause()
        {
            isPlaying = false;
            playAfterPrepare = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            playAfterPrepare = false;
            time = 0;
            frame = -1;
        }

        /// <summary>Reads the size of the first video track and the movie's length from the file at url.</summary>
        private void ReadHeader()
        {
            // A file that cannot be read or parsed is passed over silently; errorReceived is never
            // raised, unlike Unity, which reports a failed source through that event.
            try
            {
                if (string.IsNullOrEmpty(url) || !File.Exists(url)) return;
                byte[] data = File.ReadAllBytes(url);
                WalkBoxes(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        private static uint U32(byte[] d, int at) => (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]);

        private bool WalkBoxes(byte[] d, int start, int end)
        {
            for (int at = start; at + 8 <= end;)
            {
                long size = U32(d, at);
                string type = Encoding.ASCII.GetString(d, at + 4, 4);
                int header = 8;
                if (size == 1) { size = (long)U32(d, at + 8) << 32 | U32(d, at + 12); header = 16; }
                else if (size == 0) size = end - at;
                if (size < header || at + size > end) return false;
                int body = at + header, stop = (int)(at + size);
                switch (type)
                {
                    case "moov":
                        if (WalkBoxes(d, body, stop)) return true;
                        break;
                    case "mvhd":
                        bool wide = d[body] == 1;
                        uint scale = U32(d, body + (wide ? 20 : 12));
                        double duration = wide ? ((ulong)U32(d, body + 24) << 32 | U32(d, body + 28)) : U32(d, body + 16);
                        if (scale > 0) length = duration / scale;
                        break;
                    case "trak":
                        if (IsVideoTrack(d, body, stop) && ReadTrackSize(d, body, stop)) return true;
                        break;
                }
                at = stop;
            }
            return false;
        }

        private static bool IsVideoTrack(byte[] d, int start, int end)
        {
            int at = Encoding.ASCII.GetString(d, start, end - start).IndexOf("hdlr", StringComparison.Ordinal);
            return at >= 4 && start + at + 16 <= end && Encoding.ASCII.GetString(d, start + at + 12, 4) == "vide";
        }

        private bool ReadTrackSize(byte[] d, int start, int end)
        {
            for (int at = start; at + 8 <= end;)
            {
                int size = (int)U32(d, at);
                if (size < 8 || at + size > end) return false;
                if (Encoding.ASCII.GetString(d, at + 4, 4) == "tkhd" && size >= 92)
                {
                    width = U32(d, at + size - 8) >> 16;
                    height = U32(d, at + size - 4) >> 16;
                    return true;
                }
                at += size;
            }
            return false;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => targets[trackIndex] = source;

        public AudioSource GetTargetAudioSource(ushort trackIndex) => targets[trackIndex];

        /// <summary>
        /// EnableAudioTrack, SetDirectAudioVolume and SetDirectAudioMute have empty bodies in this
        /// stub, unlike Unity, where they change what the track outputs.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }

        private void OnFrameEnded()
        {
            if (destroyed)
            {
                PlayerLoop.FrameEnded -= OnFrameEnded;
                return;
            }
            if (preparing)
            {
                preparing = false;
                isPrepared = true;
                ReadHeader();
                frame = 0;
                prepareCompleted?.Invoke(this);
                if (playAfterPrepare)
                {
                    playAfterPrepare = false;
                    Play();
                }
            }
            if (!isPlaying) return;
            time += Time.deltaTime * playbackSpeed;
            if (length > 0 && time >= length)
            {
                loopPointReached?.Invoke(this);
                if (isLooping) time %= length;
                else
                {
                    time = length;
                    isPlaying = false;
                }
            }
            // frame goes up by one per engine frame whatever the video's frame rate, unlike Unity,
            // where it is the index of the video frame currently shown.
            frame++;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
        }
    }
}
