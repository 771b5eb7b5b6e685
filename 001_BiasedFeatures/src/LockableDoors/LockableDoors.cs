using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BiasedFeatures.LockableDoors
{
    internal static class LockableDoorsState
    {
        /// <summary>
        /// Host and clients register handlers under these exact names, so both sides need the same
        /// strings for the lock to sync.
        /// </summary>
        public const string LockRequestMessage = "BiasedFeatures.LockableDoors.LockRequest.v2";
        public const string LockMessage = "BiasedFeatures.LockableDoors.Lock.v2";

        public static bool Enabled => BiasedFeatures.Settings.LockableDoorsEnabled.Value;

        private static (int door, string reason)? _lastLogged;

        /// <summary>
        /// Null when the field can't be bound; IsClosed then counts a door without an
        /// AnimatedObjectTrigger as closed.
        /// </summary>
        private static readonly AccessTools.FieldRef<DoorLock, bool> IsDoorOpenedField = TryGetIsDoorOpenedField();

        private static AccessTools.FieldRef<DoorLock, bool> TryGetIsDoorOpenedField()
        {
            try { return AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened"); }
            catch (Exception) { return null; }
        }

        // --- finding the door ---

        public static DoorLock FindDoorUnderKey(PlayerControllerB holder)
        {
            if (holder == null) return null;
            Ray ray = new(holder.gameplayCamera.transform.position, holder.gameplayCamera.transform.forward);
            // Reaches only 3 units, and only colliders on layers 8, 9 and 11 are hit.
            if (!Physics.Raycast(ray, out RaycastHit hit, 3f, (1 << 8) | (1 << 9) | (1 << 11))) return null;

            DoorLock door = hit.transform.GetComponent<DoorLock>();
            if (door == null)
            {
                // A hit on a trigger that points at a door counts as a hit on that door.
                TriggerPointToDoor pointing = hit.transform.GetComponent<TriggerPointToDoor>();
                if (pointing != null) door = pointing.pointToDoor;
            }
            return door;
        }

        // --- can this door be locked? ---

        public static string GetLockBlocker(DoorLock door)
        {
            if (door == null) return "no door";
            if (door.isLocked) return "already locked";
            if (door.isPickingLock) return "lock is being picked";

            string lockpickerBlocker = GetLockpickerBlocker(door);
            if (lockpickerBlocker != null) return lockpickerBlocker;

            if (!door.doorTrigger.isActiveAndEnabled) return "the door's interact trigger is disabled";
            if (!door.doorTrigger.interactable) return "the door is not interactable (something else keeps it sealed)";
            if (!IsClosed(door)) return "the door is open";
            return null;
        }

        private static string GetLockpickerBlocker(DoorLock door)
        {
            if (!door.IsSpawned || door.NetworkObject == null)
                return "the door is not a spawned network object";
            if (door.doorTrigger == null) return "the door has no interact trigger";
            if (door.doorLockSFX == null)
                return "the door has no lock audio source (the lockpicker and a key could not unlock it)";
            if (door.lockPickerPosition == null || door.lockPickerPosition2 == null)
                return "the door has no lockpicker positions (the lockpicker could not be placed on it)";
            if (door.GetComponent<NavMeshObstacle>() == null)
                return "the door has no nav mesh obstacle (the game's lock and unlock code needs one)";
            if (door.twinDoor != null && door.twinDoor.doorTrigger == null)
                return "the twin door has no interact trigger";
            return null;
        }

        public static bool CanLock(DoorLock door) => GetLockBlocker(door) == null;

        private static bool IsClosed(DoorLock door)
        {
            AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
            // When the door has an AnimatedObjectTrigger, its bool is the open state; otherwise
            // the private isDoorOpened field is read.
            if (trigger != null) return !trigger.boolValue;
            return IsDoorOpenedField == null || !IsDoorOpenedField(door);
        }

        public static void LogBlocked(DoorLock door, string reason)
        {
            (int door, string reason) key = (door.GetInstanceID(), reason);
            // Logs only when the door or the reason differs from the previous call, so repeated
            // presses on one blocked door log once.
            if (_lastLogged == key) return;
            _lastLogged = key;
            BiasedFeatures.Logger.LogDebug($"Lockable Doors: can't lock '{door.name}' (in '{door.transform.root.name}'): {reason}.");
        }

        // --- sending it to the host ---

        public static bool RequestLock(DoorLock door)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Outside a session nothing is sent and false is returned, so the caller keeps the
            // key.
            if (manager == null || !manager.IsListening) return false;

            // A client returns true once the request is sent; the host checks again and can still
            // refuse.
            if (manager.IsServer) return HostLock(door);

            using FastBufferWriter writer = new(32, Allocator.Temp);
            NetworkBehaviourReference reference = door;
            writer.WriteValueSafe(reference);
            manager.CustomMessagingManager.SendNamedMessage(
                LockRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            return true;
        }

        private static void LockWithSound(DoorLock door)
        {
            door.LockDoor(30f);

            // Stop first so no door clip cuts in over it.
            if (door.doorLockSFX != null && door.unlockSFX != null)
            {
                door.doorLockSFX.Stop();
                door.doorLockSFX.PlayOneShot(door.unlockSFX);
            }
        }

        private static bool HostLock(DoorLock door)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Requests from clients are checked again against the host's own setting and door
            // state.
            if (manager == null || !manager.IsServer || !Enabled) return false;
            if (door == null || !CanLock(door)) return false;

            LockWithSound(door);

            using FastBufferWriter writer = new(32, Allocator.Temp);
            NetworkBehaviourReference reference = door;
            writer.WriteValueSafe(reference);
            manager.CustomMessagingManager.SendNamedMessageToAll(LockMessage, writer, NetworkDelivery.ReliableSequenced);
            return true;
        }

        private static DoorLock Read(FastBufferReader reader)
        {
            reader.ReadValueSafe(out NetworkBehaviourReference reference);
            // Null when the reference does not resolve on this peer; both handlers then do
            // nothing.
            return reference.TryGet(out DoorLock door, NetworkManager.Singleton) ? door : null;
        }

        private static void OnLockRequest(ulong senderClientId, FastBufferReader reader)
            => HostLock(Read(reader));

        // a door that is already locked here is left alone, so nothing plays twice
        private static void OnLock(ulong senderClientId, FastBufferReader reader)
        {
            DoorLock door = Read(reader);
            // Skipping doors already locked here means the host, which locked its copy in
            // HostLock, does not lock or play the sound again.
            if (door != null && !door.isLocked) LockWithSound(door);
        }

        public static void Register()
        {
            // Without a NetworkManager nothing is registered; this runs again on every
            // StartOfRound.Start.
            CustomMessagingManager messaging = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.CustomMessagingManager : null;
            if (messaging == null) return;
            messaging.RegisterNamedMessageHandler(LockRequestMessage, OnLockRequest);
            messaging.RegisterNamedMessageHandler(LockMessage, OnLock);
        }
    }

    [HarmonyPatch]
    internal static class LockableDoorsPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void OnLobbyStart() => LockableDoorsState.Register();
    }

    [HarmonyPatch(typeof(KeyItem), "ItemActivate")]
    internal static class KeyLocksDoors
    {
        [HarmonyPrefix]
        private static void Before(KeyItem __instance, out DoorLock __state)
        {
            __state = null;
            // Only the key's owner acts, so a single client sends the request.
            if (!LockableDoorsState.Enabled || !__instance.IsOwner) return;

            // The door is captured before the game's key use runs; a door the key is about to
            // unlock is skipped here and is not locked again afterwards.
            DoorLock door = LockableDoorsState.FindDoorUnderKey(__instance.playerHeldBy);
            if (door != null && !door.isLocked) __state = door;
        }

        [HarmonyPostfix]
        private static void After(KeyItem __instance, bool buttonDown, DoorLock __state)
        {
            // Acts on the press only, not on the release.
            if (__state == null || !buttonDown) return;

            // can't turn it yet: say why, and leave the key in hand to try again
            string blocker = LockableDoorsState.GetLockBlocker(__state);
            if (blocker != null)
            {
                LockableDoorsState.LogBlocked(__state, blocker);
                return;
            }

            PlayerControllerB holder = __instance.playerHeldBy;
            if (holder != null && LockableDoorsState.RequestLock(__state))
            {
                // The key is used up only when the request went out or the host locked the door.
                holder.DespawnHeldObject();
            }
        }
    }

}
