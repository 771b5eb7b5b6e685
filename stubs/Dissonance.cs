// Stand-in for Dissonance, the game's voice chat: the comms object, each player's voice state and
// playback. Plain values; no audio is captured or sent.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted { get; set; }
        public string LocalPlayerName { get; set; } = "local";
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();

        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }

    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        public float Volume { get; set; } = 1f;
        public bool IsLocallyMuted { get; set; }
        public bool IsConnected { get; set; } = true;
        public Audio.Playback.VoicePlayback Playback { get; set; }
    }
}

namespace Dissonance.Audio.Playback
{
    public class VoicePlayback : MonoBehaviour
    {
        public string PlayerName { get; set; }
    }

    /// <summary>Plays a voice's decoded samples from the audio thread. Plain: the voice is silence.</summary>
    public class SamplePlaybackComponent : MonoBehaviour
    {
        private float[] temp = new float[0];

        public void OnAudioFilterRead(float[] data, int channels)
        {
            if (temp.Length != data.Length) temp = new float[data.Length];
            Filter(data, temp, channels);
        }

        /// <summary>Reads the voice into temp and writes it, with its gains, into data.</summary>
        public bool Filter(float[] data, float[] temp, int channels)
        {
            System.Array.Clear(temp, 0, temp.Length);
            System.Array.Copy(temp, data, System.Math.Min(temp.Length, data.Length));
            return true;
        }
    }
}
