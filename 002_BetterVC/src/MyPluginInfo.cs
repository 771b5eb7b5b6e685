namespace BetterVC
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "galvaNo.BetterVC";
        public const string PLUGIN_NAME = "BetterVC";
        public const string PLUGIN_VERSION = "1.0.2";
    }

    /// <summary>
    /// How a voice is presented: unchanged, fully positional, mixed, or as radio.
    /// </summary>
    internal enum VoiceMode
    {
        Vanilla,
        Spatial,
        Blend,
        Walkie,
    }

    /// <summary>
    /// Which path a voice is heard through: in person, over the walkie, or both.
    /// </summary>
    internal enum VoiceBand
    {
        InPerson,
        Mixed,
        Walkie,
    }

    public enum HudVisibilityMode
    {
        Always,
        Never,
        WhenHavingWalkie,
        WhenHoldingWalkie,
    }
}
