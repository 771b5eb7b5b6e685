using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    /// <summary>
    /// Lets posters be put into the ship's storage like other unlockables.
    /// A stored poster is hidden rather than destroyed, and the game's own
    /// terminal is used to return it.
    /// </summary>
    internal static class PosterStorage
    {
        /// <summary>
        /// Must match PosterCount in PosterTerminal and the literal 4 in PosterPatches; every
        /// per-poster array here is indexed 0..3.
        /// </summary>
        private const int PosterCount = 4;
        /// <summary>
        /// With 0.5 s between passes, Poll runs Refresh at most twice a second however often it is
        /// called.
        /// </summary>
        private const float PollSeconds = 0.5f;

        // What is currently drawn for each poster, so the visuals are changed
        // only when the storage state changes rather than every frame.
        private static readonly bool[] Applied = new bool[PosterCount];
        /// <summary>
        /// The object that Applied describes. A different object for the same index counts as a
        /// change even when the stored flag matches, so a replacement poster gets its visuals set.
        /// </summary>
        private static readonly GameObject[] AppliedTo = new GameObject[PosterCount];

        // Whether this mod was the one that paused a poster's video.
        private static readonly bool[] VideoPausedByUs = new bool[PosterCount];

        // One line per problem in this part, not one per frame.
        private static readonly HashSet<string> LoggedFailures = new HashSet<string>();

        /// <summary>
        /// Starts at zero, so the first Poll call refreshes at once.
        /// </summary>
        private static float _nextPoll;

        /// <summary>True while the terminal is ready to return stored posters.</summary>
        internal static bool CanBeStored
        {
            get { return PosterTerminal.IsReady; }
        }

        /// <summary>The game's entry for one poster's unlockable, if there is one.</summary>
        private static UnlockableItem GetUnlockable(int index)
        {
            // Null covers an out-of-range index and the time before poster ids are known; every
            // caller treats null as nothing to do.
            if (index < 0 || index >= PosterCount || !PosterUnlockables.Initialized)
            {
                return null;
            }

            List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            int id = PosterUnlockables.GetId(index);
            // GetId can be negative for a poster with no id, and the list can be shorter than the
            // id.
            if (unlockables == null || id < 0 || id >= unlockables.Count)
            {
                return null;
            }

            return unlockables[id];
        }

        /// <summary>Whether one poster is in storage.</summary>
        internal static bool IsStored(int index)
        {
            UnlockableItem unlockable = GetUnlockable(index);
            return unlockable != null && unlockable.inStorage;
        }

        /// <summary>Whether a poster GameObject is currently drawn as stored.</summary>
        internal static bool IsStoredPoster(GameObject poster)
        {
            int index = PosterFeature.GetPosterIndex(poster);
            // Reports what is drawn, not inStorage, so a poster whose storage change has not been
            // refreshed yet still reads as not stored.
            return index >= 0 && index < PosterCount && Applied[index];
        }

        /// <summary>Apply the "can this be stored" setting to every poster's entry.</summary>
        internal static void ApplyCanBeStored()
        {
            bool canBeStored = CanBeStored;
            for (int index = 0; index < PosterCount; index++)
            {
                UnlockableItem unlockable = GetUnlockable(index);
                if (unlockable != null && unlockable.canBeStored != canBeStored)
                {
                    // Written only on a difference, so calling this repeatedly costs no writes.
                    unlockable.canBeStored = canBeStored;
                }
            }
        }

        /// <summary>
        /// Bring the posters in line with what the game now believes. Anything
        /// that changes an entry's inStorage while the world is running calls
        /// this, and so does a slow background poll, so it must stay idempotent
        /// and cheap.
        /// </summary>
        internal static void Refresh()
        {
            // One exception stops the rest of this pass, so later posters wait for the next
            // Refresh. It is logged once for the whole run.
            try
            {
                for (int index = 0; index < PosterCount; index++)
                {
                    RefreshOne(index);
                }
            }
            catch (Exception ex)
            {
                LogFailureOnce("refresh", ex);
            }
        }

        private static void RefreshOne(int index)
        {
            UnlockableItem unlockable = GetUnlockable(index);
            if (unlockable == null)
            {
                return;
            }

            // Without a working terminal nothing stored could be returned, so
            // the host takes the poster back out of storage.
            if (unlockable.inStorage && PosterTerminal.Failed && PosterNet.IsHost)
            {
                // Changing inStorage here makes the change check below true, so the host also
                // saves the cleared flag and publishes it.
                unlockable.inStorage = false;
                Plugin.Logger.LogWarning($"[Storage] Poster {index + 1} was in storage but the terminal could not be set up " +
                    "to return it, so it was taken out of storage.");
            }

            bool wantStored = unlockable.inStorage;
            GameObject poster = PosterFeature.GetPoster(index);
            if (poster == null)
            {
                return;
            }

            // Same state on the same object: nothing to do, unless a stored poster's video has
            // started since (its content came after). This early return is what keeps the
            // frequent calls cheap.
            if (wantStored == Applied[index] && poster == AppliedTo[index]
                && !(wantStored && poster.GetComponent<VideoPlayer>() is { isPlaying: true }))
            {
                return;
            }

            // Before any poster has been taken out there is nothing to fix up.
            // Remembering the object is what stops the first visit from being
            // treated as a change.
            if (!wantStored && !Applied[index])
            {
                AppliedTo[index] = poster;
                return;
            }

            // False when only the object was replaced: visuals go onto the new object, but nothing
            // is saved or published.
            bool changed = wantStored != Applied[index];
            // Applied is written after the visuals, so if ApplyVisuals throws, the old state stays
            // recorded and the next pass tries again.
            ApplyVisuals(index, poster, wantStored);
            Applied[index] = wantStored;
            AppliedTo[index] = poster;
            if (!changed)
            {
                return;
            }

            // The host is the one place the flag is written down and announced.
            // A client applies whatever arrived rather than making up its own.
            if (PosterNet.IsHost)
            {
                // The save is written before the state is published.
                PosterSaveData.SaveStored(index, wantStored);
                PosterFeature.PublishSlotState(index);
            }
        }

        /// <summary>
        /// While the poster is stored, its shell's parent object is disabled and
        /// the poster's renderers and colliders are turned off; otherwise they
        /// are turned back on.
        /// </summary>
        private static void ApplyVisuals(int index, GameObject poster, bool stored)
        {
            GameObject shell = PosterFeature.GetShell(index);
            PlaceableShipObject shellObject = shell != null ? shell.GetComponentInChildren<PlaceableShipObject>() : null;
            if (shellObject != null && shellObject.parentObject != null)
            {
                shellObject.parentObject.disableObject = stored;
            }

            // includeInactive is true, so children that are inactive now are also switched and
            // match once they are activated.
            foreach (Renderer renderer in poster.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = !stored;
            }

            foreach (Collider collider in poster.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = !stored;
            }

            // A looping video would go on playing behind a stored poster, because
            // turning a renderer off does not pause what is feeding it.
            VideoPlayer player = poster.GetComponent<VideoPlayer>();
            if (player != null)
            {
                if (stored)
                {
                    // Only a video that is playing is paused and marked. A video already paused by
                    // something else is left paused when the poster comes back.
                    if (player.isPlaying)
                    {
                        player.Pause();
                        VideoPausedByUs[index] = true;
                    }
                }
                else if (VideoPausedByUs[index])
                {
                    player.Play();
                    VideoPausedByUs[index] = false;
                }
            }

            if (!stored)
            {
                // The poster is put back in line with its shell before it is
                // shown again.
                PosterFeature.SyncPosterToShell(index);
            }
        }

        /// <summary>
        /// Catch storage changes that arrive without any hook firing. Runs at
        /// most once every half second.
        /// </summary>
        internal static void Poll()
        {
            // Unscaled time, so a time scale of zero does not hold back the poll.
            float now = Time.unscaledTime;
            if (now < _nextPoll)
            {
                return;
            }

            // The next time is set before refreshing, so a failing Refresh is still retried only
            // every half second.
            _nextPoll = now + PollSeconds;
            Refresh();
        }

        /// <summary>The host is building this session's slots and knows what was saved.</summary>
        internal static void OnHostShellReady(int index)
        {
            UnlockableItem unlockable = GetUnlockable(index);
            if (unlockable == null)
            {
                return;
            }

            // A saved value can only put a poster into storage. An entry that is already stored is
            // never taken out here.
            if (!unlockable.inStorage && PosterSaveData.LoadStored(index))
            {
                unlockable.inStorage = true;
            }

            // Forgetting the drawn state makes Refresh treat this as a first visit. A stored
            // poster then counts as changed, so its visuals are applied and the host saves and
            // publishes it.
            Applied[index] = false;
            AppliedTo[index] = null;
            Refresh();
        }

        /// <summary>A client has been told the host's decision about one poster.</summary>
        internal static void OnHostSlotState(int index, bool stored)
        {
            UnlockableItem unlockable = GetUnlockable(index);
            if (unlockable == null)
            {
                return;
            }

            // The host's value always wins over whatever this client believed.
            if (unlockable.inStorage != stored)
            {
                unlockable.inStorage = stored;
            }

            Refresh();
        }

        /// <summary>
        /// Trusting what was drawn before is only safe while the scene's objects are
        /// the same ones. A new session means the old references are gone and must
        /// not be written to.
        /// </summary>
        internal static void ResetSession()
        {
            // A video paused in the old session is also forgotten, so it is never resumed.
            Array.Clear(Applied, 0, Applied.Length);
            Array.Clear(AppliedTo, 0, AppliedTo.Length);
            Array.Clear(VideoPausedByUs, 0, VideoPausedByUs.Length);
        }

        /// <summary>
        /// Refresh the posters after the game's store and return calls, and set up
        /// the terminal hooks. A patch that cannot be put in place is logged and
        /// passed over rather than allowed to stop the others from taking effect.
        /// </summary>
        internal static void InstallHooks()
        {
            // With no Harmony instance, neither the storage hooks nor the terminal hooks go on,
            // and only Poll notices changes.
            Harmony harmony = Plugin.Harmony;
            if (harmony == null)
            {
                return;
            }

            TryHook(harmony, typeof(ShipBuildModeManager), "StoreObjectServerRpc");
            TryHook(harmony, typeof(ShipBuildModeManager), "StoreShipObjectClientRpc");
            TryHook(harmony, typeof(StartOfRound), "ReturnUnlockableFromStorageServerRpc");
            TryHook(harmony, typeof(StartOfRound), "ReturnUnlockableFromStorageClientRpc");

            PosterTerminal.InstallHooks(harmony);
        }

        private static void TryHook(Harmony harmony, Type type, string methodName)
        {
            try
            {
                System.Reflection.MethodInfo method = AccessTools.Method(type, methodName);
                if (method == null)
                {
                    Plugin.Logger.LogWarning($"[Storage] Could not find {type.Name}.{methodName}; relying on the periodic check instead.");
                    return;
                }

                // One postfix serves all four methods. It takes no parameters, so it fits any
                // signature.
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(PosterStorage), nameof(AfterStorageEvent)));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[Storage] Could not hook {type.Name}.{methodName}: {ex.Message}");
            }
        }

        private static void AfterStorageEvent()
        {
            Refresh();
        }

        private static void LogFailureOnce(string part, Exception ex)
        {
            // HashSet.Add returns false for a part already seen, so each part logs once per
            // process. ResetSession does not clear this.
            if (LoggedFailures.Add(part))
            {
                Plugin.Logger.LogWarning($"[Storage] The {part} step failed and was skipped: {ex.Message}");
            }
        }
    }
}
