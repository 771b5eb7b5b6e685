// Stand-in for the game's audio objects: SoundManager (the per-player voice sliders) and the voice
// objects of each player (PlayerVoiceIngameSettings, OccludeAudio). Plain values.
using Dissonance;
using Dissonance.Audio.Playback;
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;

    /// <summary>Each player's voice slider, by client id.</summary>
    public float[] playerVoiceVolumes = { 1f, 1f, 1f, 1f };

    private void Awake() => Instance = this;
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public VoicePlayerState _playerState;
    public VoicePlayback _playbackComponent;
    public AudioSource voiceAudio;
    public bool set2D;
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}
