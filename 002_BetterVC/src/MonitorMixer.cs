using System;
using UnityEngine;

namespace BetterVC;

/// <summary>
/// Sits on the scene's AudioListener while a player is monitored and adds whatever
/// is in MonitorBus to the mix, the same in both ears.
///
/// OnAudioFilterRead runs on Unity's audio thread, and adding to data puts the
/// preview over the game's own mix. If nothing has arrived there is nothing added.
/// </summary>
internal sealed class MonitorMixer : MonoBehaviour
{
    private float[] tmp = Array.Empty<float>();

    /// <summary>
    /// How many times the preview is turned up, set from the preview volume slider.
    /// </summary>
    internal static volatile float Gain = 3f;

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels < 1)
        {
            return;
        }

        // Got can be less than n, in which case the rest of the block keeps the game's mix with
        // nothing added.
        int n = data.Length / channels;
        if (tmp.Length < n)
        {
            tmp = new float[n];
        }

        int got = MonitorBus.Pop(tmp, n);

        // The gain is read once for the whole block, and tanh keeps the boosted
        // preview from clipping hard.
        float gain = Gain;
        for (int i = 0; i < got; i++)
        {
            // Tanh keeps each added sample between -1 and 1. At gain 3, an input of 0.5 gives
            // tanh(1.5), about 0.905.
            float added = (float)Math.Tanh(tmp[i] * gain);
            for (int ch = 0; ch < channels; ch++)
            {
                data[i * channels + ch] += added;
            }
        }
    }
}
