// Stand-in for the Unity engine's audio: AudioSource, AudioClip, the low/high-pass filters, the
// AudioListener and AudioSettings. Plain: values are stored, nothing is heard; a source "plays"
// from Play until Stop, its output is its clip's samples (SetData) times its volume, and the
// one-shots it was given are kept in order.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public int samples { get; set; }
        public int channels { get; set; } = 1;
        public int frequency { get; set; } = 48000;

        private float[] data = new float[0];

        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length < offsetSamples + data.Length) System.Array.Resize(ref this.data, offsetSamples + data.Length);
            System.Array.Copy(data, 0, this.data, offsetSamples, data.Length);
            samples = this.data.Length / channels;
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = this.data.Length > 0 ? this.data[(offsetSamples + i) % this.data.Length] : 0f;
            return true;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool spatialize { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Every one-shot played on this source, with its volume scale, in order.</summary>
        public readonly List<(AudioClip Clip, float Volume)> oneShots = new List<(AudioClip, float)>();

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        public void Pause() => isPlaying = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale));

        /// <summary>What the source plays now: its clip's samples from the current time, times its volume; silence when stopped.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            System.Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || mute || clip == null) return;
            clip.GetData(samples, (int)(time * clip.frequency));
            for (int i = 0; i < samples.Length; i++) samples[i] *= volume;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : null;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
