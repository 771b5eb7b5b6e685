using System;

namespace BetterVC;

/// <summary>
/// Noise suppression for one remote player's incoming voice, applied on the
/// machine that is listening, with an optional preview of that voice through
/// MonitorBus.
///
/// The suppression blends RNNoise's output over the voice, so with no
/// suppression asked for and no preview the voice is left exactly as Dissonance
/// produced it.
/// </summary>
internal sealed class SpeakerDenoiser
{
    private const int Rate = 48000;

    // Amounts at or below this count as no suppression.
    private const float UnchangedBelow = 0.001f;

    // Written on the game's thread from the settings sync, read on the Unity
    // audio thread.
    internal volatile float Amount;

    /// <summary>
    /// What to play to the preview while this player is being monitored, 0
    /// (nothing), 1 (the voice as configured) or 2 (the voice with no suppression).
    /// </summary>
    internal volatile int Monitor;

    /// <summary>
    /// Set if noise suppression could not be used, so the log says why. While it
    /// is set the stage passes the voice straight through rather than muting it.
    /// </summary>
    internal static volatile string Failure;

    /// <summary>
    /// The output device's sample rate, read on the game's thread. RNNoise is fixed
    /// at 48 kHz, so when the device runs at anything else the suppression is turned
    /// off.
    /// </summary>
    internal static int OutputRate;

    /// <summary>Is there audible suppression to apply, or a voice to monitor?</summary>
    internal bool Wanted => Amount > UnchangedBelow || Monitor != 0;

    /// <summary>
    /// The largest levels of this player's voice seen since the last call, for the
    /// sync loop to report: as decoded, and as written to the output.
    /// </summary>
    internal void TakePeaks(out float raw, out float world)
    {
        // The read and the reset are two separate steps, so a peak written by the audio thread
        // between them can be lost. These values are only used for the log.
        raw = peakRaw;
        world = peakOut;
        peakRaw = 0f;
        peakOut = 0f;
    }

    // Level trace, for reading off one player's voice in the log.
    private volatile float peakRaw;
    private volatile float peakOut;

    private readonly object gate = new();
    private readonly MonoDenoiseStream stream = new();
    private float[] gains = Array.Empty<float>();
    private float[] mono = Array.Empty<float>();
    private bool gainsValid;
    private bool streamActive;
    private bool destroyed;

    /// <summary>Frees the model's state and stops further processing.</summary>
    internal void Release()
    {
        lock (gate)
        {
            destroyed = true;
            stream.Release();
        }
    }

    // ---------------------------------------------------------------------
    // Called from the detour in DissonanceTapPatch, on the audio thread.

    /// <summary>Saves the incoming gains across Dissonance's filter chain.</summary>
    internal void Before(float[] data)
    {
        // This is cleared first, so After never uses gains from an earlier callback.
        gainsValid = false;

        if (!Wanted)
        {
            streamActive = false;
            return;
        }

        if (gains.Length != data.Length)
        {
            gains = new float[data.Length];
        }
        // The data buffer arrives holding per-sample gains. After multiplies the voice by them, so
        // the copy has to be taken before Dissonance's chain overwrites data.
        Array.Copy(data, gains, data.Length);
        gainsValid = true;
    }

    /// <summary>
    /// Replaces Dissonance's output with the denoised voice, or a mix of the
    /// denoised and the original voice, and feeds the preview.
    /// <paramref name="voice"/> is the decoded voice recorded by the Filter postfix.
    /// </summary>
    internal void After(float[] data, int channels, float[] voice)
    {
        if (!gainsValid || channels < 1 || destroyed)
        {
            return;
        }
        gainsValid = false;

        // There are n frames per block. For example, 2048 interleaved stereo samples give n = 1024
        // mono samples.
        int n = data.Length / channels;
        // If the voice buffer is too short or the block size changed, Dissonance's output is left
        // as it is.
        if (voice.Length < n || gains.Length != data.Length)
        {
            return;
        }

        // Read the two settings once, so the branch below cannot fork between the
        // decision to denoise a block and the writing of it.
        int monitor = Monitor;
        float amount = Amount;
        bool denoising = monitor != 2 && amount > UnchangedBelow && Failure == null;

        if (denoising && OutputRate != Rate)
        {
            // RNNoise works on frames of 48 kHz audio; at any other rate it would be
            // fed audio it was not made for, so suppression is turned off.
            Failure = $"the game's audio output is {OutputRate} Hz and noise suppression needs {Rate} Hz";
            denoising = false;
        }

        // Clearing streamActive means the next denoised block restarts the stream from silence,
        // rather than reading a stale delay line.
        if (monitor == 0 && !denoising)
        {
            streamActive = false;
            return;
        }

        // The mono buffer only grows, so after warm-up no memory is allocated on the audio thread.
        if (mono.Length < n)
        {
            mono = new float[n];
        }

        // The signal worked from is the decoded voice, not the output gains.
        float peakIn = 0f;
        for (int i = 0; i < n; i++)
        {
            mono[i] = voice[i];
            float magnitude = Math.Abs(voice[i]);
            if (magnitude > peakIn)
            {
                peakIn = magnitude;
            }
        }
        if (peakIn > peakRaw)
        {
            peakRaw = peakIn;
        }

        if (denoising)
        {
            // The lock keeps Release from freeing the native state while a frame is being
            // processed.
            lock (gate)
            {
                // Released while waiting for the lock: the state has been freed.
                if (destroyed)
                {
                    return;
                }

                // The stream starts afresh after any block that was not denoised.
                if (!streamActive)
                {
                    stream.Reset();
                    streamActive = true;
                }

                if (!stream.Process(mono, n, amount))
                {
                    // RNNoise could not be loaded or asked for. Pass the voice
                    // through untouched rather than leaving the player silent.
                    for (int i = 0; i < n; i++)
                    {
                        mono[i] = voice[i];
                    }
                    if (monitor == 0)
                    {
                        return;
                    }
                }
            }
        }
        else
        {
            streamActive = false;
        }

        if (monitor != 0)
        {
            MonitorBus.PushMono(mono, n);

            // While monitored the voice is heard only through the preview, so the
            // copy played in the world is silenced.
            Array.Clear(data, 0, data.Length);
            return;
        }

        float peakOut = 0f;
        for (int i = 0; i < n; i++)
        {
            int o = i * channels;
            for (int ch = 0; ch < channels; ch++)
            {
                // The voice is multiplied by Dissonance's saved gains, so distance and panning
                // still apply to the cleaned voice.
                float value = mono[i] * gains[o + ch];
                data[o + ch] = value;
                float magnitude = Math.Abs(value);
                if (magnitude > peakOut)
                {
                    peakOut = magnitude;
                }
            }
        }
        if (peakOut > this.peakOut)
        {
            this.peakOut = peakOut;
        }
    }
}
