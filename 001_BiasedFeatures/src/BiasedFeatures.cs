using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BiasedFeatures.FlavorfulGraphics;
using BiasedFeatures.FlipModsTweaks;
using BiasedFeatures.FlashlightTweaks;
using BiasedFeatures.LightSources;
using BiasedFeatures.ModelReplacement;
using BiasedFeatures.Optimizations;
using BiasedFeatures.PlayerBodies;
using BiasedFeatures.ProximityLighting;
using BiasedFeatures.RandomEvents;
using BiasedFeatures.Spectate;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures;

/// <summary>
/// The mod entry point : early-loads every 3D model patch, then applies the Harmony patches.
/// </summary>
[BepInPlugin("galvaNo.BiasedFeatures", "BiasedFeatures", "1.1.2")]
[BepInDependency("com.sigurd.csync", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("FlipMods.HotbarPlus", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.ReservedItemSlotCore", BepInDependency.DependencyFlags.SoftDependency)]
public class BiasedFeatures : BaseUnityPlugin
{
    /// <summary>Reload only after changes stop arriving for this long.</summary>
    private static readonly TimeSpan ReloadDebounce = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Assigned in Awake; null! only silences the nullability checker, so these read as null before
    /// Awake runs.
    /// </summary>
    public static BiasedFeatures Instance { get; private set; } = null!;
    internal static new ManualLogSource Logger { get; private set; } = null!;
    internal static Harmony? Harmony { get; set; }
    internal static BiasedConfig Settings { get; private set; } = null!;

    private FileSystemWatcher? _configWatcher;
    /// <summary>
    /// Zero means no reload is pending; otherwise the UTC ticks of the latest watcher event. The
    /// watcher thread writes it and the main thread reads it, hence Interlocked.
    /// </summary>
    private long _reloadRequestedAtTicks;

    private void Awake()
    {
        // Persist through scene loads; a stray FindObjectOfType in a model patch could otherwise match
        // this GameObject (it carries MonoBehaviours) and destroy the plugin on a scene change.
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Logger = base.Logger;
        Instance = this;

        Settings = new BiasedConfig(Config);
        StartConfigWatcher();

        // Early patching : needed for initial early loads
        FlashlightTweaks.HolsteredFlashlightLag.Enable();
        PlayerBodies.PlayerBodies.Enable();
        ModelReplacementHands.Enable();
        FlavorfulGraphics.FlavorfulGraphics.Enable();
        ProximityLighting.ProximityLighting.Enable();
        InteriorLightFlicker.Enable();
        SteamValveEvents.Enable();
        FirstPersonSpectate.Enable();
        Optimizations.Optimizations.Enable();

        // Other patches
        Patch();

        Logger.LogInfo("galvaNo.BiasedFeatures v1.1.2 has loaded!");
    }

    /// <summary>Applies a changed config file on Unity's main thread.</summary>
    private void Update()
    {
        var requestedAt = Interlocked.Read(ref _reloadRequestedAtTicks);
        // ReloadDebounce.Ticks is 3,000,000 (300 ms at 10,000 ticks per ms). Writes at 0 ms and
        // 100 ms move the stamp to 100 ms, so the reload waits until the first Update at or after
        // 400 ms.
        if (requestedAt == 0 || DateTime.UtcNow.Ticks - requestedAt < ReloadDebounce.Ticks)
            return;

        // Save() from the watcher meanwhile cannot bump the stamp, so every external write reloads once.
        Interlocked.Exchange(ref _reloadRequestedAtTicks, 0);
        Logger.LogDebug("Config file changed on disk, reloading...");
        // Reload runs here, on the main thread, never on the watcher thread.
        Config.Reload();
    }

    private void OnDestroy()
    {
        Logger.LogDebug("Plugin object destroyed.");
        _configWatcher?.Dispose();
        _configWatcher = null;
    }

    /// <summary>Reloads the config when the file is rewritten : e.g. the shared sync folder updating between lobbies.</summary>
    private void StartConfigWatcher()
    {
        var path = Config.ConfigFilePath;
        var directory = Path.GetDirectoryName(path);
        // A path with no directory part gets no watcher, so edits on disk are not picked up.
        if (string.IsNullOrEmpty(directory)) return;

        // Only the config file's own name matches, so other files in the folder raise no events.
        _configWatcher = new FileSystemWatcher(directory, Path.GetFileName(path))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        // Never parse on the watcher thread : flag the write stamp and let Update parse once it has settled.
        _configWatcher.Changed += (_, _) => Interlocked.Exchange(ref _reloadRequestedAtTicks, DateTime.UtcNow.Ticks);
        _configWatcher.EnableRaisingEvents = true;
    }

    internal static void Patch()
    {
        // ??= keeps one Harmony ID across repeated Patch calls, so UnpatchSelf removes everything
        // this plugin applied.
        Harmony ??= new("galvaNo.BiasedFeatures");

        Logger.LogDebug("Patching...");

        Harmony.PatchAll();
        PrioritySelection.Apply(Harmony);

        Logger.LogDebug("Finished patching!");
    }

    internal static void Unpatch()
    {
        Logger.LogDebug("Unpatching...");

        Harmony?.UnpatchSelf();

        Logger.LogDebug("Finished unpatching!");
    }
}
