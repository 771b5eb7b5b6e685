namespace BetterVC;

/// <summary>
/// Where the audio thread puts another player's voice for the preview to be heard.
/// A single player is monitored at a time, which is how the settings screen offers it.
///
/// Reading never waits, so the output is never held up for the voice: if a sample
/// is not there yet nothing is played for it.
/// </summary>
internal static class MonitorBus
{
    /// <summary>
    /// At 48 kHz this capacity holds one second of audio.
    /// </summary>
    private const int Capacity = 48000;

    // At most 200 ms of voice is kept queued; anything older is dropped so the
    // preview stays close to live.
    private const int MaxLatency = 9600;

    private static readonly float[] Ring = new float[Capacity];
    private static readonly object Gate = new();
    private static int read;
    private static int count;
    private static bool primed;
    private static long pushed;
    private static long played;

    /// <summary>How much of a voice has been put in and how much has come back out, for the log.</summary>
    internal static void Counters(out long pushedTotal, out long playedTotal)
    {
        pushedTotal = System.Threading.Interlocked.Read(ref pushed);
        playedTotal = System.Threading.Interlocked.Read(ref played);
    }

    internal static void PushMono(float[] mono, int n)
    {
        lock (Gate)
        {
            for (int i = 0; i < n; i++)
            {
                // When the ring is full, the oldest sample is overwritten.
                if (count == Capacity)
                {
                    read = (read + 1) % Capacity;
                    count--;
                }
                Ring[(read + count) % Capacity] = mono[i];
                count++;
            }

            // The oldest samples are thrown away so the preview always catches up.
            if (count > MaxLatency)
            {
                // This skips forward so that only the newest 9600 samples remain, which is 200 ms
                // at 48 kHz.
                read = (read + count - MaxLatency) % Capacity;
                count = MaxLatency;
            }
        }
        System.Threading.Interlocked.Add(ref pushed, n);
    }

    /// <summary>
    /// Reads up to n samples into <paramref name="dst"/> and returns how many were
    /// read. After running dry it waits until a full block of n is queued before
    /// playing again.
    /// </summary>
    internal static int Pop(float[] dst, int n)
    {
        int taken;
        lock (Gate)
        {
            // After an underrun, playback waits for a full block. This prevents stuttering from
            // blocks that are only partly filled.
            if (!primed)
            {
                if (count < n)
                {
                    return 0;
                }
                primed = true;
            }

            taken = System.Math.Min(n, count);
            for (int i = 0; i < taken; i++)
            {
                dst[i] = Ring[(read + i) % Capacity];
            }
            read = (read + taken) % Capacity;
            count -= taken;

            if (taken < n)
            {
                primed = false;
            }
        }
        System.Threading.Interlocked.Add(ref played, taken);
        return taken;
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            read = 0;
            count = 0;
            primed = false;
        }
    }
}
