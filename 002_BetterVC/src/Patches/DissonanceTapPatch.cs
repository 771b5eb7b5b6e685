using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;

namespace BetterVC.Patches;

/// <summary>
/// Hooks Dissonance's SamplePlaybackComponent. A prefix and a postfix on
/// OnAudioFilterRead let the player's SpeakerDenoiser replace the output, and a
/// postfix on Filter records the decoded voice buffer for that callback.
/// </summary>
internal static class DissonanceTapPatch
{
    internal static void TryPatch(Harmony harmony)
    {
        try
        {
            MethodInfo callback = AccessTools.Method(
                typeof(Dissonance.Audio.Playback.SamplePlaybackComponent), "OnAudioFilterRead");
            MethodInfo chain = AccessTools.Method(
                typeof(Dissonance.Audio.Playback.SamplePlaybackComponent), "Filter");
            if (callback == null || chain == null)
            {
                Plugin.Logger.LogWarning("[denoise] could not find Dissonance's playback methods; noise suppression and its preview are off");
                return;
            }

            harmony.Patch(
                original: callback,
                prefix: new HarmonyMethod(typeof(DissonanceTapPatch), nameof(CallbackPrefix)),
                postfix: new HarmonyMethod(typeof(DissonanceTapPatch), nameof(CallbackPostfix)));

            // The Filter postfix marks that the chain ran in this callback and
            // records the voice it produced, so a callback that returned early is
            // never handed a stale buffer.
            harmony.Patch(original: chain, postfix: new HarmonyMethod(typeof(DissonanceTapPatch), nameof(FilterPostfix)));
        }
        catch (Exception ex)
        {
            // Other players stay audible and nothing else is affected
            Plugin.Logger.LogWarning($"[denoise] could not hook Dissonance's playback ({ex.Message}); noise suppression and its preview are off");
        }
    }

    private static void CallbackPrefix(Dissonance.Audio.Playback.SamplePlaybackComponent __instance, float[] data)
    {
        // The flag is reset before Dissonance runs, so After is only called when Filter ran during
        // this callback.
        TapRegistry.FilterRan = false;
        try
        {
            TapRegistry.Find(__instance)?.Before(data);
        }
        catch (Exception)
        {
            // A failure here leaves Dissonance's own output untouched, which is the
            // behaviour with this mod not loaded at all.
        }
    }

    /// <summary>
    /// Records that the filter chain ran and the buffer holding the decoded voice.
    /// </summary>
    private static void FilterPostfix(float[] temp)
    {
        TapRegistry.FilterRan = true;
        TapRegistry.FilterVoice = temp;
    }

    /// <summary>
    /// Mixes the denoised voice over Dissonance's output. The flag is cleared
    /// afterwards, so the next callback never reuses this one's voice.
    /// </summary>
    private static void CallbackPostfix(Dissonance.Audio.Playback.SamplePlaybackComponent __instance, float[] data, int channels)
    {
        try
        {
            if (!TapRegistry.FilterRan || TapRegistry.FilterVoice == null)
            {
                return;
            }

            // Filter's temp buffer holds the decoded voice before Dissonance applies its gains to
            // data.
            TapRegistry.Find(__instance)?.After(data, channels, TapRegistry.FilterVoice);
        }
        catch (Exception)
        {
            // Dissonance's own output is already in the buffer, which is the
            // behaviour with this mod not loaded at all.
        }
        finally
        {
            TapRegistry.FilterRan = false;
        }
    }
}
