// Stand-in for the CSync mod (com.sigurd.csync): config entries that the host syncs to the players
// who join. Works for real through the networking stand-in: a joining client asks the host for
// every [SyncedEntryField] entry of a registered config, the host answers (and sends again when one
// of its values changes), and a client that leaves is back on its own values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using CSync.Lib;
using Unity.Collections;
using Unity.Netcode;

namespace CSync
{
    [BepInPlugin("com.sigurd.csync", "CSync", "5.0.1")]
    public class CSyncPlugin : BaseUnityPlugin
    {
        private void Update() => ConfigManager.Poll();
    }
}

namespace CSync.Lib
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncedEntryFieldAttribute : Attribute { }

    public sealed class SyncedSettingChangedEventArgs<T> : EventArgs
    {
        public SyncedEntry<T> ChangedEntry { get; internal set; }
        public T OldValue { get; internal set; }
        public T NewValue { get; internal set; }
    }

    public abstract class SyncedEntryBase
    {
        public abstract ConfigEntryBase BoxedEntry { get; }
        internal abstract void SetSynced(string serialized);
        internal abstract void ClearSynced();
    }

    /// <summary>A config entry whose Value is the host's while this player is a client in a lobby, else its own (LocalValue).</summary>
    public sealed class SyncedEntry<T> : SyncedEntryBase
    {
        private bool synced;
        private T syncedValue;

        public SyncedEntry(ConfigEntry<T> entry)
        {
            Entry = entry;
            entry.SettingChanged += (_, _) =>
            {
                if (!synced) Raise(changedFrom, entry.Value);
                changedFrom = entry.Value;
            };
            changedFrom = entry.Value;
        }

        private T changedFrom;

        public ConfigEntry<T> Entry { get; }
        public override ConfigEntryBase BoxedEntry => Entry;

        public T LocalValue
        {
            get => Entry.Value;
            set => Entry.Value = value;
        }

        public T Value => synced ? syncedValue : Entry.Value;

        public event EventHandler<SyncedSettingChangedEventArgs<T>> Changed;

        internal override void SetSynced(string serialized)
        {
            T old = Value;
            syncedValue = (T)TomlTypeConverter.ConvertToValue(serialized, typeof(T));
            synced = true;
            Raise(old, syncedValue);
        }

        internal override void ClearSynced()
        {
            if (!synced) return;
            T old = Value;
            synced = false;
            Raise(old, Value);
        }

        private void Raise(T old, T now)
        {
            if (!EqualityComparer<T>.Default.Equals(old, now))
                Changed?.Invoke(this, new SyncedSettingChangedEventArgs<T> { ChangedEntry = this, OldValue = old, NewValue = now });
        }

        public override string ToString() => $"{Entry.Definition}: {Value}";
    }

    /// <summary>A config that the host syncs; its [SyncedEntryField] fields are its synced entries.</summary>
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid) => GUID = guid;

        public string GUID { get; }

        internal List<SyncedEntryBase> SyncedEntries() => GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.GetCustomAttribute<SyncedEntryFieldAttribute>() != null)
            .Select(f => f.GetValue(this) as SyncedEntryBase)
            .Where(e => e != null)
            .ToList();
    }

    /// <summary>Keeps the registered configs and syncs them over the lobby's named messages.</summary>
    public static class ConfigManager
    {
        private sealed class Registered
        {
            public string Guid;
            public List<SyncedEntryBase> Entries;
        }

        private static readonly Dictionary<string, Registered> configs = new Dictionary<string, Registered>();
        private static NetworkManager registeredOn;
        private static readonly HashSet<string> handled = new HashSet<string>();
        private static bool joined;

        private static string RequestName(string guid) => "CSync." + guid + ".Request";
        private static string SyncName(string guid) => "CSync." + guid + ".Sync";

        public static void Register<T>(SyncedConfig2<T> config) where T : SyncedConfig2<T>
        {
            var registered = new Registered { Guid = config.GUID, Entries = config.SyncedEntries() };
            configs[config.GUID] = registered;
            foreach (var file in registered.Entries.Select(e => e.BoxedEntry.ConfigFile).Distinct())
            {
                file.SettingChanged += (_, args) =>
                {
                    if (registered.Entries.Any(e => e.BoxedEntry == args.ChangedSetting)) SendToAll(registered);
                };
                file.ConfigReloaded += (_, _) => SendToAll(registered);
            }
            Poll();
        }

        /// <summary>Each frame: handlers on the current network manager, a request on joining, own values back on leaving.</summary>
        internal static void Poll()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null) return;
            if (manager != registeredOn)
            {
                registeredOn = manager;
                handled.Clear();
            }
            foreach (var config in configs.Values)
            {
                if (!handled.Add(config.Guid)) continue;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestName(config.Guid), (sender, _) => Send(config, sender));
                manager.CustomMessagingManager.RegisterNamedMessageHandler(SyncName(config.Guid), (_, reader) => Receive(config, reader));
            }

            bool client = manager.IsConnectedClient && !manager.IsServer;
            if (client && !joined)
            {
                joined = true;
                foreach (var config in configs.Values)
                {
                    using var writer = new FastBufferWriter(0, Allocator.Temp, 64);
                    manager.CustomMessagingManager.SendNamedMessage(RequestName(config.Guid), NetworkManager.ServerClientId, writer);
                }
            }
            else if (!client && joined)
            {
                joined = false;
                foreach (var entry in configs.Values.SelectMany(c => c.Entries)) entry.ClearSynced();
            }
        }

        private static FastBufferWriter Write(Registered config)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe(config.Entries.Count);
            foreach (var entry in config.Entries)
            {
                var e = entry.BoxedEntry;
                writer.WriteValueSafe(e.Definition.Section);
                writer.WriteValueSafe(e.Definition.Key);
                writer.WriteValueSafe(e.GetSerializedValue());
            }
            return writer;
        }

        private static void Send(Registered config, ulong client)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || client == manager.LocalClientId) return;
            using var writer = Write(config);
            manager.CustomMessagingManager.SendNamedMessage(SyncName(config.Guid), client, writer);
        }

        private static void SendToAll(Registered config)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            foreach (var client in manager.ConnectedClientsIds.ToList()) Send(config, client);
        }

        private static void Receive(Registered config, FastBufferReader reader)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer) return;
            reader.ReadValueSafe(out int count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string section);
                reader.ReadValueSafe(out string key);
                reader.ReadValueSafe(out string value);
                config.Entries.FirstOrDefault(e => e.BoxedEntry.Definition.Section == section && e.BoxedEntry.Definition.Key == key)?.SetSynced(value);
            }
        }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description) =>
            configFile.BindSyncedEntry(section, key, defaultValue, new ConfigDescription(description));

        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, configDescription));
    }
}
