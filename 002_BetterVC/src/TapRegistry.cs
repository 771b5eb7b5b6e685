using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BetterVC;

/// <summary>
/// Maps each Dissonance playback component to its SpeakerDenoiser, for the
/// callbacks, which only get the component. Keys are compared by reference rather
/// than through Unity's overloaded ==, so a destroyed component is still found and
/// can be pruned.
/// </summary>
internal static class TapRegistry
{
    private static readonly ConcurrentDictionary<object, SpeakerDenoiser> Map = new(new RefComparer());

    // The flag and the voice are recorded by a postfix on the chain's own Filter
    // method and are valid only for the callback that is running.
    [System.ThreadStatic]
    internal static bool FilterRan;
    [System.ThreadStatic]
    internal static float[] FilterVoice;

    /// <summary>
    /// Register overwrites any entry for the same component, and Find returns null when a component
    /// has none.
    /// </summary>
    internal static void Register(object playback, SpeakerDenoiser denoiser) => Map[playback] = denoiser;

    internal static SpeakerDenoiser Find(object playback) => Map.TryGetValue(playback, out SpeakerDenoiser d) ? d : null;

    /// <summary>
    /// Unity's == reports null for a destroyed object even though the reference remains. Such
    /// entries are removed and their native state is freed.
    /// </summary>
    internal static void Prune()
    {
        foreach (KeyValuePair<object, SpeakerDenoiser> pair in Map)
        {
            if (pair.Key is UnityEngine.Object unity
                && unity == null
                && Map.TryRemove(pair.Key, out SpeakerDenoiser removed))
            {
                removed.Release();
            }
        }
    }

    internal static void Clear()
    {
        foreach (KeyValuePair<object, SpeakerDenoiser> pair in Map)
        {
            // TryRemove makes sure each denoiser is released only once, even when another thread
            // removes entries at the same moment.
            if (Map.TryRemove(pair.Key, out SpeakerDenoiser removed))
            {
                removed.Release();
            }
        }
    }

    private sealed class RefComparer : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
}
