/*
 * Constants giving the plugin's identifier, display name and version string.
 */
namespace moveposters
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "galvaNo.MovePosters";
        public const string PLUGIN_NAME = "moveposters";
        public const string PLUGIN_VERSION = "1.0.8";
    }
}
