using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures;

/// <summary>
/// Lets you choose which interior you land in, instead of importing yet another moon/dungeon mod and
/// tuning its rarities.
///
/// The config entry is a dropdown : "Generated" plus one entry per installed interior.
/// </summary>
internal static class SelectableInteriors
{
    /// <summary>The vanilla interior assets, named in the lethalcompany_data dungeongenerator bundle.</summary>
    private static readonly Dictionary<string, string> VanillaNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Level1Flow"] = "Facility",
        ["Level1FlowExtraLarge"] = "Facility (Large)",
        ["Level1Flow3Exits"] = "Facility (3 Exits)",
        ["Level2Flow"] = "Haunted Mansion",
        ["Level3Flow"] = "Mineshaft",
    };

    /// <summary>
    /// Null when the backing field cannot be found; RefreshOptions then returns without changing
    /// anything.
    /// </summary>
    private static readonly AccessTools.FieldRef<AcceptableValueList<string>, string[]>? OptionsField =
        TryGetOptionsField();

    public const string Generated = "Generated";
    public static string[] DefaultOptions => [Generated, .. VanillaNames.Values];

    /// <summary>
    /// BepInEx keeps the options in a get-only property; its backing field lets them be refreshed.
    /// </summary>
    private static AccessTools.FieldRef<AcceptableValueList<string>, string[]>? TryGetOptionsField()
    {
        try { return AccessTools.FieldRefAccess<AcceptableValueList<string>, string[]>("<AcceptableValues>k__BackingField"); }
        catch (Exception) { return null; }
    }

    /// <summary>Trimmed selection from the config value.</summary>
    public static string Selected => BiasedFeatures.Settings.SelectNextInterior.Value?.Trim() ?? "";

    /// <summary>
    /// An empty value or "Generated" in any letter case means no override.
    /// </summary>
    public static bool IsGenerated(string selected) =>
        selected.Length == 0 || selected.Equals(Generated, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every interior currently pickable as (name, RoundManager.dungeonFlowTypes index); the index is
    /// -1 for an interior other mods ship via LethalLevelLoader, which RoundManager cannot reach.
    /// </summary>
    public static List<(string Name, int Id)> GetInteriors(RoundManager? roundManager)
    {
        // RoundManager flows go first, so a flow that is also registered with LethalLevelLoader
        // keeps its real index instead of -1.
        var entries = new List<(DungeonFlow Flow, int Id)>();

        var types = roundManager != null ? roundManager.dungeonFlowTypes : null;
        if (types is not null)
            for (var i = 0; i < types.Length; i++)
            {
                var flow = types[i]?.dungeonFlow;
                if (flow != null) entries.Add((flow, i));
            }

        var lethalLevelLoaderNames = GetLethalLevelLoaderNames();
        foreach (var flow in lethalLevelLoaderNames.Keys)
            if (entries.All(f => f.Flow != flow)) entries.Add((flow, -1));

        var result = new List<(string Name, int Id)>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Generated };
        foreach (var (flow, id) in entries)
        {
            // Name priority: the vanilla table by asset name, then the LethalLevelLoader
            // DungeonName, then the asset name if that is blank or missing.
            if (!VanillaNames.TryGetValue(flow.name, out var name))
                if (!lethalLevelLoaderNames.TryGetValue(flow, out name) || string.IsNullOrWhiteSpace(name)) name = flow.name;

            // Two flows sharing a display name get their asset name appended.
            name = name.Trim();
            // "Generated" is reserved up front. Two "Facility" flows from Level1Flow and Foo give
            // "Facility" and "Facility (Foo)". If that is taken too, "Facility (Foo 2)" follows.
            if (!used.Add(name))
            {
                var unique = name + " (" + flow.name + ")";
                var suffix = 2;
                while (!used.Add(unique)) unique = $"{name} ({flow.name} {suffix++})";
                name = unique;
            }

            result.Add((name, id));
        }
        return result;
    }

    /// <summary>The displayed interior a selection names; falls back to the asset name.</summary>
    public static bool TryResolve(RoundManager roundManager, string selected, out int id, out string name)
    {
        // Only indexed interiors count, because the level's rarity array refers to flows by
        // RoundManager index.
        var installed = GetInteriors(roundManager).Where(i => i.Id >= 0).ToList();
        foreach (var (n, i) in installed)
            if (n.Equals(selected, StringComparison.OrdinalIgnoreCase))
            {
                id = i;
                name = n;
                return true;
            }

        // Older configs stored the asset name; map it to its display name.
        foreach (var (n, i) in installed)
            if (roundManager.dungeonFlowTypes[i].dungeonFlow.name.Equals(selected, StringComparison.OrdinalIgnoreCase))
            {
                id = i;
                name = n;
                return true;
            }

        // On failure the selection is echoed back for the warning.
        id = -1;
        name = selected;
        return false;
    }

    /// <summary>Refreshes the dropdown options from the interiors installed : moon mods arrive after this mod.</summary>
    public static void RefreshOptions(RoundManager? roundManager = null)
    {
        if (OptionsField is null) return;
        roundManager ??= RoundManager.Instance;

        var interiors = GetInteriors(roundManager);
        // No interiors found at all leaves the existing options and the file untouched.
        if (interiors.Count == 0) return;

        var entry = BiasedFeatures.Settings.SelectNextInterior.Entry;
        if (entry.Description.AcceptableValues is not AcceptableValueList<string> values) return;

        // "Generated" always stays the first option.
        var options = new List<string> { Generated }.Concat(interiors.Select(i => i.Name)).ToList();

        // No loaded level : keep what was configured so a save does not erase interiors not installed
        // here from the file / sync package / share code.
        if (roundManager == null)
            options.AddRange(values.AcceptableValues.Where(o => !options.Contains(o, StringComparer.OrdinalIgnoreCase)));

        var array = options.ToArray();
        // The comparison is ordinal and order-sensitive. Saving only on change keeps the repeated
        // Start hooks from rewriting the file, and every write also triggers the watcher reload.
        if (!values.AcceptableValues.SequenceEqual(array))
        {
            // The array is swapped inside the existing list, so the entry keeps the same
            // AcceptableValueList instance.
            OptionsField(values) = array;
            BiasedFeatures.Logger.LogInfo("Selectable interiors: " + string.Join(", ", array));
            entry.ConfigFile.Save();
        }

        // Runs even when nothing changed, so LethalConfig's own copy of the names catches up.
        UpdateLethalConfigDropdown(entry, array);
    }

    private static Dictionary<DungeonFlow, string> GetLethalLevelLoaderNames()
    {
        var names = new Dictionary<DungeonFlow, string>();
        try
        {
            // Null when LethalLevelLoader is absent; everything here goes through reflection, so
            // no hard reference is needed.
            var patched = Type.GetType("LethalLevelLoader.PatchedContent, LethalLevelLoader");
            if (patched is null) return names;

            // During GenerateNewFloor LethalLevelLoader exposes only active custom flows here.
            if (AccessTools.Property(patched, "ExtendedDungeonFlows")?.GetValue(null) is System.Collections.IEnumerable flows)
                foreach (var flow in flows) AddExtendedDungeonFlow(names, flow);

            // The main menu and initial selection often come before that registry is populated;
            // the loaded ExtendedDungeonFlow assets still name the installed custom flows.
            var extendedType = Type.GetType("LethalLevelLoader.ExtendedDungeonFlow, LethalLevelLoader");
            // FindObjectsOfTypeAll also returns assets that are loaded but not active.
            if (extendedType is not null)
                foreach (var flow in Resources.FindObjectsOfTypeAll(extendedType))
                    AddExtendedDungeonFlow(names, flow);
        }
        catch (Exception e)
        {
            BiasedFeatures.Logger.LogDebug("Could not read LethalLevelLoader interior names: " + e.Message);
        }
        return names;
    }

    private static void AddExtendedDungeonFlow(Dictionary<DungeonFlow, string> names, object? extended)
    {
        if (extended is null) return;

        var type = extended.GetType();
        // The first name seen for a flow wins, so registry names beat names read from loose
        // assets.
        if (AccessTools.Property(type, "DungeonFlow")?.GetValue(extended) is not DungeonFlow flow || names.ContainsKey(flow))
            return;

        // A missing name is stored as empty, and GetInteriors then falls back to the asset name.
        names[flow] = AccessTools.Property(type, "DungeonName")?.GetValue(extended) as string ?? "";
    }

    /// <summary>Lethal Config serialises a dropdown by names copied when LethalConfig adds the entry.</summary>
    private static void UpdateLethalConfigDropdown(ConfigEntryBase entry, string[] options)
    {
        try
        {
            var manager = AccessTools.TypeByName("LethalConfig.LethalConfigManager");
            if (manager is null || AccessTools.Property(manager, "Mods")?.GetValue(null) is not System.Collections.IDictionary mods)
                return;

            foreach (System.Collections.DictionaryEntry mod in mods)
            {
                if (mod.Value is null) continue;
                var items = AccessTools.Field(mod.Value.GetType(), "ConfigItems")?.GetValue(mod.Value) as System.Collections.IEnumerable;
                if (items is null) continue;

                foreach (var item in items)
                {
                    // Matched by type name because this mod has no compile-time reference to
                    // LethalConfig.
                    if (item is null || item.GetType().Name != "TextDropDownConfigItem") continue;
                    if (AccessTools.Property(item.GetType(), "BaseConfigEntry")?.GetValue(item) != entry) continue;

                    // Every matching item gets its own fresh list.
                    AccessTools.Field(item.GetType(), "Values")?.SetValue(item, options.ToList());
                }
            }
        }
        catch (Exception e)
        {
            BiasedFeatures.Logger.LogDebug("Could not update the LethalConfig dropdown: " + e.Message);
        }
    }
}
