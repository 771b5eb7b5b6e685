/*
 * Finds the loaded LethalConfig plugin through BepInEx's chainloader, looks up its manager, mod,
 * mod-info and config-item members by name with Harmony's AccessTools, and caches them in static
 * fields. Resolve runs once and gates every read. ListMods then runs LethalConfig's
 * auto-generation once and pairs each registered mod with its guid. GetAll and GetEntries turn
 * those mods into lists of BepInEx config entries, and TryLock swaps the edit-permission callback
 * on this plugin's own controls for one compiled from an expression tree. Reflection failures are
 * caught and logged and lead to empty lists or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace LethalConfigSync.ConfigSync
{
    /// <summary>
    /// Reads the mods and their config entries from LethalConfig by reflection, and can lock
    /// LethalConfig's controls for single entries.
    /// </summary>
    internal static class LethalConfigSource
    {
        // LethalConfig's plugin guid.
        internal const string PluginGuid = "ainavt.lc.lethalconfig";

        /// <summary>
        /// Set on the first Resolve call and never cleared, so the lookup and its warnings happen
        /// once; _available holds that call's outcome.
        /// </summary>
        private static bool _resolved;
        private static bool _available;
        /// <summary>
        /// Guards Prepare so the auto-generation methods are invoked at most once.
        /// </summary>
        private static bool _prepared;
        /// <summary>
        /// Member handles filled by Resolve. The two generation methods and _optionsProperty are
        /// optional; all the others must be found for _available to be true.
        /// </summary>
        private static PropertyInfo? _modsProperty;
        private static MethodInfo? _generateMissing;
        private static MethodInfo? _runLate;
        private static FieldInfo? _configItemsField;
        private static FieldInfo? _modInfoField;
        private static PropertyInfo? _guidProperty;
        private static PropertyInfo? _entryProperty;
        private static PropertyInfo? _optionsProperty;

        /// <summary>
        /// Returns one ModConfig per LethalConfig mod that has at least one readable entry; mods
        /// with no entries are dropped. The list is empty when LethalConfig is unavailable.
        /// </summary>
        internal static List<ModConfig> GetAll()
        {
            var result = new List<ModConfig>();
            foreach (var mod in ListMods())
            {
                var entries = ReadEntries(mod.Item2);
                if (entries.Count > 0)
                {
                    result.Add(new ModConfig(mod.Item1, entries));
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the entries of every mod whose guid equals guid ignoring case, so mods listed
        /// under guids that differ only in case are merged into one list. An unknown guid gives an
        /// empty list.
        /// </summary>
        internal static List<ConfigEntryBase> GetEntries(string guid)
        {
            var result = new List<ConfigEntryBase>();
            foreach (var item in ListMods())
            {
                string modGuid = item.Item1;
                object mod = item.Item2;
                if (string.Equals(modGuid, guid, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddRange(ReadEntries(mod));
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the CanModifyCallback of this plugin's LethalConfig item for the given entry, so
        /// the control cannot be edited while isLocked returns true; the reason is shown as the
        /// failure text.
        /// </summary>
        internal static bool TryLock(ConfigEntryBase target, string reason, Func<bool> isLocked)
        {
            // _optionsProperty is not part of the _available check, so it is tested here; without
            // it no callback can be replaced.
            if (!Resolve() || _optionsProperty == null)
            {
                return false;
            }

            bool any = false;
            try
            {
                foreach (var item in ListMods())
                {
                    string modGuid = item.Item1;
                    object mod = item.Item2;
                    // Only items listed under this plugin's own guid are touched; other mods'
                    // items are skipped even if they wrap the same entry object.
                    if (!string.Equals(modGuid, MyPluginInfo.PLUGIN_GUID, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (_configItemsField!.GetValue(mod) is not IEnumerable items)
                    {
                        continue;
                    }
                    foreach (object? configItem in items)
                    {
                        if (configItem == null)
                        {
                            continue;
                        }
                        // Matching is by reference, so target must be the very ConfigEntryBase
                        // instance LethalConfig holds, not an equal one.
                        if (!ReferenceEquals(_entryProperty!.GetValue(configItem), target))
                        {
                            continue;
                        }

                        object? options = _optionsProperty.GetValue(configItem);
                        // CanModifyCallback is looked up on the options object's runtime type. If
                        // the property is missing or BuildCanModify cannot produce a delegate of
                        // its type, the item is left as it was.
                        PropertyInfo? prop = options == null ? null : AccessTools.Property(options.GetType(), "CanModifyCallback");
                        Delegate? callback = prop == null ? null : BuildCanModify(prop.PropertyType, reason, isLocked);
                        if (options != null && prop != null && callback != null)
                        {
                            prop.SetValue(options, callback);
                            any = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any reflection failure stops the scan; items already changed keep their new
                // callback and still make the result true.
                Plugin.Logger.LogDebug($"Could not lock the LethalConfig control: {e.Message}");
            }

            return any;
        }

        /// <summary>
        /// Builds a parameterless delegate of the given type that calls isLocked on every call and
        /// returns the return type's False(reason) when locked and its True() otherwise.
        /// </summary>
        private static Delegate? BuildCanModify(Type delegateType, string reason, Func<bool> isLocked)
        {
            // Only a parameterless delegate qualifies; its Invoke method describes its signature.
            MethodInfo? invoke = delegateType.GetMethod("Invoke");
            if (invoke == null || invoke.GetParameters().Length != 0)
            {
                return null;
            }

            Type r = invoke.ReturnType;
            // The delegate's return type must expose False(string) and a parameterless True();
            // they are called without an instance, and their results are what the delegate
            // returns.
            MethodInfo? fail = r.GetMethod("False", new[] { typeof(string) });
            MethodInfo? pass = r.GetMethod("True", Type.EmptyTypes);
            if (fail == null || pass == null)
            {
                return null;
            }
            // isLocked is embedded as a constant and invoked inside the body, so the lock state is
            // read on each call of the delegate, not once when it is built. Example: while
            // isLocked returns true each call yields False(reason); once it returns false, True().
            Expression body = Expression.Condition(
                Expression.Invoke(Expression.Constant(isLocked)),
                Expression.Call(fail, Expression.Constant(reason)),
                Expression.Call(pass));
            return Expression.Lambda(delegateType, body).Compile();
        }

        /// <summary>
        /// Each LethalConfig Mod with its guid, read from its ModInfo; mods whose ModInfo cannot be
        /// read are skipped. Triggers LethalConfig's auto-generation first.
        /// </summary>
        private static List<(string, object)> ListMods()
        {
            var result = new List<(string, object)>();
            if (!Resolve())
            {
                return result;
            }

            // Auto-generation can add mods to LethalConfig's list, so it runs before Mods is first
            // read.
            Prepare();

            try
            {
                // Mods is read as a static property and must be a dictionary; only its values are
                // used. Anything else yields an empty list.
                if (_modsProperty!.GetValue(null) is not IDictionary mods)
                {
                    return result;
                }
                foreach (object? mod in mods.Values)
                {
                    if (mod == null)
                    {
                        continue;
                    }
                    // The inner try keeps one unreadable mod from dropping the others; a failure
                    // of the whole read is logged as an error and returns what was gathered so
                    // far.
                    try
                    {
                        object? info = _modInfoField!.GetValue(mod);
                        // A mod whose ModInfo is null or whose Guid is null or empty is left out,
                        // so every returned pair has a non-empty guid.
                        string? guid = info == null ? null : _guidProperty!.GetValue(info) as string;
                        if (!string.IsNullOrEmpty(guid))
                        {
                            result.Add((guid, mod));
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Logger.LogDebug($"Skipping a LethalConfig mod entry that could not be read: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Could not read LethalConfig's mod list: {e}");
            }

            return result;
        }

        /// <summary>
        /// Callers only pass mods that came from ListMods, which returns nothing unless Resolve
        /// found _configItemsField and _entryProperty, so the null-forgiving uses hold. Items whose
        /// entry is null or not a ConfigEntryBase are skipped.
        /// </summary>
        private static List<ConfigEntryBase> ReadEntries(object mod)
        {
            var entries = new List<ConfigEntryBase>();
            if (_configItemsField!.GetValue(mod) is not IEnumerable items)
            {
                return entries;
            }
            foreach (object? item in items)
            {
                if (item == null)
                {
                    continue;
                }
                try
                {
                    if (_entryProperty!.GetValue(item) is ConfigEntryBase entry)
                    {
                        entries.Add(entry);
                    }
                }
                catch (Exception)
                {
                    // An item whose entry cannot be read is skipped.
                }
            }

            return entries;
        }

        /// <summary>
        /// Runs LethalConfig's AutoGenerateMissingConfigsIfNeeded and RunLateAutoGeneration once,
        /// before its lists are first read.
        /// </summary>
        private static void Prepare()
        {
            if (_prepared)
            {
                return;
            }
            // Set before invoking, so a generation call that throws is not retried on later reads.
            _prepared = true;

            try
            {
                // Either method may be missing; a null handle is skipped.
                _generateMissing?.Invoke(null, null);
                _runLate?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogDebug($"LethalConfig auto-generation could not be triggered early: {e.Message}");
            }
        }

        private static bool Resolve()
        {
            if (_resolved)
            {
                return _available;
            }
            // Marked resolved before any lookup, so a failed or throwing attempt is not repeated
            // and later calls return false.
            _resolved = true;

            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info.Instance == null)
                {
                    Plugin.Logger.LogWarning("LethalConfig is not loaded; there is nothing to sync.");
                    return false;
                }

                // LethalConfig's internal types are looked up by full name in the assembly of its
                // plugin instance.
                var assembly = info.Instance.GetType().Assembly;
                var managerType = assembly.GetType("LethalConfig.LethalConfigManager");
                var modType = assembly.GetType("LethalConfig.Mods.Mod");
                var modInfoType = assembly.GetType("LethalConfig.Mods.ModInfo");
                var itemType = assembly.GetType("LethalConfig.ConfigItems.BaseConfigItem");
                if (managerType == null || modType == null || modInfoType == null || itemType == null)
                {
                    Plugin.Logger.LogWarning("LethalConfig's internal layout was not recognised (a different version?); config sync is disabled.");
                    return false;
                }

                _modsProperty = AccessTools.Property(managerType, "Mods");
                _generateMissing = AccessTools.Method(managerType, "AutoGenerateMissingConfigsIfNeeded");
                _runLate = AccessTools.Method(managerType, "RunLateAutoGeneration");
                _configItemsField = AccessTools.Field(modType, "ConfigItems");
                _modInfoField = AccessTools.Field(modType, "ModInfo");
                _guidProperty = AccessTools.Property(modInfoType, "Guid");
                _entryProperty = AccessTools.Property(itemType, "BaseConfigEntry");
                _optionsProperty = AccessTools.Property(itemType, "Options");
                // Only the members that ListMods and ReadEntries dereference are required here.
                _available = _modsProperty != null && _configItemsField != null && _modInfoField != null
                    && _guidProperty != null && _entryProperty != null;
                if (!_available)
                {
                    Plugin.Logger.LogWarning("LethalConfig's internal layout was not recognised (a different version?); config sync is disabled.");
                }

                return _available;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Could not inspect LethalConfig: {e}");
                return false;
            }
        }
    }
}
