/*
 * Maps poster indices to slot ids in the round's unlockables list. Initialize rebuilds a static id
 * table by reusing slots that already carry a poster's name or appending new ones, and
 * EnsureInitialized calls it lazily through StartOfRound.Instance. GetId and IsPosterId read that
 * shared table, and GetId refuses to answer until Initialized is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace moveposters
{
    internal static class PosterUnlockables
    {
        /// <summary>
        /// Position i holds the unlockables-list index for poster i.
        /// </summary>
        private static readonly List<int> _posterIds = new List<int>();

        /// <summary>
        /// Set only by Initialize once it passes its null checks; an early null return leaves the
        /// previous value in place.
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Registers unlockable slots for every poster up to posterCount and fills the id table.
        /// Reuses entries already present in the unlockables list under the same name, and only
        /// appends new ones for posters that have no entry yet.
        /// </summary>
        public static void Initialize(StartOfRound round, int posterCount)
        {
            if (round == null)
            {
                Plugin.LogError("Cannot initialize poster unlockables: StartOfRound is null.");
                return;
            }

            if (round.unlockablesList == null)
            {
                Plugin.LogError("Cannot initialize poster unlockables: UnlockablesList is null.");
                return;
            }

            List<UnlockableItem> unlockables = round.unlockablesList.unlockables;

            // Cleared first so that a repeated call does not stack its ids on top of those from an
            // earlier call.
            _posterIds.Clear();
            for (int i = 0; i < posterCount; i++)
            {
                // Names are 1-based, so poster index 0 becomes "MovePosters Poster 1". The name is
                // the only key used to find the slot again.
                string unlockableName = $"MovePosters Poster {i + 1}";

                // Rebind to an existing slot from a previous start; never append duplicates.
                int existingId = -1;
                // Linear search. If several entries share the name, the first one wins.
                for (int s = 0; s < unlockables.Count; s++)
                {
                    UnlockableItem existing = unlockables[s];
                    if (existing != null && existing.unlockableName == unlockableName)
                    {
                        existingId = s;
                        break;
                    }
                }

                if (existingId >= 0)
                {
                    _posterIds.Add(existingId);
                    // Placement settings are reapplied, but the saved unlock, storage and
                    // placed-pose fields are left as they are.
                    UnlockableItem reused = unlockables[existingId];
                    reused.unlockableType = 1;
                    reused.IsPlaceable = true;
                    reused.spawnPrefab = false;
                    reused.canBeStored = PosterStorage.CanBeStored;
                    reused.maxNumber = 1;
                    continue;
                }

                // The id is the index the item takes once appended. For example, a list of 40
                // entries gives id 40.
                int id = unlockables.Count;

                UnlockableItem item = new UnlockableItem
                {
                    unlockableName = unlockableName,
                    unlockableType = 1,
                    IsPlaceable = true,
                    spawnPrefab = false,
                    hasBeenUnlockedByPlayer = false,
                    alreadyUnlocked = true,
                    canBeStored = PosterStorage.CanBeStored,
                    inStorage = false,
                    hasBeenMoved = false,
                    placedPosition = Vector3.zero,
                    placedRotation = Vector3.zero,
                    maxNumber = 1
                };

                unlockables.Add(item);
                _posterIds.Add(id);
            }

            // Each pass adds exactly one id, so this is true for any posterCount of 0 or more, and
            // false for a negative count.
            Initialized = _posterIds.Count == posterCount;
            PosterTerminal.TryRegister();
        }

        public static void EnsureInitialized(int posterCount)
        {
            // Once initialized, later calls do nothing, even if posterCount has changed.
            if (Initialized)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                // With no round yet, this returns silently, and a later call can retry.
                return;
            }

            Initialize(round, posterCount);
        }

        public static int GetId(int posterIndex)
        {
            // Both failure paths log and return -1, so callers must check for that value.
            if (!Initialized)
            {
                Plugin.LogError("Poster unlockables have not been initialized.");
                return -1;
            }

            if (posterIndex < 0 || posterIndex >= _posterIds.Count)
            {
                Plugin.LogError($"Invalid poster index: {posterIndex}");
                return -1;
            }

            return _posterIds[posterIndex];
        }

        public static bool IsPosterId(int id)
        {
            // Before any Initialize the table is empty, so this returns false.
            return _posterIds.Contains(id);
        }
    }
}
