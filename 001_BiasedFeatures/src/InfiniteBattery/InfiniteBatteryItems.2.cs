using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.InfiniteBattery
{
    [HarmonyPatch]
    internal static class InfiniteBatteryItems
    {
        private static readonly char[] Separator = { ',' };

        // Item names don't change at runtime; rebuild only when the setting does.
        private static string _builtFrom;
        private static HashSet<string> _names = new(StringComparer.Ordinal);

        private static HashSet<string> Names()
        {
            string raw = Settings.InfiniteBatteryItems.Value ?? "";
            // An unset setting counts as no names; the list is rebuilt only when the raw text
            // changes.
            if (raw == _builtFrom) return _names;

            HashSet<string> names = new(StringComparer.Ordinal);
            // Entries are split on commas and trimmed, with empties dropped; for example "A, B
            // ,,C" gives A, B and C. Matching is case-sensitive.
            foreach (string part in raw.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length > 0) names.Add(name);
            }
            _names = names;
            _builtFrom = raw;
            return names;
        }

        // Keeps the listed items' batteries topped up after every item's Update.
        // Cheap: full batteries and battery-less items are skipped before the
        // name lookup.
        [HarmonyPatch(typeof(GrabbableObject), "Update"), HarmonyPostfix]
        private static void KeepCharged(GrabbableObject __instance)
        {
            Battery battery = __instance.insertedBattery;
            // A battery at full charge but still flagged empty is refreshed as well.
            if (battery == null || (battery.charge >= 1f && !battery.empty)) return;

            Item item = __instance.itemProperties;
            if (item == null || !item.requiresBattery || item.itemName == null) return;
            // The item's name is trimmed too, matching the trimmed list entries.
            if (!Names().Contains(item.itemName.Trim())) return;

            battery.charge = 1f;
            battery.empty = false;
        }
    }
}
