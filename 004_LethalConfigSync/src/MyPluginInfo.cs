/*
 * Constant identity strings for the plugin: its GUID, display name and version.
 */
namespace LethalConfigSync
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "galvaNo.LethalConfigSync";
        public const string PLUGIN_NAME = "LethalConfigSync";
        public const string PLUGIN_VERSION = "0.0.2";
    }
}
