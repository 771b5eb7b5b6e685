// Stand-in for the LethalConfig mod (GUID ainavt.lc.lethalconfig), reached by the parts only by
// reflection: it lists each loaded plug-in's config entries as items of a Mod, and lets an
// item's CanModifyCallback decide whether its control may be edited.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalConfig.Mods;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.0")]
    public class LethalConfigPlugin : BaseUnityPlugin
    {
    }

    public static class LethalConfigManager
    {
        public static Dictionary<string, Mod> Mods { get; } = new Dictionary<string, Mod>(StringComparer.Ordinal);

        /// <summary>Adds a Mod, with an item per config entry, for every loaded plug-in not listed yet.</summary>
        public static void AutoGenerateMissingConfigsIfNeeded()
        {
            foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            {
                string guid = info.Metadata.GUID;
                if (!Mods.TryGetValue(guid, out var mod))
                {
                    mod = new Mod(new ModInfo { Guid = guid, Name = info.Metadata.Name, Version = info.Metadata.Version.ToString() });
                    Mods[guid] = mod;
                }
                foreach (var pair in info.Instance.Config.ToList())
                {
                    if (mod.ConfigItems.Any(i => ReferenceEquals(i.BaseConfigEntry, pair.Value))) continue;
                    mod.ConfigItems.Add(pair.Value.Description.AcceptableValues is AcceptableValueList<string> list
                        ? new TextDropDownConfigItem(pair.Value, list.AcceptableValues)
                        : new BaseConfigItem(pair.Value));
                }
            }
        }

        /// <summary>Lists the plug-ins that loaded after the first generation.</summary>
        public static void RunLateAutoGeneration() => AutoGenerateMissingConfigsIfNeeded();
    }
}

namespace LethalConfig.Mods
{
    public class ModInfo
    {
        public string Guid { get; internal set; }
        public string Name { get; internal set; }
        public string Version { get; internal set; }
    }

    public class Mod
    {
        public readonly List<BaseConfigItem> ConfigItems = new List<BaseConfigItem>();
        public readonly ModInfo ModInfo;

        internal Mod(ModInfo modInfo) => ModInfo = modInfo;
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public delegate CanModifyResult CanModifyDelegate();

    public struct CanModifyResult
    {
        public bool Result;
        public string Reason;

        public static CanModifyResult True() => new CanModifyResult { Result = true, Reason = "" };

        public static CanModifyResult False(string reason) => new CanModifyResult { Result = false, Reason = reason };
    }

    public class BaseOptions
    {
        public CanModifyDelegate CanModifyCallback { get; set; }
    }
}

namespace LethalConfig.ConfigItems
{
    public class BaseConfigItem
    {
        internal BaseConfigItem(ConfigEntryBase entry) => BaseConfigEntry = entry;

        public ConfigEntryBase BaseConfigEntry { get; }

        public BaseOptions Options { get; } = new BaseOptions();

        /// <summary>What the control shows when the player tries to edit it.</summary>
        public CanModifyResult CanModify() => Options.CanModifyCallback?.Invoke() ?? CanModifyResult.True();
    }

    public class TextDropDownConfigItem : BaseConfigItem
    {
        public List<string> Values;

        internal TextDropDownConfigItem(ConfigEntryBase entry, IEnumerable<string> values) : base(entry) => Values = values.ToList();
    }
}
