/*
 * Starts the plugin. Awake builds the synced settings, starts a watcher on the config file,
 * enables the holstered flashlight lag and applies the Harmony patches. The watcher's Changed
 * handler runs off the main thread and only records a timestamp. Update polls that timestamp each
 * frame and reloads the file once writes have been quiet for the debounce time. OnDestroy disposes
 * of the watcher.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using BiasedFeatures.FlashlightTweaks;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures
{
    [BepInPlugin(BiasedPluginInfo.GUID, BiasedPluginInfo.NAME, BiasedPluginInfo.VERSION)]
    [BepInDependency(BiasedPluginInfo.GUID_CSYNC, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(BiasedPluginInfo.GUID_HOTBAR_PLUS, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(BiasedPluginInfo.GUID_RESERVED_ITEM_SLOTS, BepInDependency.DependencyFlags.SoftDependency)]
    public class BiasedFeatures : BaseUnityPlugin
    {
        // Singleton
        public static BiasedFeatures Instance { get; private set; } = null!;
        internal new static ManualLogSource Logger { get; private set; } = null!;
        internal static Harmony? Harmony { get; set; }
        
        internal static BiasedConfig Settings { get; private set; } = null!;

        // A write to the file can arrive as several events in a row, so reloads that close
        // together are treated as one.
        private static readonly TimeSpan ReloadDebounce = TimeSpan.FromMilliseconds(300);
        private FileSystemWatcher? _configWatcher;
        /// <summary>
        /// 0 means no reload is pending; otherwise it holds the UTC ticks of the latest Changed
        /// event. The watcher's thread writes it and the main thread reads it, hence Interlocked.
        /// </summary>
        private long _reloadRequestedAtTicks;

        void Awake()
        {
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            
            Logger = base.Logger;
            Instance = this;
            Settings = new BiasedConfig(Config);

            StartConfigWatcher();

            HolsteredFlashlightLag.Enable();

            Patch();
            Logger.LogInfo($"{BiasedPluginInfo.GUID} v{BiasedPluginInfo.VERSION} has loaded!");
        }

        void Update()
        {
            long requestedAt = Interlocked.Read(ref _reloadRequestedAtTicks);
            // Example: events at 0, 50 and 120 ms each overwrite the timestamp, so a single reload
            // happens on the first frame at or after 420 ms.
            if (requestedAt == 0 || DateTime.UtcNow.Ticks - requestedAt < ReloadDebounce.Ticks)
            {
                return;
            }

            // Cleared before reloading, so a write that arrives during Reload sets a fresh
            // timestamp and is handled by a later frame.
            Interlocked.Exchange(ref _reloadRequestedAtTicks, 0);

            Logger.LogDebug("Config file changed on disk, reloading...");
            Config.Reload();
        }

        void OnDestroy()
        {
            Logger.LogDebug("Plugin object destroyed.");
            _configWatcher?.Dispose();
            _configWatcher = null;
        }
        
        private void StartConfigWatcher()
        {
            string path = Config.ConfigFilePath;
            string? directory = Path.GetDirectoryName(path);
            // Without a directory no watcher is created, and later edits to the file are not
            // reloaded.
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            _configWatcher = new FileSystemWatcher(directory, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _configWatcher.Changed += (_, _) =>
                Interlocked.Exchange(ref _reloadRequestedAtTicks, DateTime.UtcNow.Ticks);
            _configWatcher.EnableRaisingEvents = true;
        }

        internal static void Patch()
        {
            // ??= reuses one instance, so calling Patch after Unpatch patches again under the same
            // ID.
            Harmony ??= new Harmony(BiasedPluginInfo.GUID);
            
            Logger.LogDebug("Patching...");
            
            Harmony.PatchAll();
            FlipModsTweaks.PrioritySelection.Apply(Harmony);
            
            Logger.LogDebug("Finished patching!");
        }

        internal static void Unpatch()
        {
            Logger.LogDebug("Unpatching...");

            Harmony?.UnpatchSelf();

            Logger.LogDebug("Finished unpatching!");
        }
    }
}
