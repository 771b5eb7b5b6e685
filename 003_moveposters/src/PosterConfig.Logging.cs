/*
 * Binds four on/off switches in the Logging section of the plug-in's config file, one for each log
 * severity: errors and warnings default to on, info and debug to off. Each property holds null
 * until BindLogging has run, so BindLogging must run before any switch is read.
 */
using BepInEx.Configuration;

namespace moveposters;

internal static partial class PosterConfig
{
    internal static ConfigEntry<bool> LogErrors { get; private set; } = null!;
    internal static ConfigEntry<bool> LogWarnings { get; private set; } = null!;
    internal static ConfigEntry<bool> LogInfo { get; private set; } = null!;
    internal static ConfigEntry<bool> LogDebugs { get; private set; } = null!;

    /// <summary>
    /// Values already saved in the file replace these defaults once the entries are bound.
    /// </summary>
    private static void BindLogging(ConfigFile config)
    {
        LogErrors = config.Bind(
            section: "Logging",
            key: "LogErrors",
            defaultValue: true,
            description: "Enable error logging.");

        LogWarnings = config.Bind(
            section: "Logging",
            key: "LogWarnings",
            defaultValue: true,
            description: "Enable warning logging.");

        LogDebugs = config.Bind(
            section: "Logging",
            key: "LogDebugs",
            defaultValue: false,
            description: "Enable debug logging.");

        LogInfo = config.Bind(
            section: "Logging",
            key: "LogInfo",
            defaultValue: false,
            description: "Enable informational logging.");
    }
}
