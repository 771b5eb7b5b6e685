using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.InfiniteBattery
{
    /// <summary>
    /// Items whose battery should never run out: the charge of any battery-powered item named in the settings is kept full.
    /// </summary>
    [HarmonyPatch]
    internal static class InfiniteBatteryItems
    {
        private static readonly char[] Separator = new[] { ',' };

        // The config string is parsed lazily and only re-parsed when it changes, instead of on every grabbable every frame.
        private static string _builtFrom;
        private static HashSet<string> _names = new(StringComparer.Ordinal);

        /// <summary>
        /// _builtFrom starts null and config is never null, so the first call always builds the
        /// set.
        /// </summary>
        private static HashSet<string> Names()
        {
            string config = BiasedFeatures.Settings.InfiniteBatteryItems.Value ?? "";
            if (config == _builtFrom)
                return _names;

            HashSet<string> set = new(StringComparer.Ordinal);
            // Entries are comma-separated, trimmed and case-sensitive: " A, B ,," gives {"A",
            // "B"}.
            foreach (string part in config.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length > 0)
                    set.Add(name);
            }

            _names = set;
            _builtFrom = config;
            return set;
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Update))]
        [HarmonyPostfix]
        private static void KeepCharged(GrabbableObject __instance)
        {
            Battery battery = __instance.insertedBattery;
            // Checked before the name lookup so a full battery costs nothing more per frame.
            if (battery == null || (battery.charge >= 1f && !battery.empty))
                return;

            Item properties = __instance.itemProperties;
            // The item name is trimmed too, so stray spaces on either side still match.
            if (properties == null || !properties.requiresBattery || properties.itemName == null
                || !Names().Contains(properties.itemName.Trim()))
                return;

            battery.charge = 1f;
            battery.empty = false;
        }
    }
}
