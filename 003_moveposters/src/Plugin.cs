/*
 * BepInEx entry point. On Awake it keeps the logger and instance, binds the configuration,
 * installs every attribute-declared Harmony patch, and then the extra hooks of the controls and
 * storage code. Each Log helper is gated by a PosterConfig toggle, so PosterConfig.Initialize must
 * run before any logging.
 */
using BepInEx;
using BepInEx.Logging;

using HarmonyLib;

namespace moveposters
{
    [BepInPlugin(
        "galvaNo.MovePosters",
        "moveposters",
        "1.0.8")]
    [BepInDependency(
        "CustomPosters",
        BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Hides BaseUnityPlugin.Logger with a static copy so that static classes can log. It is
        /// assigned first in Awake.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; }
        internal static Harmony Harmony { get; set; }

        private void Awake()
        {
            Logger = base.Logger;

            Instance = this;

            PosterConfig
                .Initialize(Config);

            PosterEffects
                .Initialize(Config);

            // The first log call comes after PosterConfig.Initialize, because LogInfo reads
            // PosterConfig.LogInfo.Value.
            LogInfo("Plugin Awake.");

            // Must run before PosterControls.InstallPatches, since it creates the Harmony instance
            // passed there.
            Patch();

            PosterControls
                .InstallPatches(Harmony);

            PosterStorage
                .InstallHooks();

            LogInfo(
                "galvaNo.MovePosters " +
                "v1.0.8 " +
                "has loaded!");
        }

        internal static void LogError(object data)
        {
            if (PosterConfig.LogErrors.Value)
            {
                Logger
                    .LogError(data);
            }
        }

        internal static void LogWarning(object data)
        {
            if (PosterConfig.LogWarnings.Value)
            {
                Logger
                    .LogWarning(data);
            }
        }

        internal static void LogInfo(object data)
        {
            if (PosterConfig.LogInfo.Value)
            {
                Logger
                    .LogInfo(data);
            }
        }

        internal static void LogDebug(object data)
        {
            if (PosterConfig.LogDebugs.Value)
            {
                Logger
                    .LogDebug(data);
            }
        }

        internal static void Patch()
        {
            // Creates the instance only once, so later calls reuse the same Harmony ID.
            Harmony ??=
                new Harmony(
                    "galvaNo.MovePosters");

            LogDebug(
                "Patching...");

            // PatchAll scans this assembly for [HarmonyPatch] classes such as BuildModePatches and
            // PosterPatches.
            Harmony.PatchAll();

            LogDebug(
                "Finished patching!");
        }

        internal static void Unpatch()
        {
            LogDebug(
                "Unpatching...");

            // Does nothing if Patch never created the instance.
            Harmony?.UnpatchSelf();

            LogDebug(
                "Finished unpatching!");
        }
    }
}
