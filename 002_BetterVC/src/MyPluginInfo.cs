/*
 * Declares the plugin's identifier, name and version constants and three option enums. It holds no
 * logic, and each enum member's integer value follows its order, starting at zero with the first
 * member.
 */
namespace BetterVC
{
    public static class PluginInfo
    {
        public const string GUID = "galvaNo.BetterVC";
        public const string NAME = "BetterVC";
        public const string VERSION = "1.0.2";
    }

    internal enum VoiceMode
    {
        Vanilla,
        Spatial,
        Blend,
        Walkie,
    }

    public enum HudVisibilityMode
    {
        Always,
        Never,
        WhenHavingWalkie,
        WhenHoldingWalkie,
    }

    public enum OutOfFocusAudio
    {
        Off,
        MuteAll,
        MuteAllButPlayers,
        MuteAllButSpectators,
    }
}
