/*
 * Constant identifiers for the plugin: its GUID, display name and version string.
 */
namespace BiasedFeatures
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "galvaNo.BiasedFeatures";
        public const string PLUGIN_NAME = "BiasedFeatures";
        public const string PLUGIN_VERSION = "1.0.2";
    }
}
