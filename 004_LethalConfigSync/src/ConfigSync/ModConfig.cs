using System.Collections.Generic;
using BepInEx.Configuration;

namespace LethalConfigSync.ConfigSync
{
    /// <summary>
    /// One mod as LethalConfig lists it: its guid and its config entries.
    /// </summary>
    internal sealed class ModConfig
    {
        public ModConfig(string guid, List<ConfigEntryBase> entries)
        {
            Guid = guid;
            Entries = entries;
        }

        public string Guid { get; }
        public List<ConfigEntryBase> Entries { get; }
    }
}
