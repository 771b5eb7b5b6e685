using BepInEx;
using BepInEx.Logging;
using LethalConfigSync.ConfigSync;

namespace LethalConfigSync
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(LethalConfigSource.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static new ManualLogSource Logger { get; private set; } = null!;

        private void Awake()
        {
            Logger = base.Logger;
            SyncSettings.Init(Config);
            ConfigSyncNetwork.Init();
            Logger.LogInfo($"{MyPluginInfo.PLUGIN_GUID} v{MyPluginInfo.PLUGIN_VERSION} has loaded!");
        }

        /// <summary>
        /// LethalConfig is read first here, after every plugin's Awake, so its listing includes
        /// the plugins loaded after this one.
        /// </summary>
        private void Start()
        {
            ConfigSyncNetwork.LockControls();
        }

        private void Update()
        {
            ConfigSyncNetwork.Init();
        }
    }
}
