/*
 * Binds this plugin's Sync and Host settings and decides which mod config entries the host shares.
 * SyncedEntries is split on ';' into patterns of up to three '|'-separated wildcard parts,
 * compiled into case-insensitive regexes and cached until the text changes. IsSelected tests an
 * entry's mod guid, section and key against them, refusing this plugin and LethalConfig outright.
 * SyncNow works as a one-shot button that sends to all clients and unchecks itself. Init must run
 * before any property here is read, since the entries are only bound there.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace LethalConfigSync.ConfigSync
{
    internal static class SyncSettings
    {
        // Never synced: this plugin and LethalConfig itself.
        private static readonly HashSet<string> ProtectedMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            MyPluginInfo.PLUGIN_GUID,
            LethalConfigSource.PluginGuid,
        };

        private static ConfigEntry<string>? _syncedEntries;
        private static ConfigEntry<bool>? _syncNow;
        private static ConfigEntry<bool>? _syncHeadBobbing;
        private static ConfigEntry<string>? _hostSyncedEntries;

        /// <summary>
        /// These accessors use null-forgiving on fields set by Init; reading them earlier throws.
        /// </summary>
        internal static ConfigEntry<string> HostSyncedEntriesEntry => _hostSyncedEntries!;
        internal static ConfigEntry<bool> SyncNowEntry => _syncNow!;
        internal static ConfigEntry<bool> SyncHeadBobbingEntry => _syncHeadBobbing!;
        internal static bool SyncHeadBobbing => _syncHeadBobbing!.Value;

        /// <summary>
        /// A null value is read as empty, which selects nothing.
        /// </summary>
        internal static string SyncedEntries => _syncedEntries!.Value ?? string.Empty;

        /// <summary>
        /// Whether SyncedEntries holds at least one pattern. A value made only of separators and
        /// blanks selects nothing.
        /// </summary>
        internal static bool HasRules => GetPatterns().Count > 0;

        internal static void Init(ConfigFile config)
        {
            _syncedEntries = config.Bind("Sync", "SyncedEntries", "",
                "Mods and settings the host syncs to players who join. Empty syncs nothing. "
                + "Separate entries with ';'. Use a mod GUID, or 'GUID|section|setting' for a single setting. "
                + "Example: com.example.cameraoverhaul; LethalHUD; SomeAuthor.LethalHUD; SomeStudio.GeneralImprovements|Mechanics|AddHealthRechargeStation");

            _syncNow = config.Bind("Sync", "SyncNow", false,
                "Host only. Check this and apply it to send your current settings to the players already in the lobby. "
                + "It unchecks itself afterwards. Players who join later are synced automatically.");

            _syncHeadBobbing = config.Bind("Sync", "SyncHeadBobbing", false,
                "Host only. Players in your lobby get the same head bobbing setting as yours (the game's own setting, not a mod's). "
                + "It is not saved to their game, and their own value comes back when they leave. Sent when a player joins and on SyncNow.");

            // SyncNow never starts checked.
            if (_syncNow.Value)
            {
                // Reset before the handler is attached, so a value saved as true sends nothing at
                // startup.
                _syncNow.Value = false;
            }
            _syncNow.SettingChanged += OnSyncNowChanged;

            _hostSyncedEntries = config.Bind("Host", "HostSyncedEntries", "",
                "Display only. Shows the host's SyncedEntries while you are in their lobby, and is empty otherwise. "
                + "Your own SyncedEntries is never changed by a host. Editing this does nothing.");

            // Starts empty; it is only filled while in a host's lobby.
            if (!string.IsNullOrEmpty(_hostSyncedEntries.Value))
            {
                _hostSyncedEntries.Value = string.Empty;
            }
        }

        private static void OnSyncNowChanged(object? sender, EventArgs e)
        {
            // Setting Value to false in the finally below raises SettingChanged again; this check
            // ends that second call without sending.
            if (!_syncNow!.Value)
            {
                return;
            }
            try
            {
                ConfigSyncNetwork.SendToAllClients();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"SyncNow failed: {ex}");
            }
            finally
            {
                // Unchecks even if sending threw, so the box goes back to false after every press.
                _syncNow.Value = false;
            }
        }

        internal static bool IsProtectedMod(string modGuid)
        {
            return ProtectedMods.Contains(modGuid);
        }

        /// <summary>
        /// Protected mods are refused before any pattern is checked. Otherwise the entry is
        /// selected when one pattern matches guid, section and key together; with no patterns
        /// nothing is selected. Example: 'com.mod|Graphics' selects com.mod's Graphics/Fov but not
        /// its Audio/Volume.
        /// </summary>
        internal static bool IsSelected(string modGuid, ConfigEntryBase entry)
        {
            if (IsProtectedMod(modGuid))
            {
                return false;
            }

            string section = entry.Definition.Section;
            string key = entry.Definition.Key;
            var patterns = GetPatterns();
            for (int i = 0; i < patterns.Count; i++)
            {
                var p = patterns[i];
                if (p.Guid.IsMatch(modGuid) && p.Section.IsMatch(section) && p.Key.IsMatch(key))
                {
                    return true;
                }
            }

            return false;
        }

        private static string? _compiledFrom;
        private static List<EntryPattern> _patterns = new List<EntryPattern>();

        private static List<EntryPattern> GetPatterns()
        {
            // The compiled list is reused while the text is unchanged; _compiledFrom starts null,
            // so the first call compiles, even for an empty string.
            string source = SyncedEntries;
            if (string.Equals(source, _compiledFrom, StringComparison.Ordinal))
            {
                return _patterns;
            }

            var result = new List<EntryPattern>();
            foreach (var raw in source.Split(';'))
            {
                var pattern = raw.Trim();
                if (pattern.Length == 0)
                {
                    continue;
                }
                var fields = pattern.Split('|');
                // A pattern with more than three parts is skipped with a warning, which repeats
                // only when the text changes and is recompiled.
                if (fields.Length > 3)
                {
                    Plugin.Logger.LogWarning($"Ignoring SyncedEntries pattern '{pattern}': use at most 'guid|section|key'.");
                    continue;
                }

                // Missing or blank parts become '*'. Example: ' com.mod | Graphics ' yields guid
                // 'com.mod', section 'Graphics', key '*'.
                string guid = Field(fields, 0);
                string section = Field(fields, 1);
                string key = Field(fields, 2);
                result.Add(new EntryPattern(Wildcard(guid), Wildcard(section), Wildcard(key)));
            }

            // A new list replaces the old one instead of being edited, so a list already returned
            // to a caller does not change under it.
            _patterns = result;
            _compiledFrom = source;
            return _patterns;
        }

        /// <summary>
        /// One SyncedEntries pattern, each part compiled once.
        /// </summary>
        private sealed class EntryPattern
        {
            public EntryPattern(Regex guid, Regex section, Regex key)
            {
                Guid = guid;
                Section = section;
                Key = key;
            }

            public Regex Guid { get; }
            public Regex Section { get; }
            public Regex Key { get; }
        }

        /// <summary>
        /// A missing or empty field matches anything, so 'com.mod' and 'com.mod|Graphics' work.
        /// </summary>
        private static string Field(string[] fields, int index)
        {
            if (index >= fields.Length)
            {
                return "*";
            }
            string f = fields[index].Trim();
            return f.Length == 0 ? "*" : f;
        }

        private static Regex Wildcard(string pattern)
        {
            // Regex.Escape turns '*' into '\*', which is then replaced by '.*'; every other
            // character stays literal and the anchors force a whole-string match. Example:
            // 'Lethal*' becomes '^Lethal.*$', matching 'LethalHUD' but not 'MoreLethalHUD'.
            string escaped = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            // Singleline lets '.*' span line breaks; IgnoreCase with CultureInvariant makes
            // 'lethalhud' match 'LethalHUD' whatever the current culture.
            return new Regex(escaped, RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
