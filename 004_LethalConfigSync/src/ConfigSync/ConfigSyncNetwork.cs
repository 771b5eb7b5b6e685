/*
 * Moves selected config values from the host to joined players through one named message. Init
 * hooks the message handler and the connect and disconnect callbacks. The host then sends when
 * each player connects, or on SendToAllClients. SendTo and OnValues must write and read the fields
 * in the same order. A player's own head-bobbing value is kept in _ownHeadBobbing while the host's
 * value overrides it. It is put back when the host stops syncing head bobbing or the player
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;

namespace LethalConfigSync.ConfigSync
{
    /// <summary>
    /// Sends the host's selected settings to the players in its lobby, and applies them on the
    /// players who receive them.
    /// </summary>
    internal static class ConfigSyncNetwork
    {
        /// <summary>
        /// Sender and receiver must use this same name; a message under any other name never
        /// reaches OnValues.
        /// </summary>
        private const string ValuesMessage = "LethalConfigSync.Values";

        /// <summary>
        /// Holds the manager last registered with. Init compares against it so the same manager is
        /// hooked only once.
        /// </summary>
        private static NetworkManager? _network;
        /// <summary>
        /// The player's own head bobbing while the host's is applied; null when it is not.
        /// </summary>
        private static bool? _ownHeadBobbing;

        /// <summary>
        /// Registers with the current NetworkManager once; called again each frame, so a manager
        /// made later is joined too.
        /// </summary>
        internal static void Init()
        {
            var network = NetworkManager.Singleton;
            // Returns until a manager with a CustomMessagingManager exists, so registration waits
            // for a later Init call.
            if (network == null || ReferenceEquals(network, _network) || network.CustomMessagingManager == null)
            {
                return;
            }
            _network = network;
            network.CustomMessagingManager.RegisterNamedMessageHandler(ValuesMessage, OnValues);
            network.OnClientConnectedCallback += OnClientConnected;
            network.OnClientDisconnectCallback += OnClientDisconnected;
        }

        /// <summary>
        /// Display-only controls can never be edited; host-only ones not while in another
        /// player's lobby.
        /// </summary>
        internal static void LockControls()
        {
            LethalConfigSource.TryLock(SyncSettings.HostSyncedEntriesEntry, "Display only.", () => true);
            LethalConfigSource.TryLock(SyncSettings.SyncNowEntry, "Host only.", IsJoinedClient);
            LethalConfigSource.TryLock(SyncSettings.SyncHeadBobbingEntry, "Host only.", IsJoinedClient);
        }

        /// <summary>
        /// The host is both client and server, so this is true only in another player's lobby.
        /// </summary>
        private static bool IsJoinedClient()
        {
            var network = NetworkManager.Singleton;
            return network != null && network.IsClient && !network.IsServer;
        }

        internal static void SendToAllClients()
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsServer)
            {
                throw new InvalidOperationException("Only the host of a lobby can sync its settings.");
            }
            // ToList copies the ids before sending. The host's own id is skipped because the host
            // already holds the values.
            foreach (ulong clientId in network.ConnectedClientsIds.ToList())
            {
                if (clientId != network.LocalClientId)
                {
                    SendTo(network, clientId);
                }
            }
        }

        private static void OnClientConnected(ulong clientId)
        {
            var network = NetworkManager.Singleton;
            // Players who join are synced automatically; the host's own connection is not.
            if (network == null || !network.IsServer || clientId == network.LocalClientId)
            {
                return;
            }
            try
            {
                SendTo(network, clientId);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Could not sync settings to player {clientId}: {e}");
            }
        }

        /// <summary>
        /// Acts only on a non-host player, and only when the disconnected id is its own.
        /// </summary>
        private static void OnClientDisconnected(ulong clientId)
        {
            var network = NetworkManager.Singleton;
            if (network == null || network.IsServer || clientId != network.LocalClientId)
            {
                return;
            }
            // Leaving the host's lobby: its list is no longer shown and the own head bobbing
            // comes back.
            SyncSettings.HostSyncedEntriesEntry.Value = string.Empty;
            RestoreHeadBobbing();
        }

        private static void SendTo(NetworkManager network, ulong clientId)
        {
            // Message layout, read back in the same order by OnValues: the synced-entries text,
            // two head-bobbing bools and the entry count, then the guid, section, key and
            // serialized value for each selected entry.
            var values = new List<(string Guid, ConfigEntryBase Entry)>();
            foreach (var mod in LethalConfigSource.GetAll())
            {
                foreach (var entry in mod.Entries)
                {
                    if (SyncSettings.IsSelected(mod.Guid, entry))
                    {
                        values.Add((mod.Guid, entry));
                    }
                }
            }

            var settings = IngamePlayerSettings.Instance;
            // Head bobbing is sent only when the option is on and the game settings exist;
            // otherwise both bools are written as false.
            bool syncHeadBobbing = SyncSettings.SyncHeadBobbing && settings != null;
            // The buffer starts at 1024 bytes and may grow up to int.MaxValue, so a long list of
            // settings still fits in one message.
            using var writer = new FastBufferWriter(1024, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe(SyncSettings.SyncedEntries);
            writer.WriteValueSafe(syncHeadBobbing);
            writer.WriteValueSafe(syncHeadBobbing && settings!.settings.headBobbing);
            writer.WriteValueSafe(values.Count);
            foreach (var (guid, entry) in values)
            {
                writer.WriteValueSafe(guid);
                writer.WriteValueSafe(entry.Definition.Section);
                writer.WriteValueSafe(entry.Definition.Key);
                writer.WriteValueSafe(entry.GetSerializedValue());
            }
            // Fragmented delivery lets a message larger than one packet arrive whole and in order.
            network.CustomMessagingManager.SendNamedMessage(ValuesMessage, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            Plugin.Logger.LogInfo($"Synced {values.Count} settings to player {clientId}.");
        }

        private static void OnValues(ulong senderClientId, FastBufferReader reader)
        {
            var network = NetworkManager.Singleton;
            // Only a non-host client accepts this, and only from the server's id, so a message
            // from another player is dropped.
            if (network == null || network.IsServer || senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }

            reader.ReadValueSafe(out string hostSyncedEntries);
            reader.ReadValueSafe(out bool syncHeadBobbing);
            reader.ReadValueSafe(out bool headBobbing);
            reader.ReadValueSafe(out int count);
            // Stored before any entry is looked up, so the host's list is shown even when none of
            // its settings are installed here.
            SyncSettings.HostSyncedEntriesEntry.Value = hostSyncedEntries;

            int applied = 0;
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string guid);
                reader.ReadValueSafe(out string section);
                reader.ReadValueSafe(out string key);
                reader.ReadValueSafe(out string value);
                // An entry matches on mod guid, section and key together. Example: 5 entries, 2 of
                // them not installed, logs 'Applied 3 of 5 settings from the host.'
                var entry = LethalConfigSource.GetEntries(guid)
                    .Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null)
                {
                    Plugin.Logger.LogDebug($"The host's setting {guid}|{section}|{key} is not installed here.");
                    continue;
                }
                entry.SetSerializedValue(value);
                applied++;
            }

            if (syncHeadBobbing)
            {
                ApplyHeadBobbing(headBobbing);
            }
            else
            {
                // A message without head bobbing ends any earlier override and returns the
                // player's own value.
                RestoreHeadBobbing();
            }
            Plugin.Logger.LogInfo($"Applied {applied} of {count} settings from the host.");
        }

        /// <summary>
        /// Sets the game's head bobbing without saving it, remembering the player's own value once.
        /// </summary>
        private static void ApplyHeadBobbing(bool value)
        {
            var settings = IngamePlayerSettings.Instance;
            if (settings == null)
            {
                return;
            }
            // Only the first override records the player's value, so a later message with the
            // host's value cannot overwrite it. Example: own value true, host sends false twice;
            // _ownHeadBobbing stays true.
            _ownHeadBobbing ??= settings.settings.headBobbing;
            settings.settings.headBobbing = value;
        }

        private static void RestoreHeadBobbing()
        {
            var settings = IngamePlayerSettings.Instance;
            // The saved value is cleared even when settings is missing; in that case it is dropped
            // without being restored.
            if (_ownHeadBobbing is bool own && settings != null)
            {
                settings.settings.headBobbing = own;
            }
            _ownHeadBobbing = null;
        }
    }
}
