using System.Runtime.InteropServices;

namespace BetterVC;

/// <summary>
/// Direct P/Invoke into Dissonance's native audio plugin (AudioPluginDissonance), which already
/// contains the compiled RNNoise noise suppression that Dissonance uses for its own pipeline.
/// </summary>
internal static class RnnoiseNative
{
    /// <summary>
    /// Library name without extension or prefix; the runtime resolves the platform-specific file
    /// name, so the same name works across platforms.
    /// </summary>
    private const string Lib = "AudioPluginDissonance";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint Dissonance_CreateRnnoiseState();

    /// <summary>
    /// Each state from the create call should be passed here exactly once.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Dissonance_DestroyRnnoiseState(nint state);

    /// <summary>
    /// Returns a byte rather than bool so no marshalling conversion is applied.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte Dissonance_RnnoiseProcessFrame(nint state, int count, int sampleRate, float[] input, float[] output);
}
