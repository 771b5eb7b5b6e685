using System;

namespace BetterVC;

/// <summary>
/// A denoised copy of a mono voice that runs behind it by a fixed 10 ms (one
/// RNNoise frame), mixed with the equally delayed original by the suppression
/// amount. There is no allocation per frame.
/// </summary>
internal sealed class MonoDenoiseStream
{
    // RNNoise's model was trained on audio at this rate and its frame size is
    // fixed, so nothing else may be configured here.
    private const int Frame = 480;
    private const int Rate = 48000;

    /// <summary>
    /// The native state is created on the first Process call and freed by Release. After a Release
    /// the next Process would create it again.
    /// </summary>
    private IntPtr state = IntPtr.Zero;
    private readonly float[] inF = new float[Frame];
    private readonly float[] outF = new float[Frame];

    // Dry samples rest here for one frame, so they line up with the denoised
    // output they are mixed with.
    private readonly float[] dry = new float[Frame];

    // The denoised output, a two-frame ring written one frame ahead of where it
    // is read.
    private readonly float[] wet = new float[Frame * 2];
    private int fill;
    private int dryPos;
    private int wetRead;
    private int wetWrite;

    /// <summary>
    /// Discards everything in the queues, so a stream that has been idle starts
    /// again from silence.
    /// </summary>
    internal void Reset()
    {
        Array.Clear(dry, 0, Frame);
        Array.Clear(wet, 0, Frame * 2);
        fill = 0;
        dryPos = 0;
        wetRead = 0;
        // The write position starts one frame ahead of the read position. The first frame read is
        // silence, and that silence is the 10 ms delay that matches the dry path.
        wetWrite = Frame;
    }

    /// <summary>
    /// Frees RNNoise's state. Called when the player's playback component goes
    /// away or the denoisers are cleared.
    /// </summary>
    internal void Release()
    {
        if (state == IntPtr.Zero)
        {
            return;
        }

        try
        {
            RnnoiseNative.Dissonance_DestroyRnnoiseState(state);
        }
        catch (Exception)
        {
            // The plugin could not be reached; there is nothing more to free.
        }
        state = IntPtr.Zero;
    }

    /// <summary>
    /// Replaces each sample with a mix of the voice delayed by one frame and its
    /// denoised copy, weighted by <paramref name="amount"/>. <paramref name="buf"/>
    /// must hold mono audio and only the first <paramref name="n"/> samples of it are
    /// used. Returns false when RNNoise is not available, with <paramref name="buf"/>
    /// left untouched.
    /// </summary>
    internal bool Process(float[] buf, int n, float amount)
    {
        if (state == IntPtr.Zero)
        {
            try
            {
                state = RnnoiseNative.Dissonance_CreateRnnoiseState();
            }
            catch (Exception ex) when (ex is DllNotFoundException
                or EntryPointNotFoundException
                or BadImageFormatException)
            {
                SpeakerDenoiser.Failure = $"the game's RNNoise plugin could not be loaded ({ex.GetType().Name})";
                return false;
            }
            if (state == IntPtr.Zero)
            {
                SpeakerDenoiser.Failure = "the game's RNNoise plugin returned no state";
                return false;
            }
        }

        // This is a linear crossfade. At amount 0.3 the result is 70% delayed input and 30%
        // denoised output.
        float dryGain = 1f - amount;

        for (int i = 0; i < n; i++)
        {
            float input = buf[i];

            // Dry path: the input delayed by one frame.
            float delayed = dry[dryPos];
            dry[dryPos] = input;
            dryPos = (dryPos + 1) % Frame;

            inF[fill] = input;
            // A frame is only handed to RNNoise once all 480 samples are in, so a block does not
            // need to be a multiple of 480.
            if (++fill == Frame)
            {
                fill = 0;
                bool cleaned;
                try
                {
                    // Fixed by the model.
                    cleaned = RnnoiseNative.Dissonance_RnnoiseProcessFrame(
                        state,
                        Frame,
                        Rate,
                        inF,
                        outF) != 0;
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    // The plugin stopped being reachable while playback was running.
                    // The voice passes straight through instead of being muted.
                    SpeakerDenoiser.Failure = $"the game's RNNoise plugin stopped responding ({ex.GetType().Name})";
                    cleaned = false;
                }

                if (!cleaned)
                {
                    // If a frame fails, its input is copied through, so the wet path holds the
                    // delayed voice instead of stale or empty output.
                    Array.Copy(inF, outF, Frame);
                }

                for (int k = 0; k < Frame; k++)
                {
                    wet[wetWrite] = outF[k];
                    wetWrite = (wetWrite + 1) % (Frame * 2);
                }
            }

            // Both paths are one frame behind the input. At 0 the result is the
            // delayed input, at 1 it is the model's output.
            buf[i] = delayed * dryGain + wet[wetRead] * amount;
            wetRead = (wetRead + 1) % (Frame * 2);
        }

        return true;
    }
}
