/*
 * Tracks up to four poster objects that another component creates, and makes each movable by
 * wrapping it in a networked placeable ship object (the "shell") cloned from the
 * ClassicPaintingContainer prefab. RegisterPoster gives each poster a slot by arrival order and an
 * unlockable id. The server then creates and spawns shells, restores saved placements and
 * publishes a PosterSlotState per slot. Clients look up the shell by network id and bind it,
 * parking the bind when the slot's poster has not registered yet. Size changes go through
 * ApplyDimensionsToShell, which resizes the hitbox, the copied visual and the real poster
 * together.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace moveposters;

/// <summary>
/// Tracks CustomPosters-owned poster GameObjects instead of creating posters itself.
/// Pool index order matches CP's createdPosters list (Poster1..Poster4).
/// </summary>
internal static partial class PosterFeature
{
    /// <summary>
    /// Caps the number of slots and sets how many unlockables are initialized; RegisterPoster
    /// ignores posters once this many slots exist.
    /// </summary>
    private const int MovablePosterCount = 4;

    /// <summary>
    /// Per-slot record. Entries are only appended, with Index set to Entries.Count, and only
    /// removed by Clear, so Entries[i].Index == i holds and index-based lookups rely on it.
    /// </summary>
    private sealed class PosterEntry
    {
        public GameObject? Poster { get; set; }
        /// <summary>
        /// Kept apart from Poster so that a recreated object with the same name, compared
        /// case-insensitively, is rebound to this slot instead of taking a new one.
        /// </summary>
        public string PosterName { get; set; }
        public int Index { get; }
        public GameObject? Shell { get; set; }
        public GameObject? PosterVisual { get; set; }
        /// <summary>
        /// Local source image size in pixels; stays 0 until SetSourceDimensions accepts a positive
        /// pair.
        /// </summary>
        public int SourceWidthPixels { get; set; }
        public int SourceHeightPixels { get; set; }
        /// <summary>
        /// Captured once at construction; ApplyActualPosterDimensions reuses its signs and z, and
        /// RegisterPoster feeds OriginalEuler to the rotation config.
        /// </summary>
        public Vector3 OriginalLocalScale { get; }
        public Vector3 OriginalEuler { get; }
        /// <summary>
        /// Stays -1 until RegisterPoster assigns it; while it is negative, CreateShell,
        /// ConfigureShell and RestoreSavedTransform do nothing for the slot.
        /// </summary>
        public int UnlockableId { get; set; } = -1;

        public PosterEntry(GameObject poster, int index)
        {
            Poster = poster;
            PosterName = poster.name;
            Index = index;
            OriginalLocalScale = poster.transform.localScale;
            OriginalEuler = poster.transform.eulerAngles;
        }

        /// <summary>
        /// Host values are filled on clients by BindClientShell; a HostScale of 0 counts as "not
        /// received" in TryGetHostScale.
        /// </summary>
        public float HostScale { get; set; }

        public int HostSourceWidth { get; set; }

        public int HostSourceHeight { get; set; }

        /// <summary>
        /// Separates "host sent a tilt of 0" from "no tilt received", because a tilt of 0 is a
        /// valid value.
        /// </summary>
        public bool HasHostTilt { get; set; }

        public float HostTiltX { get; set; }

        public float HostTiltZ { get; set; }
    }

    /// <summary>
    /// Slot list; a slot's position here is its index everywhere else in this class.
    /// </summary>
    private static readonly List<PosterEntry> Entries = new();
    /// <summary>
    /// Client shells that arrived before their slot had a live poster, keyed by slot; a later
    /// arrival overwrites an earlier one, and FlushPendingShellBind drains them.
    /// </summary>
    private static readonly Dictionary<int, GameObject> PendingShellBinds = new();
    /// <summary>
    /// States stored alongside PendingShellBinds; TryGetHostSourceSize also reads them before the
    /// bind happens.
    /// </summary>
    private static readonly Dictionary<int, PosterSlotState> PendingShellStates = new();

    /// <summary>
    /// Builds a new list on each access and skips slots whose poster was destroyed, so positions in
    /// the result need not match slot indices.
    /// </summary>
    public static IReadOnlyList<GameObject> AllPosters
    {
        get
        {
            var list = new List<GameObject>(Entries.Count);
            foreach (var entry in Entries)
            {
                if (entry.Poster != null)
                {
                    list.Add(entry.Poster);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Counts slots whose poster object still exists, which can be fewer than Entries.Count.
    /// </summary>
    public static int LivePosterCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries)
            {
                if (entry.Poster != null)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Non-allocating form of AllPosters: clears the caller's list, then fills it in slot order.
    /// </summary>
    public static void CopyPostersTo(List<GameObject> into)
    {
        into.Clear();
        foreach (var entry in Entries)
        {
            if (entry.Poster != null)
            {
                into.Add(entry.Poster);
            }
        }
    }

    /// <summary>
    /// Checks run in this order: the same instance is ignored, a known name is rebound, extra names
    /// are skipped, a full pool is skipped, and anything else is appended. Example: if the first
    /// call brings "Poster1", it gets slot 0 and unlockable id GetId(0); if the second brings
    /// "Poster3", it still gets slot 1 and a warning is logged.
    /// </summary>
    public static void RegisterPoster(GameObject poster)
    {
        if (poster == null)
        {
            return;
        }

        // A repeated call with an object that is already tracked changes nothing.
        foreach (var existing in Entries)
        {
            if (existing.Poster == poster)
            {
                return;
            }
        }

        // A name match means the slot's object was replaced; reusing the slot keeps its index,
        // unlockable id and shell.
        var posterName = poster.name;
        foreach (var existing in Entries)
        {
            if (string.Equals(existing.PosterName, posterName, StringComparison.OrdinalIgnoreCase))
            {
                RebindPoster(existing, poster);
                // A client shell may have been parked for this slot while it had no live poster,
                // so it is bound now.
                FlushPendingShellBind(existing.Index);
                return;
            }
        }

        // These names never take one of the four slots.
        if (IsExtraPoster(posterName))
        {
            return;
        }
        if (Entries.Count >= MovablePosterCount)
        {
            return;
        }

        // The slot is decided only by arrival order; the expected name is used only for the
        // warning.
        var nextIndex = Entries.Count;
        var expectedName = $"Poster{nextIndex + 1}";
        if (!string.Equals(posterName, expectedName, StringComparison.OrdinalIgnoreCase))
        {
            Plugin.LogWarning(
                $"CustomPosters created \"{posterName}\" where MovePosters expected \"{expectedName}\". " +
                "This ship layout creates its posters in a different order, so a poster may not line up with the same one on another player's ship.");
        }

        var entry = new PosterEntry(poster, nextIndex);
        Entries.Add(entry);
        // The layout rotation is stored before any shell reads GetBaseRotation, and unlockables
        // are initialized before GetId is called.
        PosterConfig.UseLayoutRotationIfDefault(nextIndex, entry.OriginalEuler);
        PosterUnlockables.EnsureInitialized(MovablePosterCount);
        entry.UnlockableId = PosterUnlockables.GetId(nextIndex);
        PosterBody.Ensure(poster);
        // Runs after the entry is added, because BindClientShell parks again unless
        // Entries[index].Poster exists.
        FlushPendingShellBind(nextIndex);
    }

    private static bool IsExtraPoster(string name)
    {
        return string.Equals(name, "Poster5", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "CustomTips", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Points an existing slot at a new poster object. When the slot already has a shell, the new
    /// poster is moved onto it and resized, so the placement survives the object being recreated.
    /// </summary>
    private static void RebindPoster(PosterEntry entry, GameObject poster)
    {
        entry.Poster = poster;
        PosterBody.Ensure(poster);
        if (entry.Shell == null)
        {
            entry.Shell = null;
            entry.PosterVisual = null;
        }
        if (entry.Shell != null)
        {
            SyncPosterToShell(entry.Index);
            ApplyDimensionsToShell(entry.Index);
        }
        PosterStorage.Refresh();
    }

    /// <summary>
    /// Maps a poster object to its slot; objects that are not tracked are ignored.
    /// </summary>
    public static void SetSourceDimensions(GameObject poster, int widthPixels, int heightPixels)
    {
        if (poster == null)
        {
            return;
        }

        var index = GetPosterIndex(poster);
        if (index < 0)
        {
            return;
        }

        SetSourceDimensions(index, widthPixels, heightPixels);
    }

    /// <summary>
    /// Non-positive sizes are rejected and the previous values are kept. The shell is resized when
    /// the size changed or a shell exists, and the state is published only on a change. Example:
    /// after 1024x512, a second 1024x512 call reapplies the shell size but does not publish.
    /// </summary>
    public static void SetSourceDimensions(int index, int widthPixels, int heightPixels)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        if (widthPixels <= 0 || heightPixels <= 0)
        {
            return;
        }

        var entry = Entries[index];
        // Computed before the fields are overwritten, since the comparison needs the old values.
        var changed = entry.SourceWidthPixels != widthPixels || entry.SourceHeightPixels != heightPixels;
        entry.SourceWidthPixels = widthPixels;
        entry.SourceHeightPixels = heightPixels;
        if (changed || entry.Shell != null)
        {
            // If there is no shell yet, ApplyDimensionsToShell returns; ConfigureShell later reads
            // the stored size through ApplyShellGeometry.
            ApplyDimensionsToShell(index);
        }
        if (changed)
        {
            // PublishSlotState returns at once when not running as server.
            PublishSlotState(index);
        }
    }

    /// <summary>
    /// Copies the real poster's material array onto the shell's copied visual, so a texture change
    /// on the poster also appears on the copy. Both renderers must exist.
    /// </summary>
    public static void RefreshShellVisualMaterial(int index)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        var poster = entry.Poster;
        var posterVisual = entry.PosterVisual;
        if (poster == null || posterVisual == null)
        {
            return;
        }

        var posterRenderer = poster.GetComponent<MeshRenderer>();
        var visualRenderer = posterVisual.GetComponent<MeshRenderer>();
        if (posterRenderer == null || visualRenderer == null)
        {
            return;
        }

        // sharedMaterials shares the poster's material references rather than creating instances
        // for this renderer.
        visualRenderer.sharedMaterials = posterRenderer.sharedMaterials;
    }

    /// <summary>
    /// Linear search by object reference; returns -1 for null or for an object that is not tracked.
    /// </summary>
    public static int GetPosterIndex(GameObject poster)
    {
        if (poster == null)
        {
            return -1;
        }

        foreach (var entry in Entries)
        {
            if (entry.Poster == poster)
            {
                return entry.Index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Bounds-checked lookups that return null for indices outside the list.
    /// </summary>
    public static GameObject? GetPoster(int index)
    {
        return index < 0 || index >= Entries.Count ? null : Entries[index].Poster;
    }

    public static GameObject? GetShell(int index)
    {
        return index < 0 || index >= Entries.Count ? null : Entries[index].Shell;
    }

    /// <summary>
    /// Reverse of the unlockable id assigned at registration; returns -1 when no entry has the id.
    /// </summary>
    public static int GetPosterIndexByUnlockableId(int unlockableId)
    {
        foreach (var entry in Entries)
        {
            if (entry.UnlockableId == unlockableId)
            {
                return entry.Index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Moves only the real poster to the given world pose; the shell is left as it is.
    /// </summary>
    public static void SyncPosterToTransform(int index, Vector3 position, Quaternion rotation)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var poster = Entries[index].Poster;
        if (poster == null)
        {
            return;
        }

        poster.transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// The poster follows its shell through calls like this one, which the code here makes after
    /// each placement of a shell.
    /// </summary>
    public static void SyncPosterToShell(int index)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Poster == null || entry.Shell == null)
        {
            return;
        }

        entry.Poster.transform.SetPositionAndRotation(entry.Shell.transform.position, entry.Shell.transform.rotation);
    }

    /// <summary>
    /// Server-side snapshot of a slot for clients. It needs a shell whose NetworkObject is spawned,
    /// because clients find the shell by that object's id; IsPublished marks the state as valid.
    /// </summary>
    public static void PublishSlotState(int index)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }

        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Shell == null)
        {
            return;
        }

        var networkObject = entry.Shell.GetComponent<NetworkObject>();
        if (networkObject == null || !networkObject.IsSpawned)
        {
            return;
        }

        // Pose comes from the shell, while scale and tilt come from the host's config, so clients
        // receive the host's values.
        var state = new PosterSlotState
        {
            ShellNetworkObjectId = networkObject.NetworkObjectId,
            IsPublished = true,
            Position = entry.Shell.transform.position,
            Rotation = entry.Shell.transform.rotation,
            Scale = PosterConfig.GetScale(index),
            SourceWidth = entry.SourceWidthPixels,
            SourceHeight = entry.SourceHeightPixels,
            TiltX = PosterConfig.GetTiltX(index),
            TiltZ = PosterConfig.GetTiltZ(index),
            IsStored = PosterStorage.IsStored(index),
        };

        PosterNet.HostPublishSlot(index, state);
    }

    /// <summary>
    /// Client-side handler. States that are unpublished or have id 0 are dropped. If the shell
    /// object is not spawned locally yet, PosterNet.QueueSlotRetry gets the attempt count so it can
    /// call back later.
    /// </summary>
    public static void OnSlotStateChanged(int index, PosterSlotState state, int attempts = 0)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            return;
        }

        if (!state.IsPublished || state.ShellNetworkObjectId == 0UL)
        {
            return;
        }

        var nm = NetworkManager.Singleton;
        if (nm == null ||
            nm.SpawnManager == null ||
            !nm.SpawnManager.SpawnedObjects.TryGetValue(state.ShellNetworkObjectId, out var networkObject) ||
            networkObject == null)
        {
            PosterNet.QueueSlotRetry(index, state, attempts);
            return;
        }

        BindClientShell(index, networkObject.gameObject, state);
    }

    /// <summary>
    /// Applies a host slot state on a client. Host values are stored first, then content and
    /// storage are told, the shell is configured if it is new, then placed, then resized. When the
    /// slot has no live poster yet, the shell is parked and hidden.
    /// </summary>
    public static void BindClientShell(int index, GameObject shell, PosterSlotState state)
    {
        if (shell == null || index < 0)
        {
            return;
        }

        PosterUnlockables.EnsureInitialized(MovablePosterCount);

        if (index >= Entries.Count || Entries[index].Poster == null)
        {
            PendingShellBinds[index] = shell;
            PendingShellStates[index] = state;
            // Keeps the unconfigured prefab copy invisible and non-colliding until it is bound;
            // ConfigureShell later enables the placement collider again.
            HideUnboundShell(shell);
            return;
        }

        var entry = Entries[index];
        entry.HostScale = state.Scale;
        // Writes the host's scale and rotation into the local config for this slot.
        PosterConfig.SetTransformSilently(index, state.Scale, state.Rotation.eulerAngles);
        entry.HostSourceWidth = state.SourceWidth;
        entry.HostSourceHeight = state.SourceHeight;
        entry.HasHostTilt = true;
        entry.HostTiltX = state.TiltX;
        entry.HostTiltZ = state.TiltZ;

        // Called after the host sizes are stored, so content and storage see the new values.
        PosterContent.ClientOnHostDimensions(index);
        PosterStorage.OnHostSlotState(index, state.IsStored);

        // Configures only when the shell changes, so repeated states for the same shell do not
        // build another copied visual.
        if (entry.Shell != shell)
        {
            var poster = entry.Poster;
            if (poster == null)
            {
                return;
            }

            if (!ConfigureShell(index, shell, poster))
            {
                // On failure the slot keeps its previous shell and nothing is placed or resized.
                Plugin.LogError($"Failed to configure received network shell for Poster {index + 1}.");
                return;
            }

            entry.Shell = shell;
        }

        // States that come through OnSlotStateChanged are always published, since unpublished ones
        // are dropped there.
        if (state.IsPublished)
        {
            ApplyPublishedTransform(index, state);
        }
        else
        {
            SyncPosterToShell(index);
        }

        // Runs last, so the resize uses the host sizes and the configured visual.
        ApplyDimensionsToShell(index);
    }

    /// <summary>
    /// Places the shell at the host's pose through the build manager, then moves the real poster
    /// onto it. It returns quietly if the shell, its PlaceableShipObject or the manager is missing.
    /// </summary>
    private static void ApplyPublishedTransform(int index, PosterSlotState state)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Shell == null)
        {
            return;
        }

        var shipObject = entry.Shell.GetComponentInChildren<PlaceableShipObject>();
        if (shipObject == null)
        {
            return;
        }

        var buildManager = ShipBuildModeManager.Instance;
        if (buildManager == null)
        {
            return;
        }

        buildManager.PlaceShipObject(state.Position, state.Rotation.eulerAngles, shipObject, false);
        SyncPosterToShell(index);
    }

    /// <summary>
    /// Includes inactive children, so nothing in the parked shell renders or collides, even if it
    /// is activated later.
    /// </summary>
    private static void HideUnboundShell(GameObject shell)
    {
        if (shell == null)
        {
            return;
        }

        foreach (var renderer in shell.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        foreach (var collider in shell.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
    }

    /// <summary>
    /// Storage is reset and config transforms are restored before the slots are cleared. Shells are
    /// not destroyed here; ClearPosters does that.
    /// </summary>
    public static void ResetSession()
    {
        PosterStorage.ResetSession();
        PosterConfig.RestoreTransformsFromConfig();
        Entries.Clear();
        PendingShellBinds.Clear();
        PendingShellStates.Clear();
        _loggedClientShellSkip = false;
    }

    static bool _loggedClientShellSkip;

    /// <summary>
    /// Only meaningful on remote clients; returns false until a host scale above 0 has been stored.
    /// </summary>
    internal static bool TryGetHostScale(int index, out float scale)
    {
        scale = 0f;
        if (!PosterNet.IsRemoteClient || index < 0 || index >= Entries.Count)
        {
            return false;
        }

        scale = Entries[index].HostScale;
        return scale > 0f;
    }

    /// <summary>
    /// Gives the poster together with the size the shell geometry would use, host size on clients
    /// when available.
    /// </summary>
    internal static bool TryGetPosterForPreview(int index, out GameObject? poster, out int width, out int height)
    {
        poster = null;
        width = 0;
        height = 0;
        if (index < 0 || index >= Entries.Count || Entries[index].Poster == null)
        {
            return false;
        }

        poster = Entries[index].Poster;
        width = EffectiveSourceWidth(Entries[index]);
        height = EffectiveSourceHeight(Entries[index]);
        return true;
    }

    /// <summary>
    /// Returns false until BindClientShell has stored a host tilt, and on host or server.
    /// </summary>
    internal static bool TryGetHostTilt(int index, out float tiltX, out float tiltZ)
    {
        tiltX = 0f;
        tiltZ = 0f;
        if (!PosterNet.IsRemoteClient || index < 0 || index >= Entries.Count || !Entries[index].HasHostTilt)
        {
            return false;
        }

        tiltX = Entries[index].HostTiltX;
        tiltZ = Entries[index].HostTiltZ;
        return true;
    }

    /// <summary>
    /// Checks the bound slot first, then a parked state, so the host size is available before the
    /// poster registers. A pair counts only when both sides are positive.
    /// </summary>
    internal static bool TryGetHostSourceSize(int index, out int width, out int height)
    {
        width = 0;
        height = 0;

        if (index < 0)
        {
            return false;
        }

        if (index < Entries.Count &&
            Entries[index].HostSourceWidth > 0 &&
            Entries[index].HostSourceHeight > 0)
        {
            width = Entries[index].HostSourceWidth;
            height = Entries[index].HostSourceHeight;
            return true;
        }

        if (PendingShellStates.TryGetValue(index, out var pending) &&
            pending.SourceWidth > 0 &&
            pending.SourceHeight > 0)
        {
            width = pending.SourceWidth;
            height = pending.SourceHeight;
            return true;
        }

        return false;
    }

    /// <summary>
    /// On host or server the local size is used. Remote clients use the host size only when both
    /// host sides are positive, so width and height always come from the same source. Example: host
    /// 1024x512 with local 0x0 gives 1024; host 1024x0 falls back to the local width.
    /// </summary>
    private static int EffectiveSourceWidth(PosterEntry entry)
    {
        if (!PosterNet.IsRemoteClient)
        {
            return entry.SourceWidthPixels;
        }

        return entry.HostSourceWidth > 0 && entry.HostSourceHeight > 0
            ? entry.HostSourceWidth
            : entry.SourceWidthPixels;
    }

    private static int EffectiveSourceHeight(PosterEntry entry)
    {
        if (!PosterNet.IsRemoteClient)
        {
            return entry.SourceHeightPixels;
        }

        return entry.HostSourceWidth > 0 && entry.HostSourceHeight > 0
            ? entry.HostSourceHeight
            : entry.SourceHeightPixels;
    }

    /// <summary>
    /// Builds the configured resting rotation from the tilt and yaw config values; Quaternion.Euler
    /// applies Z, then X, then Y.
    /// </summary>
    private static Quaternion GetBaseRotation(PosterEntry entry)
    {
        return Quaternion.Euler(
            PosterConfig.GetTiltX(entry.Index),
            PosterConfig.GetRotationY(entry.Index),
            PosterConfig.GetTiltZ(entry.Index));
    }

    // Keep only the left/right rotation (yaw about Y) of a placed rotation relative to the base.
    // Input: placed quaternion Qp, base quaternion Qb.
    // Step 1: R = Qp * inverse(Qb), the drift from the base rotation.
    // Step 2: Keep only the Y and W components of R and normalize them, which is the yaw part.
    // Step 3: Return yaw * Qb.
    //   If the drift has no yaw part, returns Qb unchanged.
    private static Quaternion KeepOnlyYaw(Quaternion placed, Quaternion baseRotation)
    {
        // Step 1: Calculate the drift quaternion
        var drift = placed * Quaternion.Inverse(baseRotation);

        // Step 2a: If the yaw part is very close to zero, there is no yaw to extract.
        // Return Qb on its own because it is safe.
        var lengthSq = drift.y * drift.y + drift.w * drift.w;
        // y and w are both near zero only when the drift is a half turn about an axis lying in the
        // XZ plane, which has no yaw part to keep.
        if (lengthSq < 0.00001f * 0.00001f)
        {
            return baseRotation;
        }

        // Step 2b: Yaw is the rotation about Y extracted from drift.
        // The sine and cosine of half the angle are stored in the Y and W components.
        // Those pieces are normalized so the yaw is a unit quaternion.
        var length = Mathf.Sqrt(lengthSq);
        // Example: drift y=0.3 and w=0.4 give length 0.5, so yaw = (0, 0.6, 0, 0.8), about 73.7
        // degrees about Y; any x and z tilt is dropped.
        var yaw = new Quaternion(0f, drift.y / length, 0f, drift.w / length);

        // Step 3: Return yaw * Qb.
        return yaw * baseRotation;
    }


    /// <summary>
    /// Same test as RestoreSavedTransform, without placing anything. It returns true only when the
    /// slot's unlockable has been moved and its saved rotation is more than 1 degree from the
    /// yaw-only version. Position is the saved position, unchanged.
    /// </summary>
    internal static bool TryGetHealedPlacement(int index, out Vector3 position, out Vector3 healedRotation)
    {
        position = Vector3.zero;
        healedRotation = Vector3.zero;
        if (index < 0 || index >= Entries.Count) return false;
        var entry = Entries[index];
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (unlockables == null || entry.UnlockableId < 0 || entry.UnlockableId >= unlockables.Count)
        {
            return false;
        }
        var unlockable = unlockables[entry.UnlockableId];
        if (unlockable == null || !unlockable.hasBeenMoved)
        {
            return false;
        }
        var saved = Quaternion.Euler(unlockable.placedRotation);
        var healed = KeepOnlyYaw(saved, GetBaseRotation(entry));
        // Example: a save equal to the base plus 30 degrees of yaw heals to itself, so the angle
        // is 0 and the result is false. A save with 5 degrees of extra X tilt heals back to the
        // base, so the angle is 5 and the result is true.
        if (Quaternion.Angle(saved, healed) <= 1f)
        {
            return false;
        }
        position = unlockable.placedPosition;
        healedRotation = healed.eulerAngles;
        return true;
    }


    /// <summary>
    /// Removes the parked entries before binding, so if BindClientShell parks again, its new
    /// entries are kept. A shell destroyed while it was parked is dropped.
    /// </summary>
    private static void FlushPendingShellBind(int index)
    {
        if (!PendingShellBinds.TryGetValue(index, out var shell))
        {
            return;
        }

        PendingShellBinds.Remove(index);
        PendingShellStates.TryGetValue(index, out var state);
        PendingShellStates.Remove(index);
        if (shell == null)
        {
            return;
        }

        BindClientShell(index, shell, state);
    }

    /// <summary>
    /// Server only; clients only set the flag and return. Shells are made for each slot from the
    /// prefab found once per call, and slots that already have a shell are skipped inside
    /// CreateShell.
    /// </summary>
    public static void CreateShells()
    {
        if (Entries.Count == 0)
        {
            return;
        }

        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer)
        {
            if (!_loggedClientShellSkip)
            {
                _loggedClientShellSkip = true;
            }

            return;
        }

        var classicPaintingPrefab = FindClassicPaintingPrefab();
        if (classicPaintingPrefab == null)
        {
            Plugin.LogError("Could not find ClassicPaintingContainer prefab.");
            return;
        }

        // RegisterPoster never grows Entries past MovablePosterCount, so this is the slot count.
        var count = Mathf.Min(MovablePosterCount, Entries.Count);
        for (var index = 0; index < count; index++)
        {
            CreateShell(index, classicPaintingPrefab);
        }
    }

    /// <summary>
    /// Skips slots with no poster, an existing shell or no unlockable id. It then instantiates,
    /// configures (destroying the copy on failure), spawns, restores the saved pose, syncs the
    /// poster, notifies storage, resizes, and finally publishes, so the published state holds the
    /// restored pose and the final size.
    /// </summary>
    private static void CreateShell(int index, GameObject classicPaintingPrefab)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        var poster = entry.Poster;
        if (poster == null)
        {
            return;
        }

        if (entry.Shell != null)
        {
            return;
        }

        if (entry.UnlockableId < 0)
        {
            return;
        }

        var shell = UnityEngine.Object.Instantiate(classicPaintingPrefab);
        shell.name = $"MovePosters_Poster{index + 1}_Shell";
        if (!ConfigureShell(index, shell, poster))
        {
            UnityEngine.Object.Destroy(shell);
            return;
        }

        entry.Shell = shell;
        var networkObject = shell.GetComponent<NetworkObject>();
        if (networkObject == null)
        {
            Plugin.LogError($"Poster {index + 1} shell has no NetworkObject.");
            UnityEngine.Object.Destroy(shell);
            entry.Shell = null;
            entry.PosterVisual = null;
            return;
        }

        // A prefab copy may already count as spawned; spawning twice is avoided.
        if (!networkObject.IsSpawned)
        {
            networkObject.Spawn();
        }

        RestoreSavedTransform(index);
        SyncPosterToShell(index);
        PosterStorage.OnHostShellReady(index);
        ApplyDimensionsToShell(index);
        PublishSlotState(index);
    }

    /// <summary>
    /// Re-places a shell at its unlockable's saved pose, but only when the unlockable has been
    /// moved; each missing object or out-of-range id returns without change.
    /// </summary>
    public static void RestoreSavedTransform(int index)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Shell == null)
        {
            return;
        }

        if (entry.UnlockableId < 0)
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return;
        }

        if (startOfRound.unlockablesList == null)
        {
            return;
        }

        var unlockables = startOfRound.unlockablesList.unlockables;
        if (entry.UnlockableId >= unlockables.Count)
        {
            return;
        }

        var unlockable = unlockables[entry.UnlockableId];
        if (unlockable == null)
        {
            return;
        }

        if (!unlockable.hasBeenMoved)
        {
            return;
        }

        var shipObject = entry.Shell.GetComponentInChildren<PlaceableShipObject>();
        if (shipObject == null)
        {
            return;
        }

        var buildManager = ShipBuildModeManager.Instance;
        if (buildManager == null)
        {
            return;
        }

        // Heal a saved rotation that drifted from the base: apply it with only
        // the left/right part kept
        var rotation = unlockable.placedRotation;
        var saved = Quaternion.Euler(rotation);
        var healed = KeepOnlyYaw(saved, GetBaseRotation(entry));
        // A deviation of 1 degree or less keeps the saved rotation as it is. Beyond that, only the
        // yaw relative to the base survives. Example: a save tilted 5 degrees off the base is
        // placed at the base's tilt with its yaw kept.
        if (Quaternion.Angle(saved, healed) > 1f)
        {
            rotation = healed.eulerAngles;
        }

        buildManager.PlaceShipObject(unlockable.placedPosition, rotation, shipObject, false);
        SyncPosterToShell(index);
    }

    /// <summary>
    /// Turns a prefab copy into a poster shell and returns false at the first missing piece;
    /// callers then destroy the copy or log. The copied visual is stored on the entry before
    /// ApplyShellGeometry reads it.
    /// </summary>
    private static bool ConfigureShell(int index, GameObject shell, GameObject poster)
    {
        if (shell == null || poster == null)
        {
            return false;
        }

        if (index < 0 || index >= Entries.Count)
        {
            return false;
        }

        var unlockableId = Entries[index].UnlockableId;
        if (unlockableId < 0)
        {
            return false;
        }

        // The prefab's AutoParentToShip component is switched off for this shell.
        var autoParent = shell.GetComponent<AutoParentToShip>();
        if (autoParent != null)
        {
            autoParent.enabled = false;
        }

        shell.SetActive(true);

        // Remove any scaling the ClassicPaintingContainer prefab added.
        // Poster shells must be sized independently of ship object scales.
        var deltaScale = shell.transform.localScale - Vector3.one;
        // Resets to unit scale only when the squared difference passes the small tolerance.
        if (deltaScale.sqrMagnitude > 0.000001f)
        {
            shell.transform.localScale = Vector3.one;
        }

        var shipObject = shell.GetComponentInChildren<PlaceableShipObject>();
        if (shipObject == null)
        {
            Plugin.LogError($"Poster {index + 1} shell has no " +
                $"PlaceableShipObject.");
            return false;
        }

        // Ties placement and saving to this slot's unlockable; GetPosterIndexByUnlockableId maps
        // it back to the slot.
        shipObject.unlockableID = unlockableId;
        shipObject.AllowPlacementOnWalls = true;
        shipObject.AllowPlacementOnCounters = true;
        shipObject.overrideWallOffset = true;
        shipObject.wallOffset = 0.01f;

        var collider = shipObject.placeObjectCollider as BoxCollider;
        if (collider == null)
        {
            Plugin.LogError($"Poster {index + 1} shell " +
                $"PlaceableShipObject has no BoxCollider placement collider.");
            return false;
        }

        // Hides the prefab's own meshes, inactive ones included; the copied visual is added after
        // this and starts with its renderer disabled.
        foreach (var meshRenderer in shell.GetComponentsInChildren<MeshRenderer>(true))
        {
            meshRenderer.enabled = false;
        }

        var posterVisual = CreatePosterVisual(shell, poster);
        if (posterVisual == null)
        {
            Plugin.LogError($"Could not create Poster {index + 1} visual.");
            return false;
        }

        Entries[index].PosterVisual = posterVisual;

        var visualMeshFilter = posterVisual.GetComponent<MeshFilter>();
        if (visualMeshFilter == null || visualMeshFilter.sharedMesh == null)
        {
            Plugin.LogError($"Poster {index + 1} visual has no usable MeshFilter.");
            return false;
        }

        // The main mesh and transform point at the copied visual, so placement uses the poster's
        // shape rather than the painting's.
        shipObject.mainMesh = visualMeshFilter;
        shipObject.mainTransform = posterVisual.transform;

        // Ensure the hitbox lines up with the visual mesh
        collider.transform.localPosition = Vector3.zero;
        collider.transform.localRotation = Quaternion.identity;

        // Size the hitbox to match the space the actual poster will occupy on the wall.
        // This uses the same dimension calculation that the actual poster display uses.
        ApplyShellGeometry(Entries[index], collider, posterVisual, visualMeshFilter.sharedMesh, 0.01f);

        // Used when no layer is registered under that name, since NameToLayer returns -1 in that
        // case.
        var placeableLayer = LayerMask.NameToLayer("PlaceableObject");
        if (placeableLayer < 0)
        {
            placeableLayer = 26;
        }

        collider.gameObject.layer = placeableLayer;
        collider.gameObject.tag = "PlaceableObject";
        collider.enabled = true;

        // Leaves the placement box as the only enabled collider on the shell.
        foreach (var otherCollider in shell.GetComponentsInChildren<Collider>(true))
        {
            if (otherCollider != collider)
            {
                otherCollider.enabled = false;
            }
        }

        // The shell starts at the poster's current position but takes the configured base
        // rotation, not the poster's rotation.
        shell.transform.position = poster.transform.position;
        shell.transform.rotation = GetBaseRotation(Entries[index]);

        posterVisual.transform.localPosition = Vector3.zero;
        posterVisual.transform.localRotation = Quaternion.identity;

        return true;
    }

    /// <summary>
    /// Creates a copy of CustomPosters' poster mesh and material
    /// under our ship object shell.
    /// This bypasses the MainMesh setter, which destroys/clones the supplied mesh.
    /// </summary>
    private static GameObject? CreatePosterVisual(GameObject shell, GameObject poster)
    {
        if (shell == null || poster == null)
        {
            return null;
        }

        var sourceMeshFilter = poster.GetComponent<MeshFilter>();
        if (sourceMeshFilter == null)
        {
            return null;
        }

        if (sourceMeshFilter.sharedMesh == null)
        {
            return null;
        }

        var sourceRenderer = poster.GetComponent<MeshRenderer>();
        if (sourceRenderer == null)
        {
            return null;
        }

        // Child of the shell at identity local transform, so it sits exactly on the shell's pivot
        // until ApplyShellGeometry scales it.
        var visualObject = new GameObject("PosterVisual");
        visualObject.transform.SetParent(shell.transform, false);
        visualObject.transform.localPosition = Vector3.zero;
        visualObject.transform.localRotation = Quaternion.identity;
        visualObject.transform.localScale = Vector3.one;

        var visualMeshFilter = visualObject.AddComponent<MeshFilter>();

        // Works on a copy, so the triangle flip below never changes the source poster's mesh.
        var duplicatedMesh = UnityEngine.Object.Instantiate(sourceMeshFilter.sharedMesh);

        // Make the copied poster face the player from inside the ship.
        // This changes the copied mesh's triangle orientation.
        var triangles = duplicatedMesh.triangles;
        // Swapping the first and third index of each triangle reverses its winding, which flips
        // the side that renders as front; (0,1,2) becomes (2,1,0). i + 2 < Length skips an
        // incomplete final triple.
        for (var i = 0; i + 2 < triangles.Length; i += 3)
        {
            var temp = triangles[i];
            triangles[i] = triangles[i + 2];
            triangles[i + 2] = temp;
        }

        duplicatedMesh.triangles = triangles;
        // Normals and bounds are recomputed so lighting and culling match the flipped faces.
        duplicatedMesh.RecalculateNormals();
        duplicatedMesh.RecalculateBounds();

        visualMeshFilter.sharedMesh = duplicatedMesh;

        var visualRenderer = visualObject.AddComponent<MeshRenderer>();
        visualRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
        visualRenderer.enabled = false;
        visualRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        visualRenderer.receiveShadows = sourceRenderer.receiveShadows;
        visualRenderer.lightProbeUsage = sourceRenderer.lightProbeUsage;
        visualRenderer.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;

        return visualObject;
    }

    /// <summary>
    /// Scans every loaded GameObject, prefab assets included, and returns the first one named
    /// ClassicPaintingContainer that has both a NetworkObject and a PlaceableShipObject child, or
    /// null.
    /// </summary>
    private static GameObject? FindClassicPaintingPrefab()
    {
        foreach (var candidate in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (candidate == null)
            {
                continue;
            }

            if (candidate.name != "ClassicPaintingContainer")
            {
                continue;
            }

            var networkObject = candidate.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                continue;
            }

            var shipObject = candidate.GetComponentInChildren<PlaceableShipObject>();
            if (shipObject == null)
            {
                continue;
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// Destroys each shell and empties the slots; Unity's Destroy takes effect at the end of the
    /// frame.
    /// </summary>
    public static void ClearPosters()
    {
        PosterStorage.ResetSession();
        foreach (var entry in Entries)
        {
            if (entry.Shell != null)
            {
                UnityEngine.Object.Destroy(entry.Shell);
            }
        }

        Entries.Clear();
        Plugin.LogDebug("Cleared registered posters.");
    }

    /// <summary>
    /// Resizes the shell and poster from the current config, then publishes the new state.
    /// </summary>
    public static void ApplyConfigToShell(int index)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }
        ApplyDimensionsToShell(index);
        PublishSlotState(index);
    }

    /// <summary>
    /// Sizes the copied visual and the placement box from the mesh bounds and the effective source
    /// size, and returns the shell size without the rail. Example: with visual scale (2,1,1), mesh
    /// center (0,0.1,0) and a rail of 0.05, the box is 0.05 taller and centered at y = 0.1 - 0.025
    /// = 0.075.
    /// </summary>
    private static Vector3 ApplyShellGeometry(
        PosterEntry entry,
        BoxCollider collider,
        GameObject visual,
        Mesh mesh,
        float depth)
    {
        // These are the base mesh dimensions before the poster aspect scale is applied.
        var baseMeshSize = mesh.bounds.size;
        var baseMeshCenter = mesh.bounds.center;

        // Each face side has a floor of 0.05 so the box never collapses; z is the requested depth.
        var desiredCanvasSize = new Vector3(
            Mathf.Max(baseMeshSize.x, 0.05f),
            Mathf.Max(baseMeshSize.y, 0.05f),
            depth);

        // Host size on remote clients when known, otherwise the local size, so every player builds
        // the same box.
        var sourceWidth = EffectiveSourceWidth(entry);
        var sourceHeight = EffectiveSourceHeight(entry);

        var desiredShellSize = PosterConfig.GetShellSize(
            entry.Index,
            sourceWidth,
            sourceHeight,
            desiredCanvasSize);

        var desiredVisualScale = PosterConfig.GetShellVisualScale(
            entry.Index,
            sourceWidth,
            sourceHeight,
            baseMeshSize);

        // The collider must never inherit arbitrary parent scale.
        collider.transform.localScale = Vector3.one;

        // Match the visible mesh's scale on the copied poster visual.
        visual.transform.localScale = desiredVisualScale;

        // Expand the hitbox downward so the poster's visible back rail is included.
        var rail = PosterBody.RailHeightFor(desiredShellSize.x);
        // The rail height is added to the box height only; the returned size and the poster scale
        // leave it out.
        collider.size = new Vector3(desiredShellSize.x, desiredShellSize.y + rail, desiredShellSize.z);

        // The base hitbox center matches the poster mesh bounds center.
        // Scale that center by the same factor as the visual mesh so the
        // hitbox and mesh occupy the exact same space regardless of image dimensions.
        // The rail expansion then shifts the center down so the hitbox extends below the mesh.
        collider.center = Vector3.Scale(baseMeshCenter, desiredVisualScale)
                          + new Vector3(0f, -rail * 0.5f, 0f);

        return desiredShellSize;
    }

    /// <summary>
    /// Single path for applying size changes: the box depth is kept from the current collider (0.01
    /// if it is not positive), the real poster is scaled to the same face size, and the video
    /// resolution is updated. It returns early, with a debug log, when there is no shell or copied
    /// visual.
    /// </summary>
    private static void ApplyDimensionsToShell(int index)
    {
        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Shell == null)
        {
            Plugin.LogDebug(
                $"Poster {index + 1} dimensions changed, " +
                $"but its shell does not exist yet.");
            return;
        }

        var shipObject = entry.Shell.GetComponentInChildren<PlaceableShipObject>();
        if (shipObject == null)
        {
            return;
        }

        var collider = shipObject.placeObjectCollider as BoxCollider;
        if (collider == null)
        {
            return;
        }

        if (entry.PosterVisual == null)
        {
            Plugin.LogDebug(
                $"Poster {index + 1} has no copied visual yet. " +
                $"The dimensions will be applied when the shell is configured.");
            return;
        }

        var visualMeshFilter = entry.PosterVisual.GetComponent<MeshFilter>();
        if (visualMeshFilter == null || visualMeshFilter.sharedMesh == null)
        {
            return;
        }

        var appliedSize = ApplyShellGeometry(
            entry,
            collider,
            entry.PosterVisual,
            visualMeshFilter.sharedMesh,
            collider.size.z > 0f ? collider.size.z : 0.01f);

        // Gives the real poster the shell's face size, so the visible poster and the hitbox cover
        // the same area.
        ApplyActualPosterDimensions(entry, appliedSize.x, appliedSize.y);
        PosterEffects.UpdateVideoResolution(index);
    }

    /// <summary>
    /// Sets local scale so that the world size equals the target: local = target / (mesh size *
    /// parent lossy scale). Example: target width 2, mesh width 1 and parent scale 0.5 give local x
    /// = 4. The original scale's signs keep any mirroring, and z is unchanged.
    /// </summary>
    private static void ApplyActualPosterDimensions(PosterEntry entry, float targetWidth, float targetHeight)
    {
        if (entry.Poster == null)
        {
            return;
        }

        var posterTransform = entry.Poster.transform;
        var meshFilter = entry.Poster.GetComponent<MeshFilter>();
        if (meshFilter == null || meshFilter.sharedMesh == null)
        {
            return;
        }

        var meshSize = meshFilter.sharedMesh.bounds.size;
        if (meshSize.x <= 0f || meshSize.y <= 0f)
        {
            return;
        }

        var parentScale = posterTransform.parent != null ? posterTransform.parent.lossyScale : Vector3.one;
        var parentX = Mathf.Abs(parentScale.x);
        var parentY = Mathf.Abs(parentScale.y);
        // A near-zero parent scale is treated as 1 so the division stays finite.
        if (parentX < 0.0001f)
        {
            parentX = 1f;
        }

        if (parentY < 0.0001f)
        {
            parentY = 1f;
        }

        var signX = Mathf.Sign(entry.OriginalLocalScale.x);
        var signY = Mathf.Sign(entry.OriginalLocalScale.y);
        if (Mathf.Approximately(signX, 0f))
        {
            signX = 1f;
        }

        if (Mathf.Approximately(signY, 0f))
        {
            signY = 1f;
        }

        var newLocalScale = new Vector3(
            signX * targetWidth / (meshSize.x * parentX),
            signY * targetHeight / (meshSize.y * parentY),
            entry.OriginalLocalScale.z);

        posterTransform.localScale = newLocalScale;
    }

    /// <summary>
    /// Host-side rotation update after a config change. An active live-move ghost is turned too. A
    /// placed poster is re-placed through its save; otherwise the shell is rotated directly, the
    /// poster is synced and the state is published.
    /// </summary>
    public static void ApplyRotationToShell(int index)
    {
        if (PosterNet.IsRemoteClient)
        {
            return;
        }

        if (index < 0 || index >= Entries.Count)
        {
            return;
        }

        var entry = Entries[index];
        if (entry.Shell == null)
        {
            return;
        }

        var shell = entry.Shell;
        var newRotation = GetBaseRotation(entry);

        if (moveposters.Patches.PosterLiveMovementPatch.ActivePosterIndex == index)
        {
            var ghost = ShipBuildModeManager.Instance != null ? ShipBuildModeManager.Instance.ghostObject : null;
            if (ghost != null)
            {
                ghost.rotation = newRotation;
            }
        }

        // A false result means there is no moved save to update, so the shell is changed in place
        // instead.
        if (!ReplacePlacedPoster(index, newRotation.eulerAngles))
        {
            // Not yet placed: copy the local shell directly.
            shell.transform.rotation = newRotation;
            SyncPosterToTransform(index, shell.transform.position, shell.transform.rotation);
            PublishSlotState(index);
        }
    }

    /// <summary>
    /// Re-places a poster from its saved unlockable, optionally with a new rotation, and saves it.
    /// Returns false if there is no placed save to update; the caller then re-syncs locally.
    /// </summary>
    private static bool ReplacePlacedPoster(int index, Vector3? newRotation)
    {
        // Host only, and needs a build manager, a shell and an unlockable marked as moved.
        if (!PosterNet.IsHost || ShipBuildModeManager.Instance == null || index < 0 || index >= Entries.Count)
        {
            return false;
        }

        var entry = Entries[index];
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (entry.Shell == null || unlockables == null || entry.UnlockableId < 0 || entry.UnlockableId >= unlockables.Count)
        {
            return false;
        }

        var unlockable = unlockables[entry.UnlockableId];
        if (unlockable == null || !unlockable.hasBeenMoved)
        {
            return false;
        }

        var shipObject = entry.Shell.GetComponentInChildren<PlaceableShipObject>();
        if (shipObject == null)
        {
            return false;
        }

        // With no new rotation the saved one is reused, which re-places the poster at its current
        // saved pose.
        ShipBuildModeManager.Instance.PlaceShipObject(
            unlockable.placedPosition,
            newRotation ?? unlockable.placedRotation,
            shipObject,
            false);
        // Saves the unlockable's placed position and rotation as read after the placement call.
        PosterSaveData.SavePoster(index, unlockable.placedPosition, unlockable.placedRotation);
        return true;
    }

    /// <summary>
    /// Fits the poster's hitbox, including its rail, against a wall at the given placement.
    /// </summary>
    internal static bool TryFitToWall(int index, Vector3 position, Quaternion rotation, out Vector3 fitted)
    {
        // Fitted starts as the input position, so a false result leaves it unchanged. The box
        // height includes the rail, so the rail is subtracted for the face height and passed
        // separately. Example: a box 1.1 tall with a 0.1 rail fits a face 1.0 tall.
        fitted = position;
        if (PosterNet.IsRemoteClient || index < 0 || index >= Entries.Count)
        {
            return false;
        }

        var entry = Entries[index];
        var shipObject = entry.Shell != null ? entry.Shell.GetComponentInChildren<PlaceableShipObject>() : null;
        var collider = shipObject != null ? shipObject.placeObjectCollider as BoxCollider : null;
        if (collider == null || entry.Poster == null)
        {
            return false;
        }

        return PosterWallFit.TryFit(
            position,
            rotation,
            collider.size.x,
            collider.size.y - PosterBody.RailHeightFor(collider.size.x),
            0.03f,
            PosterBody.WorldBackSign(entry.Poster),
            out fitted,
            PosterBody.RailHeightFor(collider.size.x));
    }
}
