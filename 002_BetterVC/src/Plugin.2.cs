/*
 * Binds the settings, applies the Harmony patches, starts a watcher on the config file and creates
 * the Runner in Awake; after that, PerFrame is reached through FrameDriver from either Update or
 * the Runner and runs the per-frame work in a fixed order. Settings changed in memory mark the
 * voice router dirty at once through SettingChanged. Edits on disk only set a flag and a deadline
 * from the watcher thread, and ReloadConfigIfChanged acts on them later on the main thread. A
 * failed per-frame pass is caught, and only the first five failures are logged.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterVC
{
    [BepInPlugin("galvaNo.BetterVC", "BetterVC", "1.0.2")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Logger { get; private set; }

        internal static ConfigEntry<float> MixLowerDistance;
        internal static ConfigEntry<float> MixUpperDistance;
        internal static ConfigEntry<float> NearbySoundsVolume;
        internal static ConfigEntry<float> RadioEffectStrength;
        internal static ConfigEntry<float> WalkieVolume;
        internal static ConfigEntry<float> TalkingNotHeldVolume;
        internal static ConfigEntry<HudVisibilityMode> HudVisibility;
        /// <summary>
        /// Unlike the entries above, HudVisibility and HudScale are bound without an
        /// AcceptableValueRange, so their values are not limited to a range.
        /// </summary>
        internal static ConfigEntry<float> HudScale;

        private Harmony harmony;

        internal static bool RunnerLost;
        internal static ConfigFile ConfigRef;
        private static FileSystemWatcher configWatcher;
        private static volatile bool configChanged;
        private static DateTime configReloadAt;
        private static DateTime ignoreUntil;

        void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            MixLowerDistance = Config.Bind("Routing", "MixLowerDistance", 20f,
                new ConfigDescription("Players closer than this (meters) are heard in person.",
                new AcceptableValueRange<float>(2f, 200f)));
            MixUpperDistance = Config.Bind("Routing", "MixUpperDistance", 25f,
                new ConfigDescription("Players farther than this (meters) are heard fully through the walkie. " +
                    "In between, the two blend.", new AcceptableValueRange<float>(2f, 300f)));
            WalkieVolume = Config.Bind("Walkie Audio", "WalkieVolume", 0.75f,
                new ConfigDescription("Volume of the walkie voice and of your own walkie's beeps. " +
                    "1 = normal voice volume.", new AcceptableValueRange<float>(0f, 2f)));
            NearbySoundsVolume = Config.Bind("Walkie Audio", "NearbySoundsVolume", 0.5f,
                new ConfigDescription("Volume of nearby sounds that transmitting walkies repeat " +
                    "(footsteps, doors, music). 0 = off.", new AcceptableValueRange<float>(0f, 1f)));
            TalkingNotHeldVolume = Config.Bind("Walkie Audio", "TalkingNotHeldVolume", 0f,
                new ConfigDescription("Volume of the base game's 'WalkieTalkieTalkingNotHeld' clip, a noisy " +
                    "walkie sound that keeps playing near powered-on walkies. 0 = silent.",
                    new AcceptableValueRange<float>(0f, 1f)));
            RadioEffectStrength = Config.Bind("Walkie Audio", "RadioEffectStrength", 0.5f,
                new ConfigDescription("How radio-like a walkie voice sounds. 0 = crisp, like in person. " +
                    "1 = the game's full walkie sound.", new AcceptableValueRange<float>(0f, 1f)));
            ConfigRef = Config;

            // Changing either distance logs both. The upper one is read from VoiceRouter.MixUpper
            // rather than from the raw entry. Config.SettingChanged also fires for the same
            // change, so it is logged a second time by OnAnySettingChanged.
            MixLowerDistance.SettingChanged += (s, e) => OnMixChanged(s, e);
            MixUpperDistance.SettingChanged += (s, e) => OnMixChanged(s, e);
            HudVisibility = Config.Bind("HUD", "Visibility", HudVisibilityMode.Always,
                "When the list of talking players is shown.");
            HudScale = Config.Bind("HUD", "HudScale", 1f,
                "Size of the list of talking players. 1 = default.");

            // settings changed in ConfigurationManager or by editing the file apply immediately
            Config.SettingChanged += OnAnySettingChanged;

            // This id must match the string passed to Compat.ReportOverlaps in PerFrame, which
            // removes it from each method's owner set to find methods shared with other plugins.
            harmony = new Harmony("galvaNo.BetterVC");
            harmony.PatchAll();
            VoiceDiag.Install(harmony);
            StartConfigWatcher();

            // Runner.Create returns early while a runner exists, so the later call in PerFrame
            // only rebuilds one after it has been destroyed.
            Runner.Create();

            Logger.LogInfo("galvaNo.BetterVC v1.0.2 has loaded!");
        }

        internal static void IgnoreOwnSave()
        {
            // For the next second the watcher handler drops every event, so a save by this mod
            // does not trigger a reload of the same values.
            ignoreUntil = DateTime.UtcNow.AddSeconds(1); // generous window for the watcher to notice
        }

        private static void OnAnySettingChanged(object sender, SettingChangedEventArgs e)
        {
            ConfigEntryBase entry = e.ChangedSetting;
            if (entry != null)
            {
                Logger.LogInfo($"[config] {entry.Definition.Section} / {entry.Definition.Key} is now {entry.BoxedValue}, applied immediately");
            }
            VoiceRouter.MarkDirty();
        }

        private static void OnMixChanged(object sender, EventArgs e)
        {
            Logger.LogInfo($"[config] mix distances now: in person below {MixLowerDistance.Value:F1}m, " +
                $"distortion ramps 0-100% up to {VoiceRouter.MixUpper:F1}m, full walkie beyond");
        }

        /// <summary>
        /// If the watcher cannot be created, the failure is logged and edits on disk are not picked
        /// up until restart. Changes made in memory still apply through SettingChanged.
        /// </summary>
        private void StartConfigWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                configWatcher = new FileSystemWatcher(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
                // watching the file alone could be missed if the editor replaces it with a new copy,
                // FileName catches that and LastWrite covers the usual saves
                configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
                // editors often save as several events (and perform on a thread without a mesage queue, so
                // never use SynchronizingObject); reload once, shortly after the dust settles
                FileSystemEventHandler markChanged = (_, __) =>
                {
                    // This runs on the watcher's thread and only writes fields. configChanged is
                    // volatile so the main thread sees the write.
                    if (DateTime.UtcNow < ignoreUntil)
                    {
                        return; // our own save of the corrected values
                    }
                    // Each event pushes the deadline 300 ms past itself. Saves at 0, 100 and 200
                    // ms therefore lead to a single reload at about 500 ms.
                    configReloadAt = DateTime.UtcNow.AddMilliseconds(300);
                    configChanged = true;
                };
                configWatcher.Changed += markChanged;
                configWatcher.Created += markChanged;
                // Renamed takes a RenamedEventHandler, so the shared handler is wrapped in a
                // lambda instead of being added directly.
                configWatcher.Renamed += (s, e) => markChanged(s, e);
                configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[config] could not watch the config file for edits (" + ex.Message + "); restart the game to apply edits");
            }
        }

        private static void ReloadConfigIfChanged()
        {
            // Nothing happens until the last event's deadline has passed. Until then the flag
            // stays set, and later frames retry.
            if (!configChanged || ConfigRef == null || DateTime.UtcNow < configReloadAt)
            {
                return;
            }
            // The flag is cleared before Reload, so an edit that arrives during the reload sets it
            // again and causes one more reload.
            configChanged = false;
            try
            {
                ConfigRef.Reload();
                // Events caused by reading the file are ignored for one second, as after
                // IgnoreOwnSave.
                ignoreUntil = DateTime.UtcNow.AddSeconds(1);
                Logger.LogInfo("[config] config file changed on disk, reloaded");
                VoiceRouter.MarkDirty();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[config] could not reload the config file: " + ex.Message);
            }
        }

        internal static void Debug(string message)
        {
            // Always logs at Info level. Nothing switches these messages off.
            Logger.LogInfo(message);
        }

        // Unity calls Update by default. The runner object drives the same work through
        // FrameDriver, so the mod keeps running even if Unity stops calling this one.
        void Update()
        {
            FrameDriver.Tick("Plugin.Update");
        }

        void LateUpdate()
        {
            FrameDriver.TickLate();
        }

        // Unity calls OnGUI by default. The runner object draws through FrameDriver as well.
        void OnGUI()
        {
            FrameDriver.Draw("Plugin.OnGUI");
        }

        void OnDisable()
        {
            Debug("[driver] the plugin component was DISABLED (harmless: the other drivers keep the mod running)");
        }

        void OnDestroy()
        {
            Debug("[driver] the plugin component was DESTROYED (harmless: the other drivers keep the mod running)");
        }

        // Main-thread only. Recreates a lost frame driver and runs the per-frame work.
        internal static void PerFrame(float dt)
        {
            // RunnerLost is set by Runner.OnDestroy. The runner is recreated here because PerFrame
            // runs on the main thread.
            if (RunnerLost)
            {
                RunnerLost = false;
                Runner.Create();
            }
            try
            {
                // Runs once, on the first frame pass. Awake and PatchAll have finished by then, so
                // this mod's own patches are already registered.
                if (!compatChecked)
                {
                    compatChecked = true;
                    Compat.ReportOverlaps("galvaNo.BetterVC");
                    ModAudit.Run("startup");
                }
                // A reload marks the router dirty, and TickIfDirty comes later in the same pass,
                // so an edit on disk is applied in the frame it is reloaded.
                ReloadConfigIfChanged();
                VoiceRouter.ResetIfNewLobby();
                VoiceRouter.TickIfDirty();
                VoiceRouter.UpdateBlend(dt);
                VoiceDiag.Tick(dt);
                ModAudit.TickLobby();
                VoiceRouter.RecoverStalledVoices(dt);
                VoiceHud.Sample(dt);
                VoiceRouter.LogSnapshot(dt);
            }
            catch (Exception ex)
            {
                // keep going after a failed pass, but do not spam the log every frame
                if (errorCount++ < 5)
                {
                    Logger.LogError($"Per-frame update failed ({errorCount}): {ex}");
                }
            }
        }

        /// <summary>
        /// Never reset, so after five failures no more per-frame errors are logged for the rest of
        /// the session.
        /// </summary>
        private static int errorCount;
        private static bool compatChecked;
    }
}
