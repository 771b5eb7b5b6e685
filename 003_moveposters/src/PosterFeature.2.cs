using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    internal static class PosterFeature
    {
        // -----------------------------------------------------------
        // POSTER SLOT NUMBER
        // -----------------------------------------------------------
        // The mod presently supports 4 posters.
        // The value can be increased later if needed.
        private const int MovablePosterCount = 4;

        // -----------------------------------------------------------
        // REGISTERED POSTERS
        //
        // One entry per poster slot, in registration order.
        // -----------------------------------------------------------
        private static readonly List<PosterEntry> Entries =
            new List<PosterEntry>();

        private static bool _loggedClientShellSkip;

        // Client-side bridge: a shell can arrive before the local poster
        // visual/entry has completed its wall/file setup. Queue the network
        // state and finish the bind once RegisterPoster creates this slot.
        private static readonly Dictionary<int, GameObject> PendingShellBinds =
            new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, PosterSlotState> PendingShellStates =
            new Dictionary<int, PosterSlotState>();

        public static IReadOnlyList<GameObject> AllPosters
        {
            get
            {
                List<GameObject> result =
                    new List<GameObject>(Entries.Count);

                foreach (PosterEntry entry in Entries)
                {
                    if (entry.Poster != null)
                        result.Add(entry.Poster);
                }

                return result;
            }
        }

        public static void RegisterPoster(GameObject poster)
        {
            if (poster == null)
                return;

            // Avoid duplicates for the exact same GameObject.
            foreach (PosterEntry existing in Entries)
            {
                if (existing.Poster == poster)
                    return;
            }

            string posterName = poster.name;

            // CustomPosters can recreate its wall-picture object while the ship
            // is settling. Recycle the original MovePosters slot when it sees
            // the same CustomPosters name again, instead of exhausting all four
            // usable slots and losing the image that is actually on the wall.
            foreach (PosterEntry existing in Entries)
            {
                if (!string.Equals(existing.PosterName, posterName,
                                   StringComparison.OrdinalIgnoreCase))
                    continue;

                RebindPoster(existing, poster);

                // A shell received while the old picture was gone may be waiting. The new picture
                // can take it now.
                FlushPendingShellBind(existing.Index);
                return;
            }

            // Registrations beyond the slot count are ignored without a log entry. Only a picture
            // whose name differs from every registered one is counted against the limit.
            if (Entries.Count >= MovablePosterCount)
                return;

            // The index is the list position, and entries are never removed one at a time. Index
            // therefore always equals the entry's position in Entries.
            int index = Entries.Count;

            PosterEntry entry = new PosterEntry(poster, index);
            Entries.Add(entry);

            // Initialize the synthetic unlockable-ID pool before exposing this
            // poster's ID to the shell/save-state machinery. This is mandatory
            // on clients, whose join-time network slots can arrive before
            // Start() initializes the host-owned pool.
            PosterUnlockables.EnsureInitialized(MovablePosterCount);

            int assignedId = PosterUnlockables.GetId(index);
            entry.UnlockableId = assignedId;

            Plugin.LogInfo(
                $"Poster {index} assigned unlockable ID {assignedId}");

            Plugin.LogInfo(
                $"Registered poster: {poster.name} (index={index})");

            LogPosterDiagnostics(poster);

            FlushPendingShellBind(index);
        }

        private static void RebindPoster(PosterEntry entry, GameObject poster)
        {
            entry.Poster = poster;

            // The shell is MovePosters' own physical/network object. It is
            // separate from the temporary wall-picture GameObject, and must
            // survive CustomPosters recreating that picture.
            if (entry.Shell == null)
            {
                // Do not keep a reference to a destroyed build-mode visual.
                entry.Shell = null;
                entry.PosterVisual = null;
            }

            Plugin.LogInfo(
                $"Poster {entry.Index + 1} ({entry.PosterName}) was recreated by CustomPosters; " +
                "rebinding it to the existing entry.");

            // The new picture starts at its own transform and scale. It is snapped back to the
            // existing shell and resized to match it.
            if (entry.Shell != null)
            {
                SyncPosterToShell(entry.Index);
                ApplyDimensionsToShell(entry.Index);
            }
        }

        public static void SetSourceDimensions(
            GameObject poster,
            int widthPixels,
            int heightPixels)
        {
            if (poster == null)
                return;

            int index = GetPosterIndex(poster);

            if (index < 0)
                return;

            SetSourceDimensions(index, widthPixels, heightPixels);
        }

        public static void SetSourceDimensions(
            int index,
            int widthPixels,
            int heightPixels)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            if (widthPixels <= 0 ||
                heightPixels <= 0)
            {
                Plugin.LogWarning(
                    $"Cannot set source dimensions for Poster {index + 1}: " +
                    $"invalid dimensions {widthPixels}x{heightPixels}.");
                return;
            }

            PosterEntry entry = Entries[index];

            bool changed =
                entry.SourceWidthPixels != widthPixels ||
                entry.SourceHeightPixels != heightPixels;

            entry.SourceWidthPixels = widthPixels;
            entry.SourceHeightPixels = heightPixels;

            Plugin.LogInfo(
                $"Poster {index + 1} source dimensions: " +
                $"{widthPixels}x{heightPixels} px " +
                $"({widthPixels / 1000f:0.###}x{heightPixels / 1000f:0.###} Unity units at scale 1, " +
                $"scale={PosterConfig.GetScale(index):0.###}x).");

            // Dimensions are reapplied even when unchanged if a shell exists. A recreated picture
            // may still carry its default scale.
            if (changed || entry.Shell != null)
                ApplyDimensionsToShell(index);

            // Only the host publishes; PublishSlotState returns early on clients.
            if (changed)
                PublishSlotState(index);
        }

        public static bool HasSourceDimensions(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return false;

            return Entries[index].HasSourceDimensions;
        }

        public static Vector2 GetSourceDimensionsPixels(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return Vector2.zero;

            PosterEntry entry = Entries[index];

            return new Vector2(
                entry.SourceWidthPixels,
                entry.SourceHeightPixels);
        }

        public static void RefreshShellVisualMaterial(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            PosterEntry entry = Entries[index];

            GameObject poster = entry.Poster;
            GameObject visual = entry.PosterVisual;

            if (poster == null || visual == null)
                return;

            MeshRenderer sourceRenderer =
                poster.GetComponent<MeshRenderer>();

            MeshRenderer shellRenderer =
                visual.GetComponent<MeshRenderer>();

            if (sourceRenderer == null || shellRenderer == null)
                return;

            // Copy the actual materials CustomPosters currently assigned to
            // the placed poster. This keeps selected image/texture changes
            // synchronized with MovePosters' duplicate build-mode visual.
            shellRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
        }

        public static int GetPosterIndex(GameObject poster)
        {
            if (poster == null)
                return -1;

            foreach (PosterEntry entry in Entries)
            {
                if (entry.Poster == poster)
                    return entry.Index;
            }

            return -1;
        }

        public static GameObject GetPoster(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return null;

            return Entries[index].Poster;
        }

        public static int GetUnlockableId(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return -1;

            return Entries[index].UnlockableId;
        }

        public static void SetUnlockableId(
            int index,
            int unlockableId)
        {
            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot assign unlockable ID. " +
                    $"Invalid poster index: {index}");
                return;
            }

            Entries[index].UnlockableId = unlockableId;

            Plugin.LogInfo(
                $"Poster {index} assigned synthetic unlockable ID " +
                $"{unlockableId}");
        }

        public static GameObject GetShell(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return null;

            return Entries[index].Shell;
        }

        public static void SetShell(
            int index,
            GameObject shell)
        {
            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot assign shell. " +
                    $"Invalid poster index: {index}");
                return;
            }

            Entries[index].Shell = shell;

            Plugin.LogInfo(
                $"Poster {index} assigned shell: {shell.name}");
        }

        public static int GetPosterIndexByUnlockableId(
            int unlockableId)
        {
            foreach (PosterEntry entry in Entries)
            {
                if (entry.UnlockableId == unlockableId)
                    return entry.Index;
            }

            return -1;
        }

        public static void SyncPosterToTransform(
            int index,
            Vector3 position,
            Quaternion rotation)
        {
            if (index < 0 ||
                index >= Entries.Count)
                return;

            GameObject poster = Entries[index].Poster;

            if (poster == null)
                return;

            poster.transform.SetPositionAndRotation(
                position,
                rotation);
        }

        public static void SyncPosterToShell(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            PosterEntry entry = Entries[index];
            if (entry.Poster == null || entry.Shell == null)
                return;

            entry.Poster.transform.SetPositionAndRotation(
                entry.Shell.transform.position,
                entry.Shell.transform.rotation);
        }

        /// <summary>
        /// Only the host publishes, and only for a spawned shell. The snapshot takes the shell's
        /// current transform together with the local scale and source size.
        /// </summary>
        public static void PublishSlotState(int index)
        {
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer)
                return;

            if (index < 0 || index >= Entries.Count)
                return;

            PosterEntry entry = Entries[index];
            if (entry.Shell == null)
                return;

            NetworkObject networkObject =
                entry.Shell.GetComponent<NetworkObject>();

            if (networkObject == null || !networkObject.IsSpawned)
            {
                Plugin.LogWarning(
                    $"Cannot publish network state for Poster {index + 1}: " +
                    "shell has no spawned NetworkObject yet.");
                return;
            }

            PosterSlotState state = new PosterSlotState();
            state.ShellNetworkObjectId = networkObject.NetworkObjectId;
            state.IsPublished = true;
            state.Position = entry.Shell.transform.position;
            state.Rotation = entry.Shell.transform.rotation;
            state.Scale = PosterConfig.GetScale(index);
            state.SourceWidth = entry.SourceWidthPixels;
            state.SourceHeight = entry.SourceHeightPixels;

            PosterNet.HostPublishSlot(index, state);

            Plugin.LogInfo(
                $"Poster {index + 1}: published network state " +
                $"(shellId={networkObject.NetworkObjectId}, " +
                $"position={entry.Shell.transform.position}, " +
                $"rotation={entry.Shell.transform.rotation.eulerAngles}).");
        }

        public static void OnSlotStateChanged(
            int index,
            PosterSlotState state,
            int attempts = 0)
        {
            // A host also receives its own replicated state. The shell named in that state is the
            // host's own, so binding it as a client shell would configure it twice.
            if (NetworkManager.Singleton != null &&
                NetworkManager.Singleton.IsServer)
            {
                // Replication can dispatch its initial snapshot before
                // Start() finishes creating the authoritative slots on the
                // server. The shell created from that same snapshot is already
                // authoritative; never attempt to bind a host-owned shell as a
                // remote client shell.
                return;
            }

            // An ID of 0 or an unpublished state means the host has not spawned this shell yet.
            // Nothing can be looked up until that happens.
            if (!state.IsPublished || state.ShellNetworkObjectId == 0)
                return;

            if (NetworkManager.Singleton == null ||
                NetworkManager.Singleton.SpawnManager == null ||
                !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(
                    state.ShellNetworkObjectId,
                    out NetworkObject networkObject) ||
                networkObject == null)
            {
                // The replicated state can arrive before the shell's spawn message on this client.
                // The retry tries the lookup again later, with attempts counting the tries.
                PosterNet.QueueSlotRetry(index, state, attempts);
                return;
            }

            BindClientShell(index, networkObject.gameObject, state);
        }

        public static void BindClientShell(
            int index,
            GameObject shell,
            PosterSlotState state)
        {
            if (shell == null || index < 0)
                return;

            PosterUnlockables.EnsureInitialized(MovablePosterCount);

            // A slot with no local entry yet, or whose picture is gone, keeps only the latest
            // shell and state. A second early arrival overwrites the first.
            if (index >= Entries.Count || Entries[index].Poster == null)
            {
                // The shell replica can arrive before CustomPosters has synced
                // the correlated visual into this client's wall. Retain it and
                // bind when RegisterPoster supplies the matching local entry.
                PendingShellBinds[index] = shell;
                PendingShellStates[index] = state;
                // The shell stays hidden and non-colliding until it is bound. Otherwise the
                // vanilla painting mesh and collider would show at the spawn point.
                HideUnboundShell(shell);

                Plugin.LogInfo(
                    $"Poster {index + 1}: received network shell before " +
                    "the local poster was ready. Deferring bind.");
                return;
            }

            PosterEntry entry = Entries[index];
            // The host's scale and source size are stored on every bind, even for the same shell.
            // That way later resizes on this client follow the host.
            entry.HostScale = state.Scale;
            entry.HostSourceWidth = state.SourceWidth;
            entry.HostSourceHeight = state.SourceHeight;

            // Rebinding the same shell skips configuration but still reapplies the transform and
            // dimensions from the newer state.
            bool alreadySameShell = entry.Shell == shell;

            if (!alreadySameShell)
            {
                GameObject poster = entry.Poster;

                if (poster == null)
                {
                    Plugin.LogWarning(
                        $"Cannot bind Poster {index + 1}: local " +
                        "CustomPosters poster reference is missing.");
                    return;
                }

                if (entry.Shell != null)
                {
                    Plugin.LogWarning(
                        $"Poster {index + 1} already had a shell bound; " +
                        "replacing it with the newly received network shell.");
                }

                bool configured = ConfigureShell(
                    index,
                    shell,
                    poster);

                if (!configured)
                {
                    Plugin.LogError(
                        "Failed to configure received network shell for " +
                        $"Poster {index + 1}.");
                    return;
                }

                entry.Shell = shell;

                Plugin.LogInfo(
                    $"Poster {index + 1}: bound received network shell " +
                    "(client-side).");
            }

            if (state.IsPublished)
            {
                ApplyPublishedTransform(index, state);
            }
            else
            {
                SyncPosterToShell(index);
            }

            ApplyDimensionsToShell(index);
        }

        private static void ApplyPublishedTransform(
            int index,
            PosterSlotState state)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            PosterEntry entry = Entries[index];

            if (entry.Shell == null)
                return;

            PlaceableShipObject placeable =
                entry.Shell.GetComponentInChildren<PlaceableShipObject>();

            if (placeable == null)
            {
                Plugin.LogWarning(
                    $"Cannot apply network placement to Poster {index + 1}: " +
                    "shell has no PlaceableShipObject.");
                return;
            }

            if (ShipBuildModeManager.Instance == null)
            {
                Plugin.LogWarning(
                    $"Cannot apply network placement to Poster {index + 1}: " +
                    "ShipBuildModeManager.Instance is null.");
                return;
            }

            // Placement goes through the build-mode manager, so the game's own placement
            // bookkeeping updates as if a player had moved the object. The final false argument is
            // passed as given.
            ShipBuildModeManager.Instance.PlaceShipObject(
                state.Position,
                state.Rotation.eulerAngles,
                placeable,
                false);

            // The picture follows the shell after every placement, so what is seen on the wall
            // matches the placeable collider.
            SyncPosterToShell(index);

            Plugin.LogInfo(
                $"Poster {index + 1}: applied authoritative network " +
                $"placement: position={state.Position}, " +
                $"rotation={state.Rotation.eulerAngles}.");
        }

        private static void HideUnboundShell(GameObject shell)
        {
            if (shell == null)
                return;

            Renderer[] renderers =
                shell.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
                renderer.enabled = false;

            Collider[] colliders =
                shell.GetComponentsInChildren<Collider>(true);

            foreach (Collider collider in colliders)
                collider.enabled = false;
        }

        /// <summary>
        /// This runs when leaving a lobby. It drops the references but destroys no shells, unlike
        /// ClearPosters.
        /// </summary>
        public static void ResetSession()
        {
            // The next lobby may allocate different unlockable IDs. Keep no
            // old poster binding, pending shell, or client-only warning
            // suppression across sessions.
            Entries.Clear();
            PendingShellBinds.Clear();
            PendingShellStates.Clear();
            _loggedClientShellSkip = false;

            Plugin.LogInfo("PosterFeature: session state cleared.");
        }

        // On remote clients, returns the scale the host replicated for this
        // slot, once it has been received.
        internal static bool TryGetHostScale(int index, out float scale)
        {
            // A scale of 0 means no host scale yet. Callers on the host, or before the bind, get
            // false and use their local config.
            scale = 0f;
            if (!PosterNet.IsRemoteClient ||
                index < 0 || index >= Entries.Count)
                return false;
            scale = Entries[index].HostScale;
            return scale > 0f;
        }

        // On remote clients, prefer the host's source dimensions when they
        // were received; otherwise use the local source dimensions.
        private static int EffectiveSourceWidth(PosterEntry entry)
        {
            // The host pair is used only when both width and height arrived. A half-received pair
            // never mixes with local values.
            return PosterNet.IsRemoteClient &&
                entry.HostSourceWidth > 0 && entry.HostSourceHeight > 0
                ? entry.HostSourceWidth
                : entry.SourceWidthPixels;
        }

        private static int EffectiveSourceHeight(PosterEntry entry)
        {
            return PosterNet.IsRemoteClient &&
                entry.HostSourceWidth > 0 && entry.HostSourceHeight > 0
                ? entry.HostSourceHeight
                : entry.SourceHeightPixels;
        }

        // The tilt portion of a correctly hung slot (lean + optional static
        // tilt offsets). Its inverse isolates accidental cross-axis drift.
        private static Quaternion GetBaseRotation(PosterEntry entry)
        {
            return Quaternion.Euler(
                entry.OriginalEuler.x + PosterConfig.GetTiltX(entry.Index),
                entry.OriginalEuler.y,
                entry.OriginalEuler.z + PosterConfig.GetTiltZ(entry.Index));
        }

        /// <summary>
        /// Returns the base rotation turned only about world Y by the yaw found in the placed
        /// rotation. It is used to strip roll or pitch that a save accumulated.
        /// </summary>
        private static Quaternion KeepOnlyYaw(
            Quaternion placed,
            Quaternion baseRotation)
        {
            // The delta is the placed rotation with the base tilt removed. For an upright
            // placement it holds only yaw, so its x and z parts stay near zero.
            Quaternion delta = placed * Quaternion.Inverse(baseRotation);
            // This projects the delta onto the Y axis by keeping only its y and w parts and
            // renormalizing. A 90-degree yaw with some accidental roll keeps the 90-degree yaw and
            // drops the roll.
            float mag = Mathf.Sqrt(
                delta.y * delta.y + delta.w * delta.w);
            // Below this magnitude the delta is close to a 180-degree turn about a horizontal
            // axis, with no usable yaw, so the plain base rotation is returned instead of dividing
            // by a near-zero value.
            if (mag < 1e-5f)
                return baseRotation;

            Quaternion yawOnly = new Quaternion(
                0f, delta.y / mag, 0f, delta.w / mag);
            // The yaw is applied on the left, in world space, so the base lean and tilt stay
            // unchanged under it.
            return yawOnly * baseRotation;
        }

        // Reports saved placements whose rotation deviates from an upright,
        // yaw-only rotation by more than one degree, together with the
        // corrected rotation.
        internal static bool TryGetHealedPlacement(
            int index,
            out Vector3 position,
            out Vector3 healedRotation)
        {
            position = Vector3.zero;
            healedRotation = Vector3.zero;

            if (index < 0 || index >= Entries.Count)
                return false;

            PosterEntry entry = Entries[index];

            // The header is read fresh from the game's unlockable list, so this reflects whatever
            // the last save or move wrote.
            var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables == null ||
                entry.UnlockableId < 0 ||
                entry.UnlockableId >= unlockables.Count)
                return false;

            UnlockableItem header = unlockables[entry.UnlockableId];
            if (header == null || !header.hasBeenMoved)
                return false;

            Quaternion placed = Quaternion.Euler(header.placedRotation);
            Quaternion yawOnly = KeepOnlyYaw(placed, GetBaseRotation(entry));

            // The same one-degree tolerance as the restore heal is used, so both paths agree on
            // which saves count as corrupt.
            if (Quaternion.Angle(placed, yawOnly) <= 1f)
                return false;

            position = header.placedPosition;
            healedRotation = yawOnly.eulerAngles;
            return true;
        }

        private static void FlushPendingShellBind(int index)
        {
            if (!PendingShellBinds.TryGetValue(
                    index,
                    out GameObject shell))
                return;

            // The entries are removed before binding. BindClientShell can defer again, and it must
            // be able to store a new pending entry without the flush deleting it.
            PendingShellBinds.Remove(index);

            // If no state was stored, the default struct is used. Its IsPublished is false, so the
            // bind falls back to following the shell.
            PendingShellStates.TryGetValue(
                index,
                out PosterSlotState state);
            PendingShellStates.Remove(index);

            // The shell may have been destroyed while it waited. A destroyed object compares equal
            // to null and is simply dropped.
            if (shell == null)
                return;

            Plugin.LogInfo(
                $"Poster {index + 1}: local poster is now ready; binding " +
                "network shell that arrived earlier.");

            BindClientShell(index, shell, state);
        }

        public static void CreateShells()
        {
            if (Entries.Count == 0)
            {
                Plugin.LogWarning(
                    "Cannot create poster shells: no posters registered.");
                return;
            }

            // Build-mode shells are authoritative gameplay objects.
            // For networking to work correctly, they must always be
            // created by the host/server first.
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer)
            {
                // Clients call this repeatedly, so the skip is logged once per session.
                // ResetSession clears the flag.
                if (!_loggedClientShellSkip)
                {
                    _loggedClientShellSkip = true;

                    Plugin.LogInfo(
                        "Skipping poster shell creation on client. " +
                        "Shells are created by the host/server.");
                }

                return;
            }

            GameObject classicPaintingPrefab =
                FindClassicPaintingPrefab();

            if (classicPaintingPrefab == null)
            {
                Plugin.LogError(
                    "Could not find ClassicPaintingContainer prefab.");
                return;
            }

            // Entries never holds more than MovablePosterCount items. The Min only guards against
            // that limit changing.
            int count =
                Mathf.Min(
                    MovablePosterCount,
                    Entries.Count);

            Plugin.LogInfo(
                "Creating vanilla-build-mode shells for " +
                $"{count} posters...");

            for (int i = 0; i < count; i++)
            {
                CreateShell(
                    i,
                    classicPaintingPrefab);
            }

            Plugin.LogInfo(
                "Finished creating poster shells. " +
                $"Created {count} independent shells.");
        }

        private static void CreateShell(
            int index,
            GameObject classicPaintingPrefab)
        {
            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot create poster shell: invalid poster index " +
                    $"{index}.");
                return;
            }

            PosterEntry entry = Entries[index];
            GameObject poster = entry.Poster;

            if (poster == null)
            {
                Plugin.LogWarning(
                    $"Cannot create shell: Poster {index + 1} is null.");
                return;
            }

            // The method can run more than once. A slot that already has a shell is left alone, so
            // no duplicate network object is spawned.
            if (entry.Shell != null)
            {
                Plugin.LogInfo(
                    $"Poster {index + 1} shell already exists.");
                return;
            }

            // Each poster already has a dedicated synthetic unlockable ID.
            // Reuse the original poster's ID directly so the shell behaves
            // exactly like a normally spawned build-mode poster.
            int assignedUnlockableId =
                entry.UnlockableId;

            if (assignedUnlockableId < 0)
            {
                Plugin.LogWarning(
                    $"Cannot create shell: Poster {index + 1} has " +
                    "no unlockable ID.");
                return;
            }

            Plugin.LogInfo(
                $"Creating ClassicPaintingContainer shell for " +
                $"Poster {index + 1} " +
                $"(unlockable ID {assignedUnlockableId})...");

            GameObject shell =
                UnityEngine.Object.Instantiate(classicPaintingPrefab);

            shell.name =
                $"MovePosters_Poster{index + 1}_Shell";

            bool configured =
                ConfigureShell(
                    index,
                    shell,
                    poster);

            if (!configured)
            {
                // Configuration failed before entry.Shell was assigned, so only the instance needs
                // destroying here.
                UnityEngine.Object.Destroy(shell);
                return;
            }

            // Register this shell before Spawn(). The spawn process may call
            // our replicated OnSlotStateChanged notification before Unity
            // executes the code following Spawn().
            entry.Shell = shell;

            //
            // -----------------------------------------------------------
            // NETWORK SPAWN THE SHELL
            //
            // Calling Spawn() on the NetworkObject is the standard way to
            // mark an object as network authoritative.
            // -----------------------------------------------------------
            //

            NetworkObject networkObject =
                shell.GetComponent<NetworkObject>();

            if (networkObject == null)
            {
                Plugin.LogError(
                    $"Poster {index + 1} shell has no NetworkObject.");

                UnityEngine.Object.Destroy(shell);

                // The entry was already pointing at this shell. It is cleared so later calls do
                // not act on a destroyed object.
                entry.Shell = null;
                entry.PosterVisual = null;

                return;
            }

            // Spawn is skipped when the object is already spawned, since spawning a live
            // NetworkObject again is not allowed.
            if (!networkObject.IsSpawned)
            {
                networkObject.Spawn();

                Plugin.LogInfo(
                    $"Spawned Poster {index + 1} shell as " +
                    $"network object. NetworkObjectId=" +
                    $"{networkObject.NetworkObjectId}");
            }

            // The order matters. The restore runs after Spawn so the build-mode placement acts on
            // a live network object. Dimensions come next, and the state is published last so the
            // snapshot holds the final transform and size.
            RestoreSavedTransform(index);
            ApplyDimensionsToShell(index);
            PublishSlotState(index);

            Plugin.LogInfo(
                $"Created Poster {index + 1} vanilla-build-mode shell " +
                $"with unlockable ID {assignedUnlockableId}.");
        }

        public static void RestoreSavedTransform(int index)
        {
            if (index < 0 ||
                index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot restore poster transform: invalid poster index " +
                    $"{index}.");
                return;
            }

            PosterEntry entry = Entries[index];

            if (entry.Shell == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: shell is null.");
                return;
            }

            if (entry.UnlockableId < 0)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: unlockable ID is " +
                    "invalid.");
                return;
            }

            // -----------------------------------------------------------
            // READ SAVED TRANSFORM DIRECTLY FROM STARTOFROUND
            //
            // This avoids depending on reflection or an intermediate bridge.
            // -----------------------------------------------------------
            StartOfRound startOfRound =
                StartOfRound.Instance;

            if (startOfRound == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    "StartOfRound.Instance is null.");
                return;
            }

            if (startOfRound.unlockablesList == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    "UnlockablesList is null.");
                return;
            }

            List<UnlockableItem> unlockables =
                startOfRound.unlockablesList.unlockables;

            // Negative IDs were already rejected above, so only the upper bound is left to check
            // here.
            if (entry.UnlockableId >= unlockables.Count)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    $"unlockable ID {entry.UnlockableId} is outside " +
                    $"unlockable list count {unlockables.Count}.");
                return;
            }

            UnlockableItem unlockableItem =
                unlockables[entry.UnlockableId];

            if (unlockableItem == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    "unlockable is null.");
                return;
            }

            Plugin.LogInfo(
                $"Poster {index + 1} saved unlockable data: " +
                $"id={entry.UnlockableId}, " +
                $"hasBeenMoved={unlockableItem.hasBeenMoved}, " +
                $"position={unlockableItem.placedPosition}, " +
                $"rotation={unlockableItem.placedRotation}");

            // A slot never moved by the player keeps the picture's own wall position that
            // ConfigureShell copied.
            if (!unlockableItem.hasBeenMoved)
            {
                Plugin.LogInfo(
                    $"Poster {index + 1} has no saved moved " +
                    "transform. Keeping default position.");
                return;
            }

            PlaceableShipObject placeable =
                entry.Shell.GetComponentInChildren<PlaceableShipObject>();

            if (placeable == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    "shell has no PlaceableShipObject.");
                return;
            }

            Plugin.LogInfo(
                $"Restoring Poster {index + 1}: " +
                $"position={unlockableItem.placedPosition}, " +
                $"rotation={unlockableItem.placedRotation}");

            if (ShipBuildModeManager.Instance == null)
            {
                Plugin.LogWarning(
                    $"Cannot restore Poster {index + 1}: " +
                    "ShipBuildModeManager.Instance is null.");
                return;
            }

            Vector3 restoreEuler =
                unlockableItem.placedRotation;

            Quaternion rawRestored =
                Quaternion.Euler(restoreEuler);

            // -----------------------------------------------------------
            // SAFETY HEAL FOR A CORRUPTED SAVED ROTATION
            //
            // A poster is a wall-mounted panel: its placed rotation should
            // differ from its upright base rotation only by yaw. A saved
            // rotation that was spun around the horizontal axis would restore
            // the poster sideways / flat. When that is detected, restore the
            // upright rotation (preserving the real wall yaw) instead of the
            // corrupt one, so an existing corrupted world self-heals on load.
            // -----------------------------------------------------------
            Quaternion uprightYawOnly =
                KeepOnlyYaw(
                    rawRestored,
                    GetBaseRotation(entry));

            // A one-degree tolerance absorbs float noise from the Euler round trip, so a save that
            // is already upright is restored as stored and only real cross-axis drift is replaced.
            if (Quaternion.Angle(rawRestored, uprightYawOnly) > 1f)
            {
                Plugin.LogWarning(
                    $"Poster {index + 1}: saved rotation {restoreEuler} is " +
                    $"not upright; restoring {uprightYawOnly.eulerAngles} " +
                    "instead.");
                restoreEuler = uprightYawOnly.eulerAngles;
            }

            ShipBuildModeManager.Instance.PlaceShipObject(
                unlockableItem.placedPosition,
                restoreEuler,
                placeable,
                false);

            SyncPosterToShell(index);

            Plugin.LogInfo(
                $"Poster {index + 1} restored successfully: " +
                $"shellPosition={entry.Shell.transform.position}, " +
                $"shellRotation={entry.Shell.transform.eulerAngles}");
        }

        private static bool ConfigureShell(
            int index,
            GameObject shell,
            GameObject poster)
        {
            if (shell == null || poster == null)
                return false;

            if (index < 0 || index >= Entries.Count)
            {
                Plugin.LogWarning(
                    "Cannot configure poster shell: " +
                    $"invalid index {index}");

                return false;
            }

            int assignedUnlockableId =
                Entries[index].UnlockableId;

            if (assignedUnlockableId < 0)
            {
                Plugin.LogWarning(
                    $"Cannot configure Poster {index + 1} shell: " +
                    "no unlockable ID.");

                return false;
            }

            //
            // -----------------------------------------------------------
            // PREVENT CLASSICPAINTINGCONTAINER FROM PARENTING ITSELF
            //
            // This disables the component on the prefab instance itself.
            // -----------------------------------------------------------
            //

            AutoParentToShip autoParent =
                shell.GetComponent<AutoParentToShip>();

            if (autoParent != null)
            {
                // Disabling it stops the painting container from reparenting itself. The shell
                // then keeps the world transform set below.
                autoParent.enabled = false;

                Plugin.LogInfo(
                    "Disabled AutoParentToShip while configuring " +
                    $"Poster {index + 1} shell.");
            }

            //
            // -----------------------------------------------------------
            // KEEP THE SHELL ACTIVE
            // -----------------------------------------------------------
            //

            shell.SetActive(true);

            //
            // -----------------------------------------------------------
            // CONFIGURE PLACEABLE SHIP OBJECT
            //
            // This is what makes the shell intentionally placeable.
            // -----------------------------------------------------------
            //

            PlaceableShipObject placeable =
                shell.GetComponentInChildren<PlaceableShipObject>();

            if (placeable == null)
            {
                Plugin.LogError(
                    $"Poster {index + 1} shell has no " +
                    "PlaceableShipObject.");
                return false;
            }

            // Sharing the picture's unlockable ID makes build mode and the save file treat the
            // shell as that unlockable. Its placed position and rotation are saved under this ID.
            placeable.unlockableID =
                assignedUnlockableId;

            placeable.AllowPlacementOnWalls = true;
            placeable.AllowPlacementOnCounters = true;

            // Keep the empirically matched wall offset that produces the
            // intended registered poster placement.
            placeable.overrideWallOffset = true;
            // The shell sits 0.01 units off the wall surface. RestoreSavedTransform and the
            // published placements rely on this offset for the picture to line up.
            placeable.wallOffset = 0.01f;

            BoxCollider collider =
                placeable.placeObjectCollider as BoxCollider;

            if (collider == null)
            {
                Plugin.LogError(
                    $"Poster {index + 1} shell " +
                    "PlaceableShipObject has no BoxCollider " +
                    "placement collider.");
                return false;
            }

            //
            // -----------------------------------------------------------
            // HIDE THE VANILLA PAINTING RENDERERS
            //
            // We do not want to see the vanilla 7:9 painting.
            // -----------------------------------------------------------
            //

            MeshRenderer[] vanillaMeshRenderers =
                shell.GetComponentsInChildren<MeshRenderer>(true);

            foreach (MeshRenderer meshRenderer in vanillaMeshRenderers)
            {
                // Every painting renderer is turned off, including inactive children. The copied
                // poster mesh is added after this, so it is not affected.
                meshRenderer.enabled = false;
            }

            //
            // -----------------------------------------------------------
            // CREATE A DUPLICATE OF THE CUSTOM POSTER VISUAL
            //
            // Kept disabled because this copied visual is
            // only used for mesh and material metadata.
            // -----------------------------------------------------------
            //

            GameObject posterVisual =
                CreatePosterVisual(shell, poster);

            if (posterVisual == null)
            {
                Plugin.LogError(
                    $"Could not create Poster {index + 1} visual.");
                return false;
            }

            // PosterVisual is stored before the later checks. A failure further on can leave it
            // set while the shell itself is never recorded.
            Entries[index].PosterVisual =
                posterVisual;

            MeshFilter meshFilter =
                posterVisual.GetComponent<MeshFilter>();

            if (meshFilter == null ||
                meshFilter.sharedMesh == null)
            {
                Plugin.LogError(
                    $"Poster {index + 1} visual has no usable MeshFilter.");
                return false;
            }

            //
            // -----------------------------------------------------------
            // ASSIGN OUR POSTER VISUAL INTO THE BUILD MANAGER
            // -----------------------------------------------------------
            //

            placeable.mainMesh = meshFilter;
            // Build mode draws its placement ghost from mainMesh and mainTransform. Pointing them
            // at the copy makes the ghost take the poster's shape and scale.
            placeable.mainTransform = posterVisual.transform;

            //
            // -----------------------------------------------------------
            // RESIZE THE COLLIDER TO MATCH THE COPIED VISUAL
            //
            // This is critical.
            // Without it, the original 7:9 collider remains active.
            // -----------------------------------------------------------
            //

            Transform colliderTransform = collider.transform;

            // The collider's own transform is zeroed so its center and size are expressed directly
            // in the shell's space, the same space as the visual.
            colliderTransform.localPosition = Vector3.zero;
            colliderTransform.localRotation = Quaternion.identity;

            Vector3 meshBoundsSize =
                meshFilter.sharedMesh.bounds.size;

            Vector3 meshBoundsCenter =
                meshFilter.sharedMesh.bounds.center;

            // Each in-plane side has a minimum of 0.05 units. A degenerate or tiny mesh still
            // leaves a collider that build-mode raycasts can hit.
            Vector3 scaledColliderSize =
                new Vector3(
                    Mathf.Max(
                        meshBoundsSize.x,
                        0.05f),

                    Mathf.Max(
                        meshBoundsSize.y,
                        0.05f),

                    // Keep the invisible collider slab thin. Only the two
                    // poster-plane dimensions should follow the custom
                    // aspect ratio.
                    0.01f);

            Vector3 colliderSize =
                PosterConfig.GetShellSize(
                    index,
                    EffectiveSourceWidth(Entries[index]),
                    EffectiveSourceHeight(Entries[index]),
                    scaledColliderSize);

            Vector3 visualScale =
                PosterConfig.GetShellVisualScale(
                    index,
                    EffectiveSourceWidth(Entries[index]),
                    EffectiveSourceHeight(Entries[index]),
                    meshBoundsSize);

            posterVisual.transform.localScale = visualScale;

            // The center is scaled by the same factor as the visual, so the collider stays
            // centered on the visual when the mesh pivot is off-center.
            Vector3 colliderCenter =
                Vector3.Scale(
                    meshBoundsCenter,
                    visualScale);

            collider.size =
                colliderSize;

            collider.center =
                colliderCenter;

            int placeableLayer =
                LayerMask.NameToLayer("PlaceableObject");

            // Fall back to the known layer index when the name lookup fails.
            if (placeableLayer < 0)
            {
                // Build mode looks for placeable objects by this layer and tag. Without them the
                // shell cannot be picked up.
                placeableLayer = 26;
            }

            collider.gameObject.layer =
                placeableLayer;

            collider.gameObject.tag =
                "PlaceableObject";

            collider.enabled = true;

            //
            // -----------------------------------------------------------
            // DISABLE ALL OTHER COLLIDERS
            //
            // Vanilla PlaceableShipObject can include additional
            // helper colliders that would obscure the poster.
            // -----------------------------------------------------------
            //

            Collider[] allColliders =
                shell.GetComponentsInChildren<Collider>(true);

            foreach (Collider possibleCollider
                in allColliders)
            {
                // Only the placement collider stays enabled, so build-mode raycasts land on it and
                // not on the painting's other colliders.
                if (possibleCollider != collider)
                {
                    possibleCollider.enabled = false;
                }
            }

            //
            // -----------------------------------------------------------
            // MATCH THE ORIGINAL CUSTOM POSTER TRANSFORM
            //
            // We intentionally do NOT snap to the mounted wall.
            // This preserves the exact position created by
            // CustomPosters and MovePosters.
            // -----------------------------------------------------------
            //

            shell.transform.position =
                poster.transform.position;

            Vector3 originalPosterEuler =
                poster.transform.eulerAngles;

            // The same formula appears in GetBaseRotation. The heal code assumes a fresh shell
            // starts exactly at that base rotation.
            shell.transform.rotation =
                Quaternion.Euler(
                    originalPosterEuler.x +
                    PosterConfig.GetTiltX(index),

                    originalPosterEuler.y,

                    originalPosterEuler.z +
                    PosterConfig.GetTiltZ(index));

            // -----------------------------------------------------------
            // WALL-MOUNTED POSTER ORIENTATION
            // -----------------------------------------------------------
            // Keep the copied visual aligned with shell:
            //
            // localPosition = Vector3.zero
            // localRotation = Quaternion.identity
            // -----------------------------------------------------------

            posterVisual.transform.localPosition =
                Vector3.zero;

            posterVisual.transform.localRotation =
                Quaternion.identity;

            Plugin.LogInfo(
                "POSTER SHELL CONFIG: " +
                $"Poster {index + 1} | " +
                $"sourcePixels=" +
                $"{Entries[index].SourceWidthPixels}x" +
                $"{Entries[index].SourceHeightPixels} | " +
                $"scale={PosterConfig.GetScale(index):0.###}x | " +
                $"unitySize={colliderSize} | " +
                $"visualScale={visualScale}");

            Plugin.LogInfo(
                $"FINAL Poster {index + 1} shell: " +
                $"position={shell.transform.position}, " +
                $"rotation="
                + $"{shell.transform.rotation.eulerAngles}");

            Plugin.LogInfo(
                $"FINAL Poster {index + 1} visual: " +
                $"mesh={meshFilter.sharedMesh.name}, " +
                $"position={posterVisual.transform.position}, " +
                $"rotation="
                + $"{posterVisual.transform.rotation.eulerAngles}, " +
                $"scale={posterVisual.transform.localScale}");

            Plugin.LogInfo(
                $"FINAL Poster {index + 1} placement collider: " +
                $"position={collider.transform.position}, " +
                $"rotation="
                + $"{collider.transform.eulerAngles}, " +
                $"center={collider.center}, " +
                $"size={collider.size}, " +
                $"layer={collider.gameObject.layer}, " +
                $"tag="
                + $"{collider.gameObject.tag}");

            return true;
        }

        private static GameObject CreatePosterVisual(
            GameObject shell,
            GameObject poster)
        {
            if (shell == null ||
                poster == null)
                return null;

            MeshFilter sourceMeshFilter =
                poster.GetComponent<MeshFilter>();

            if (sourceMeshFilter == null)
            {
                Plugin.LogWarning(
                    $"Poster {poster.name} has no MeshFilter.");
                return null;
            }

            if (sourceMeshFilter.sharedMesh == null)
            {
                Plugin.LogWarning(
                    $"Poster {poster.name} has no mesh.");
                return null;
            }

            MeshRenderer sourceMeshRenderer =
                poster.GetComponent<MeshRenderer>();

            if (sourceMeshRenderer == null)
            {
                Plugin.LogWarning(
                    $"Poster {poster.name} has no MeshRenderer.");
                return null;
            }

            GameObject visualRoot =
                new GameObject("PosterVisual");

            visualRoot.transform.SetParent(
                shell.transform,
                false);

            visualRoot.transform.localPosition =
                Vector3.zero;

            visualRoot.transform.localRotation =
                Quaternion.identity;

            visualRoot.transform.localScale =
                Vector3.one;

            MeshFilter meshFilter =
                visualRoot.AddComponent<MeshFilter>();

            //
            // -----------------------------------------------------------
            // CREATE A MESH COPY
            //
            // We also swap winding order so the poster image
            // survives the 180-degree yaw rotation.
            // -----------------------------------------------------------
            //

            Mesh originalMesh =
                sourceMeshFilter.sharedMesh;

            // The mesh is copied, so reversing its winding does not change the shared mesh the
            // real picture keeps drawing.
            Mesh newMesh =
                UnityEngine.Object.Instantiate(originalMesh);

            int[] triangles =
                newMesh.triangles;

            // Swapping the first and third index of each triangle flips which side faces front. A
            // trailing partial triangle, if any, is left as it is.
            for (int i = 0;
                 i + 2 < triangles.Length;
                 i += 3)
            {
                int temp =
                    triangles[i];

                triangles[i] =
                    triangles[i + 2];

                triangles[i + 2] =
                    temp;
            }

            newMesh.triangles = triangles;
            // Normals and bounds are rebuilt after the swap. The bounds are read later to size the
            // collider and scale the visual.
            newMesh.RecalculateNormals();
            newMesh.RecalculateBounds();

            meshFilter.sharedMesh = newMesh;

            MeshRenderer meshRenderer =
                visualRoot.AddComponent<MeshRenderer>();

            //
            // -----------------------------------------------------------
            // COPY THE ORIGINAL MATERIALS
            //
            // This preserves CustomPosters textures.
            //
            // The renderer stays disabled; the copy only supplies mesh and
            // material data.
            // -----------------------------------------------------------
            //

            meshRenderer.sharedMaterials =
                sourceMeshRenderer.sharedMaterials;

            // It stays hidden because the real picture is what players see. The copy exists for
            // build mode's mesh, transform and material data.
            meshRenderer.enabled = false;

            meshRenderer.shadowCastingMode =
                sourceMeshRenderer.shadowCastingMode;

            meshRenderer.receiveShadows =
                sourceMeshRenderer.receiveShadows;

            meshRenderer.lightProbeUsage =
                sourceMeshRenderer.lightProbeUsage;

            meshRenderer.reflectionProbeUsage =
                sourceMeshRenderer.reflectionProbeUsage;

            Plugin.LogInfo(
                $"Created PosterVisual from {poster.name}: " +
                $"mesh={meshFilter.sharedMesh.name}, " +
                $"materials={meshRenderer.sharedMaterials.Length}");

            return visualRoot;
        }

        private static GameObject FindClassicPaintingPrefab()
        {
            GameObject[] allObjects =
                Resources.FindObjectsOfTypeAll<GameObject>();

            foreach (GameObject candidate in allObjects)
            {
                if (candidate == null)
                    continue;

                // The match is by exact name, with NetworkObject and PlaceableShipObject both
                // required. The first such object found among all loaded objects, prefab or
                // instance, is returned.
                if (candidate.name != "ClassicPaintingContainer")
                    continue;

                NetworkObject networkObject =
                    candidate.GetComponent<NetworkObject>();

                if (networkObject == null)
                    continue;

                PlaceableShipObject placeable =
                    candidate.GetComponentInChildren<
                        PlaceableShipObject>();

                if (placeable == null)
                    continue;

                Plugin.LogInfo(
                    "Found ClassicPaintingContainer prefab.");

                return candidate;
            }

            return null;
        }

        public static void ClearPosters()
        {
            foreach (PosterEntry entry in Entries)
            {
                if (entry.Shell != null)
                {
                    // Destroy is deferred to the end of the frame. The shells are gone only after
                    // this method returns.
                    UnityEngine.Object.Destroy(entry.Shell);
                }
            }

            // The pending shell maps and the client log flag are kept. ResetSession is the one
            // that clears them.
            Entries.Clear();

            Plugin.LogDebug(
                "Cleared registered posters.");
        }

        private static void LogPosterDiagnostics(GameObject poster)
        {
            Component[] components =
                poster.GetComponents<Component>();

            foreach (Component component in components)
            {
                if (component == null)
                    continue;

                Plugin.LogInfo(
                    "  Component: " +
                    component.GetType().FullName);
            }

            Collider[] colliders =
                poster.GetComponentsInChildren<Collider>(true);

            if (colliders.Length == 0)
            {
                Plugin.LogInfo("  Collider: NONE");
            }
            else
            {
                foreach (Collider collider in colliders)
                {
                    Plugin.LogInfo(
                        "  Collider: " +
                        collider.GetType().FullName +
                        $", enabled={collider.enabled}" +
                        $", isTrigger={collider.isTrigger}");
                }
            }

            MeshFilter meshFilter =
                poster.GetComponent<MeshFilter>();

            if (meshFilter != null &&
                meshFilter.sharedMesh != null)
            {
                Mesh mesh = meshFilter.sharedMesh;

                Plugin.LogInfo(
                    $"  Mesh: {mesh.name}" +
                    $", vertices={mesh.vertexCount}" +
                    $", boundsCenter={mesh.bounds.center}" +
                    $", boundsSize="
                    + $"{mesh.bounds.size}");
            }
            else
            {
                Plugin.LogInfo("  Mesh: NONE");
            }

            Transform t =
                poster.transform;

            Plugin.LogInfo(
                $"Position: {t.position}, " +
                $"Rotation: {t.rotation}, " +
                $"Forward: {t.forward}, " +
                $"Up: {t.up}, " +
                $"Right: {t.right}");

            int posterIndex =
                GetPosterIndex(poster);

            if (posterIndex >= 0 &&
                posterIndex < MovablePosterCount)
            {
                Vector2 sourcePixels =
                    GetSourceDimensionsPixels(posterIndex);

                Plugin.LogInfo(
                    $"POSTER GEOMETRY CONFIG: " +
                    $"Poster{posterIndex + 1} | " +
                    $"sourcePixels=" +
                    $"{sourcePixels.x:0}x" +
                    $"{sourcePixels.y:0} | " +
                    $"scale=" +
                    $"{PosterConfig.GetScale(posterIndex):0.###}x");
            }
        }

        public static void LogBuildModeState()
        {
            ShipBuildModeManager build =
                ShipBuildModeManager.Instance;

            if (build == null)
            {
                Plugin.LogWarning(
                    "ShipBuildModeManager.Instance is null.");
                return;
            }

            Plugin.LogInfo(
                "ShipBuildModeManager found: " +
                $"InBuildMode={build.InBuildMode}");

            if (Entries.Count == 0)
            {
                Plugin.LogWarning(
                    "No poster entries exist.");
                return;
            }

            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                {
                    Plugin.LogWarning(
                        $"Poster {i + 1} shell is null.");
                    continue;
                }

                PlaceableShipObject placeable =
                    shell.GetComponentInChildren<
                        PlaceableShipObject>();

                if (placeable == null)
                {
                    Plugin.LogWarning(
                        $"Poster {i + 1} shell has no " +
                        "PlaceableShipObject.");
                    continue;
                }

                Plugin.LogInfo(
                    $"Poster {i + 1} shell " +
                    "PlaceableShipObject: " +
                    $"{placeable.gameObject.name}");

                Plugin.LogInfo(
                    $"Poster {i + 1} shell layer=" +
                    $"{placeable.gameObject.layer}");

                if (placeable.placeObjectCollider != null)
                {
                    Plugin.LogInfo(
                        $"Poster {i + 1} shell collider layer=" +
                        $"{placeable.placeObjectCollider.gameObject.layer}");

                    Plugin.LogInfo(
                        $"Poster {i + 1} shell collider tag=" +
                        $"{placeable.placeObjectCollider.gameObject.tag}");
                }

                Plugin.LogInfo(
                    $"Poster {i + 1} shell mainMesh=" +
                    $"{(placeable.mainMesh?.gameObject.name ?? "NULL")}");

                Plugin.LogInfo(
                    $"Poster {i + 1} shell mainMesh.mesh=" +
                    $"{(placeable.mainMesh?.sharedMesh?.name ?? "NULL")}");
            }
        }

        public static void TestShellRaycast()
        {
            if (Entries.Count == 0)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: no posters.");
                return;
            }

            GameNetcodeStuff.PlayerControllerB player =
                GameNetworkManager.Instance.localPlayerController;

            if (player == null)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: local player " +
                    "is null.");
                return;
            }

            Camera camera =
                player.gameplayCamera;

            if (camera == null)
            {
                Plugin.LogWarning(
                    "Cannot test shell raycast: gameplay camera " +
                    "is null.");
                return;
            }

            Ray ray =
                new Ray(
                    camera.transform.position,
                    camera.transform.forward);

            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                    continue;

                PlaceableShipObject placeable =
                    shell.GetComponentInChildren<
                        PlaceableShipObject>();

                if (placeable == null)
                    continue;

                Collider collider =
                    placeable.placeObjectCollider;

                if (collider == null)
                    continue;

                int previousLayer =
                    collider.gameObject.layer;

                // The mask holds only the collider's current layer, so the probe reports only hits
                // on that layer within 4 units.
                int tempPlaceableLayer =
                    1 << previousLayer;

                bool hit =
                    Physics.Raycast(
                        ray,
                        out RaycastHit hitInfo,
                        4f,
                        tempPlaceableLayer,
                        QueryTriggerInteraction.Ignore);

                if (hit)
                {
                    Plugin.LogInfo(
                        $"POSTER {i + 1} TEST RAY HIT: " +
                        $"object=" +
                        $"{hitInfo.collider.gameObject.name}" +
                        ", tag=" +
                        $"{hitInfo.collider.gameObject.tag}" +
                        $", layer=" +
                        $"{hitInfo.collider.gameObject.layer}" +
                        $", distance=" +
                        $"{hitInfo.distance}");
                }
            }
        }

        public static void LogTestShellTransform()
        {
            for (int i = 0;
                 i < Entries.Count;
                 i++)
            {
                GameObject shell =
                    Entries[i].Shell;

                if (shell == null)
                    continue;

                Plugin.LogInfo(
                    $"POSTER {i + 1} SHELL TRANSFORM: " +
                    $"position={shell.transform.position}" +
                    $", rotation="
                    + $"{shell.transform.rotation.eulerAngles}");
            }
        }

        public static void ApplyConfigToShell(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            ApplyDimensionsToShell(index);
            PublishSlotState(index);
        }

        /// <summary>
        /// This recomputes the visual scale, the collider and the real picture's scale from the
        /// current source size and config. Without a shell or copied visual it does nothing;
        /// ConfigureShell applies the same sizing later.
        /// </summary>
        private static void ApplyDimensionsToShell(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return;

            PosterEntry entry = Entries[index];
            if (entry.Shell == null)
            {
                Plugin.LogDebug(
                    $"Poster {index + 1} dimensions changed, " +
                    "but its shell does not exist yet.");
                return;
            }

            PlaceableShipObject placeable =
                entry.Shell.GetComponentInChildren<PlaceableShipObject>();

            if (placeable == null)
            {
                Plugin.LogWarning(
                    $"Poster {index + 1} shell has no " +
                    "PlaceableShipObject.");
                return;
            }

            BoxCollider collider =
                placeable.placeObjectCollider as BoxCollider;

            if (collider == null)
            {
                Plugin.LogWarning(
                    $"Poster {index + 1} shell has no BoxCollider.");
                return;
            }

            if (entry.PosterVisual == null)
            {
                // Dimensions can be applied before the shell has its copied
                // visual and collider; the later ConfigureShell() pass will
                // apply them.
                Plugin.LogDebug(
                    $"Poster {index + 1} has no copied visual yet. " +
                    "The dimensions will be applied when the shell is configured.");
                return;
            }

            MeshFilter visualMeshFilter =
                entry.PosterVisual.GetComponent<MeshFilter>();

            if (visualMeshFilter == null ||
                visualMeshFilter.sharedMesh == null)
            {
                Plugin.LogWarning(
                    $"Poster {index + 1} visual has no usable MeshFilter.");
                return;
            }

            Vector3 meshBoundsSize =
                visualMeshFilter.sharedMesh.bounds.size;

            Vector3 meshBoundsCenter =
                visualMeshFilter.sharedMesh.bounds.center;

            // On reapplication the collider's existing thickness is kept. A zero thickness falls
            // back to the 0.01 slab that ConfigureShell uses.
            Vector3 scaledColliderSize = new Vector3(
                Mathf.Max(meshBoundsSize.x, 0.05f),
                Mathf.Max(meshBoundsSize.y, 0.05f),
                collider.size.z > 0f
                    ? collider.size.z
                    : 0.01f);

            Vector3 finalColliderSize =
                PosterConfig.GetShellSize(
                    index,
                    EffectiveSourceWidth(entry),
                    EffectiveSourceHeight(entry),
                    scaledColliderSize);

            Vector3 finalVisualScale =
                PosterConfig.GetShellVisualScale(
                    index,
                    EffectiveSourceWidth(entry),
                    EffectiveSourceHeight(entry),
                    meshBoundsSize);

            entry.PosterVisual.transform.localScale = finalVisualScale;

            // Resize the actual CustomPosters poster as well, not only the
            // copied placement visual and collider.
            ApplyActualPosterDimensions(
                entry,
                finalColliderSize.x,
                finalColliderSize.y);

            collider.size = finalColliderSize;
            collider.center = Vector3.Scale(
                meshBoundsCenter,
                finalVisualScale);

            Plugin.LogInfo(
                $"Applied Poster {index + 1} dimensions: " +
                $"source={entry.SourceWidthPixels}x{entry.SourceHeightPixels}px, " +
                $"scale={PosterConfig.GetScale(index):0.###}x, " +
                $"physical={finalColliderSize.x:0.###}x{finalColliderSize.y:0.###} Unity units, " +
                $"collider={collider.size}");
        }

        private static void ApplyActualPosterDimensions(
            PosterEntry entry,
            float targetWidth,
            float targetHeight)
        {
            if (entry.Poster == null)
                return;

            Transform posterTransform = entry.Poster.transform;
            MeshFilter meshFilter =
                entry.Poster.GetComponent<MeshFilter>();

            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                Plugin.LogWarning(
                    $"Poster {entry.Index + 1} cannot be resized: " +
                    "actual CustomPosters poster has no usable MeshFilter.");
                return;
            }

            Vector3 meshBounds = meshFilter.sharedMesh.bounds.size;
            if (meshBounds.x <= 0f || meshBounds.y <= 0f)
            {
                Plugin.LogWarning(
                    $"Poster {entry.Index + 1} cannot be resized: " +
                    $"mesh bounds are {meshBounds}.");
                return;
            }

            Vector3 parentScale = posterTransform.parent != null
                ? posterTransform.parent.lossyScale
                : Vector3.one;

            // Absolute values are used because the parent's scale can be negative when mirrored.
            // Mirroring is carried separately by signX and signY.
            float parentWidth = Mathf.Abs(parentScale.x);
            float parentHeight = Mathf.Abs(parentScale.y);

            // Avoid dividing by zero in a malformed parent transform.
            if (parentWidth < 0.0001f)
                parentWidth = 1f;
            if (parentHeight < 0.0001f)
                parentHeight = 1f;

            float signX = Mathf.Sign(
                entry.OriginalLocalScale.x);

            float signY = Mathf.Sign(
                entry.OriginalLocalScale.y);

            // Preserve the original normal direction and mirroring. Only the
            // two poster-plane magnitudes change; target dimensions are measured
            // in the poster's own parent-relative local coordinates.
            if (Mathf.Approximately(signX, 0f))
                signX = 1f;

            if (Mathf.Approximately(signY, 0f))
                signY = 1f;

            // The target size is divided by the mesh extent and by the parent scale. For example,
            // a 1.2-wide target on a 2-unit mesh under a 0.5 parent gives a local x of 1.2 / (2 *
            // 0.5) = 1.2. Depth keeps the original local z.
            Vector3 actualScale = new Vector3(
                signX * targetWidth /
                    (meshBounds.x * parentWidth),

                signY * targetHeight /
                    (meshBounds.y * parentHeight),

                entry.OriginalLocalScale.z);

            posterTransform.localScale = actualScale;

            Plugin.LogInfo(
                $"Applied actual Poster {entry.Index + 1} dimensions: " +
                $"target={targetWidth:0.###}x{targetHeight:0.###} Unity units, " +
                $"meshBounds={meshBounds}, " +
                $"originalScale={entry.OriginalLocalScale}, " +
                $"actualScale={posterTransform.localScale}");
        }
        public static void ApplyTiltToShell(int index)
        {
            if (index < 0 ||
                index >= Entries.Count)
                return;

            PosterEntry entry =
                Entries[index];

            if (entry.Shell == null)
            {
                Plugin.LogWarning(
                    $"Cannot apply tilt to Poster {index + 1}: " +
                    "shell does not exist.");
                return;
            }

            GameObject shell =
                entry.Shell;

            Vector3 currentEuler =
                shell.transform.eulerAngles;

            float finalX =
                entry.OriginalEuler.x +
                PosterConfig.GetTiltX(index);

            float finalZ =
                entry.OriginalEuler.z +
                PosterConfig.GetTiltZ(index);

            // The current yaw is kept, so a tilt change does not undo a build-mode rotation. Pitch
            // and roll are rebuilt from the stored original, so tilts never add up.
            shell.transform.rotation =
                Quaternion.Euler(
                    finalX,
                    currentEuler.y,
                    finalZ);

            // The picture copies the shell's new rotation directly. The published state then
            // carries the tilted rotation to clients.
            SyncPosterToTransform(
                index,
                shell.transform.position,
                shell.transform.rotation);

            Plugin.LogInfo(
                $"Applied live tilt to Poster {index + 1}: " +
                $"X={finalX:0.###}, " +
                $"Y={currentEuler.y:0.###}, " +
                $"Z={finalZ:0.###}");

            PublishSlotState(index);
        }

        /// <summary>
        /// This class holds the per-slot binding. It connects the picture, which the poster source
        /// may replace, to the shell and the copied visual, which outlive that picture, plus the
        /// geometry captured at first registration.
        /// </summary>
        private sealed class PosterEntry
        {
            public GameObject Poster { get; set; }

            public string PosterName { get; set; }

            public int Index { get; }

            public GameObject Shell { get; set; }

            public GameObject PosterVisual { get; set; }

            public int UnlockableId { get; set; } = -1;

            //
            // -----------------------------------------------------------
            // ORIGINAL CUSTOMPOSTERS PROPERTIES
            //
            // localScale is relative to poster.transform.parent when one
            // exists. The original rotation is stored as world-space
            // eulerAngles.
            // -----------------------------------------------------------
            //
            public int SourceWidthPixels { get; set; }

            public int SourceHeightPixels { get; set; }

            public Vector3 OriginalLocalScale { get; }

            public Vector3 OriginalEuler { get; }

            // Host-owned geometry snapshot received on clients.
            // HostScale 0 = not yet received. HostSourceWidth/Height 0 =
            // no host source dimensions received.
            public float HostScale { get; set; }

            public int HostSourceWidth { get; set; }

            public int HostSourceHeight { get; set; }

            public PosterEntry(GameObject poster, int index)
            {
                Poster = poster;
                PosterName = poster.name;
                Index = index;

                // The scale and rotation are captured once, from the first registered picture. A
                // rebind replaces Poster but keeps these, so resizing and tilting stay based on
                // the first hang.
                OriginalLocalScale =
                    poster.transform.localScale;

                OriginalEuler =
                    poster.transform.eulerAngles;
            }

            /// <summary>
            /// Both sides must be positive. SetSourceDimensions rejects non-positive values, so 0
            /// means the size has not been reported yet.
            /// </summary>
            public bool HasSourceDimensions =>
                SourceWidthPixels > 0 &&
                SourceHeightPixels > 0;
        }
    }
}
