using UnityEngine;

namespace BetterVC;

/// <summary>
/// Puts MonitorMixer onto the scene's audio listener, and takes it off when that
/// stops being wanted.
/// </summary>
internal static class MonitorPlayer
{
    private static MonitorMixer current;

    /// <summary>
    /// Attaches the mixer to the current listener if it does not have one already.
    /// Called repeatedly while monitoring, since scene changes replace the listener.
    /// </summary>
    internal static void Ensure()
    {
        AudioListener target = Object.FindFirstObjectByType<AudioListener>();
        if (target == null)
        {
            return;
        }

        MonitorMixer existing = target.GetComponent<MonitorMixer>();
        if (existing != null)
        {
            current = existing;
            return;
        }

        // A mixer left on an earlier listener is destroyed before a new one is added, so at most
        // one mixer feeds from the bus at a time.
        if (current != null)
        {
            Object.Destroy(current);
        }
        current = target.gameObject.AddComponent<MonitorMixer>();
        Plugin.Debug($"[denoise] preview mixer attached to the audio listener on '{target.gameObject.name}'");
    }

    /// <summary>Removes the mixer and discards whatever is queued for it.</summary>
    internal static void Stop()
    {
        if (current != null)
        {
            Object.Destroy(current);
        }
        current = null;
        // The bus is emptied so that a later preview starts without old audio.
        MonitorBus.Clear();
    }
}
