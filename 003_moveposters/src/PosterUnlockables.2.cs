/*
 * Makes sure the round's unlockables list holds one placeable entry per poster slot, named
 * "MovePosters Poster N", and records each slot's index in that list as its ID. Initialize reuses
 * an entry that already has the expected name or appends a new one, so running it again does not
 * add duplicates. EnsureInitialized runs it on demand until it has succeeded. GetId returns -1
 * until every slot has an ID.
 */
using System.Collections.Generic;

using UnityEngine;

namespace moveposters
{
    internal static class PosterUnlockables
    {
        /// <summary>
        /// Entry i is the unlockables-list index of poster slot i. It is cleared and refilled on
        /// every Initialize.
        /// </summary>
        private static readonly List<int> _posterIds =
            new List<int>();

        public static IReadOnlyList<int> PosterIds
        {
            get
            {
                return _posterIds;
            }
        }

        /// <summary>
        /// True only when every requested slot received an ID. An early return on a null check
        /// leaves the previous value unchanged.
        /// </summary>
        public static bool Initialized
        {
            get;
            private set;
        }

        public static void Initialize(
            StartOfRound round,
            int posterCount)
        {
            if (round == null)
            {
                Plugin.LogError(
                    "Cannot initialize poster unlockables: " +
                    "StartOfRound is null.");

                return;
            }

            if (round.unlockablesList == null)
            {
                Plugin.LogError(
                    "Cannot initialize poster unlockables: " +
                    "UnlockablesList is null.");

                return;
            }

            List<UnlockableItem> unlockables =
                round.unlockablesList.unlockables;

            // Cleared before searching, so a repeated call rebuilds the IDs instead of appending
            // to them.
            _posterIds.Clear();

            Plugin.LogInfo(
                $"Preparing {posterCount} synthetic " +
                $"poster unlockables. Existing unlockable count: " +
                $"{unlockables.Count}");

            for (int i = 0; i < posterCount; i++)
            {
                string expectedName =
                    $"MovePosters Poster {i + 1}";

                int existingIndex = -1;

                // A linear search for the exact name: null entries are skipped and the first match
                // wins.
                for (int j = 0; j < unlockables.Count; j++)
                {
                    UnlockableItem existing =
                        unlockables[j];

                    if (existing == null)
                    {
                        continue;
                    }

                    if (existing.unlockableName == expectedName)
                    {
                        existingIndex = j;
                        break;
                    }
                }

                if (existingIndex >= 0)
                {
                    _posterIds.Add(existingIndex);

                    UnlockableItem existingPoster =
                        unlockables[existingIndex];

                    // A reused entry gets its type and flags reset but keeps its moved flag and
                    // placed transform, so a transform written earlier survives re-initialization.
                    existingPoster.unlockableType = 1;
                    existingPoster.IsPlaceable = true;
                    existingPoster.spawnPrefab = false;
                    existingPoster.canBeStored = false;
                    existingPoster.maxNumber = 1;

                    Plugin.LogInfo(
                        $"Poster {i + 1}: reusing existing " +
                        $"synthetic unlockable ID={existingIndex}");

                    Plugin.LogInfo(
                        $"Poster {i + 1}: " +
                        $"hasBeenMoved=" +
                        $"{existingPoster.hasBeenMoved}, " +
                        $"savedPosition=" +
                        $"{existingPoster.placedPosition}, " +
                        $"savedRotation=" +
                        $"{existingPoster.placedRotation}");

                    continue;
                }

                // The list count before Add is the index the new entry will get. With 30 existing
                // entries, slots 1 to 4 receive IDs 30, 31, 32 and 33.
                int unlockableId =
                    unlockables.Count;

                UnlockableItem unlockable =
                    new UnlockableItem
                    {
                        unlockableName =
                            expectedName,

                        unlockableType =
                            1,

                        IsPlaceable =
                            true,

                        spawnPrefab =
                            false,

                        hasBeenUnlockedByPlayer =
                            false,

                        alreadyUnlocked =
                            true,

                        canBeStored =
                            false,

                        inStorage =
                            false,

                        hasBeenMoved =
                            false,

                        placedPosition =
                            Vector3.zero,

                        placedRotation =
                            Vector3.zero,

                        maxNumber =
                            1
                    };

                unlockables.Add(unlockable);

                _posterIds.Add(unlockableId);

                Plugin.LogInfo(
                    $"Poster {i + 1}: synthetic " +
                    $"unlockable ID={unlockableId}");
            }

            // Each loop iteration adds exactly one ID, so this is true whenever the loop finishes.
            Initialized =
                _posterIds.Count == posterCount;

            if (_posterIds.Count > 0)
            {
                Plugin.LogInfo(
                    $"Poster unlockables ready: " +
                    $"{_posterIds[0]}-" +
                    $"{_posterIds[_posterIds.Count - 1]}");
            }

            for (int i = 0; i < _posterIds.Count; i++)
            {
                int id =
                    _posterIds[i];

                // IDs assigned above are in range by construction, and this check repeats that
                // before indexing.
                if (id < 0 ||
                    id >= unlockables.Count)
                {
                    Plugin.LogWarning(
                        $"Poster {i + 1} has invalid " +
                        $"unlockable ID {id}.");

                    continue;
                }

                UnlockableItem unlockable =
                    unlockables[id];

                Plugin.LogInfo(
                    $"Poster {i + 1}: " +
                    $"id={id}, " +
                    $"hasBeenMoved=" +
                    $"{unlockable.hasBeenMoved}, " +
                    $"savedPosition=" +
                    $"{unlockable.placedPosition}, " +
                    $"savedRotation=" +
                    $"{unlockable.placedRotation}");
            }
        }

        /// <summary>
        /// Lazy equivalent of Initialize: if a poster ID is needed but
        /// StartOfRound.LoadUnlockables never ran on this client to initialize
        /// it first (a non-host never calls that method - it is host-only),
        /// initialize now.
        /// </summary>
        public static void EnsureInitialized(int posterCount)
        {
            if (Initialized)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // On failure the flag stays false, so a later call tries again.
            if (round == null)
            {
                Plugin.LogWarning(
                    "Cannot lazily initialize poster unlockables yet: " +
                    "StartOfRound.Instance is not available.");
                return;
            }

            Plugin.LogInfo(
                "Poster unlockables were not initialized via " +
                "StartOfRound.LoadUnlockables (expected on non-host clients, " +
                "since that method is host-only). Initializing lazily instead.");

            Initialize(round, posterCount);
        }

        public static int GetId(int posterIndex)
        {
            // -1 stands for both "not initialized" and "bad slot index", so callers only need to
            // check for a negative value.
            if (!Initialized)
            {
                Plugin.LogError(
                    "Poster unlockables have not been initialized.");

                return -1;
            }

            if (posterIndex < 0 ||
                posterIndex >= _posterIds.Count)
            {
                Plugin.LogError(
                    $"Invalid poster index: {posterIndex}");

                return -1;
            }

            return _posterIds[posterIndex];
        }

        public static bool IsPosterId(int id)
        {
            // A linear search over the recorded IDs, which match the requested poster count once
            // initialization succeeds.
            return _posterIds.Contains(id);
        }
    }
}
