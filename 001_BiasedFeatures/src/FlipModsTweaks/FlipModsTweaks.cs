// Two small features around FlipMods' Hotbar+ and ReservedItemSlotCore:
//
//   1. Extra energy bars - shows the slot's energy bar for items that lack their own:
//      the spray-paint tank, inhaler fuel, and the shotgun's loaded shells.
//
//   2. Priority selection - when the reserved hotbar is focused from a normal slot,
//      focus goes to the highest-priority held reserved slot (or the lowest, with
//      "PrioritySelection" = "Lowest"); with nothing reserved held, to the
//      highest-priority (or lowest) reserved slot.
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BiasedFeatures.FlipModsTweaks
{
    [HarmonyPatch]
    internal static class ExtraEnergyBars
    {
        private static readonly AccessTools.FieldRef<SprayPaintItem, float> SprayTank =
            AccessTools.FieldRefAccess<SprayPaintItem, float>("sprayCanTank");
        private static readonly AccessTools.FieldRef<TetraChemicalItem, float> InhalerFuel =
            AccessTools.FieldRefAccess<TetraChemicalItem, float>("fuel");

        private const string HotbarPlusGuid = "FlipMods.HotbarPlus";
        private const string ReservedItemSlotCoreGuid = "FlipMods.ReservedItemSlotCore";

        private static bool _resolved;
        private static bool _loggedError;
        private static ConfigEntry<bool> _hotbarPlusDisabled;
        private static ConfigEntry<bool> _reservedBarsDisabled;

        // Fuel as 0..1. Skipped: battery-powered items with a battery inserted, which
        // already show their own energy bar.
        private static bool TryGetFill(GrabbableObject item, out float fill)
        {
            fill = 0f;
            if (item.itemProperties.requiresBattery && item.insertedBattery != null) return false;
            switch (item)
            {
                case SprayPaintItem spray: fill = Mathf.Clamp01(SprayTank(spray)); return true;
                case TetraChemicalItem inhaler: fill = Mathf.Clamp01(InhalerFuel(inhaler)); return true;
                // Two loaded shells fill the bar; for example, 1 shell gives 0.5.
                case ShotgunItem gun: fill = Mathf.Clamp(gun.shellsLoaded, 0, 2) / 2f; return true;
                default: return false;
            }
        }

        private static void Resolve()
        {
            // Set before the lookups, so missing plugins or entries are looked up once; their
            // settings stay null and are ignored.
            _resolved = true;
            if (Chainloader.PluginInfos.TryGetValue(HotbarPlusGuid, out PluginInfo hotbarPlus)
                && hotbarPlus.Instance != null
                && hotbarPlus.Instance.Config.TryGetEntry("UI", "DisableEnergyBars", out ConfigEntry<bool> disabled))
                _hotbarPlusDisabled = disabled;
            if (Chainloader.PluginInfos.TryGetValue(ReservedItemSlotCoreGuid, out PluginInfo reserved)
                && reserved.Instance != null
                && reserved.Instance.Config.TryGetEntry("Compatibility", "DisableHotbarPlusEnergyBars", out ConfigEntry<bool> barsDisabled))
                _reservedBarsDisabled = barsDisabled;
            Logger.LogDebug(
                $"Extra energy bars: HotbarPlus {(_hotbarPlusDisabled != null ? "found" : "not found")}, " +
                $"ReservedItemSlotCore setting {(_reservedBarsDisabled != null ? "found" : "not found")}.");
        }

        // Runs after the other HUD updates. A failure logs once instead of every frame.
        [HarmonyPatch(typeof(HUDManager), "Update"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ShowBars(HUDManager __instance)
        {
            try { ShowBarsInner(__instance); }
            catch (Exception e)
            {
                if (_loggedError) return;
                _loggedError = true;
                Logger.LogError($"Extra energy bars failed (only logged once): {e}");
            }
        }

        private static void ShowBarsInner(HUDManager hud)
        {
            if (!Settings.ExtraEnergyBars.Value) return;
            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            Image[] slotIconFrames = hud.itemSlotIconFrames;
            if (local == null || local.isPlayerDead || slotIconFrames == null || local.ItemSlots == null) return;
            // Settings are looked up on first use, not at startup.
            if (!_resolved) Resolve();
            if (_hotbarPlusDisabled?.Value == true) return;
            bool reservedHandled = _reservedBarsDisabled?.Value == true;
            // Bounded by both arrays, so a longer hotbar or item list is never indexed past the
            // other's end.
            for (int i = 0; i < slotIconFrames.Length && i < local.ItemSlots.Length; i++)
            {
                Image frame = slotIconFrames[i];
                GrabbableObject item = local.ItemSlots[i];
                if (frame == null || item == null || !TryGetFill(item, out float fill)) continue;
                // ReservedItemSlotCore's own setting turns these bars off on its reserved slots.
                if (reservedHandled && frame.name.ToLower().Contains("reserved")) continue;
                Transform bar = frame.transform.Find("EnergyBar");
                if (bar == null) continue;
                // The bar is switched on for these items, since the slot may have hidden it for an
                // item without a battery.
                if (!bar.gameObject.activeSelf) bar.gameObject.SetActive(true);
                // Includes inactive children, so a slider under an inactive object is still found.
                Slider slider = bar.GetComponentInChildren<Slider>(true);
                if (slider != null) slider.value = fill;
            }
        }
    }

    internal static class PrioritySelection
    {
        private const string ReservedItemSlotCoreGuid = "FlipMods.ReservedItemSlotCore";

        internal static void Apply(Harmony harmony)
        {
            // Without ReservedItemSlotCore nothing is patched and none of its types are touched.
            if (!Chainloader.PluginInfos.ContainsKey(ReservedItemSlotCoreGuid)) return;
            try { PatchFocus(harmony); }
            catch (Exception e) { Logger.LogWarning($"FlipMods Tweaks: PrioritySelection could not be applied to ReservedItemSlotCore: {e}"); }
        }

        /// <summary>
        /// Keeps the ReservedItemSlotCore type references inside this method, so they resolve only
        /// after the plugin check, and a load failure lands in Apply's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PatchFocus(Harmony harmony)
        {
            MethodInfo focus = AccessTools.Method(
                typeof(ReservedItemSlotCore.ReservedHotbarManager), "FocusReservedHotbarSlots");
            harmony.Patch(focus, prefix: new HarmonyMethod(typeof(PrioritySelection), nameof(FocusPrefix)));
            Logger.LogDebug("FlipMods Tweaks: PrioritySelection applied.");
        }

        private static void FocusPrefix(bool active, int forceSlot)
        {
            // Acts only when focus moves onto the reserved bar without a forced slot; other focus
            // changes pass through unchanged.
            if (!active || forceSlot != -1 || !ReservedItemSlotCore.Patches.HUDPatcher.hasReservedItemSlotsAndEnabled) return;
            ReservedItemSlotCore.Data.ReservedPlayerData data = ReservedItemSlotCore.Data.ReservedPlayerData.localPlayerData;
            int reserved = ReservedItemSlotCore.SessionManager.numReservedItemSlotsUnlocked;
            // Already on a reserved slot: the current choice stands.
            if (data == null || reserved <= 0 || data.currentItemSlotIsReserved) return;
            GrabbableObject[] slots = data.itemSlots;
            if (slots == null) return;
            // Any value other than "Lowest" (in any letter case) picks the highest priority.
            bool lowest = String.Equals(Settings.PrioritySelection.Value, "Lowest",
                StringComparison.OrdinalIgnoreCase);
            int start = data.reservedHotbarStartIndex;
            // The reserved range must lie inside the item slots.
            if (start < 0 || start + reserved > slots.Length) return;
            int best = -1;
            int bestPriority = 0;
            bool bestHeld = false;
            for (int offset = 0; offset < reserved; offset++)
            {
                ReservedItemSlotCore.Data.ReservedItemSlotData slot = ReservedItemSlotCore.SessionManager.GetUnlockedReservedItemSlot(offset);
                if (slot == null) continue;
                bool held = slots[start + offset] != null;
                // A held slot beats an empty one; among equals, priority decides and ties keep the
                // earlier slot. For example, priorities 5 (empty), 3 (held) and 8 (held) give 8,
                // or 3 with "Lowest".
                bool better = best < 0 || (held && !bestHeld) || (held == bestHeld && (lowest ? slot.slotPriority < bestPriority : slot.slotPriority > bestPriority));
                if (!better) continue;
                best = start + offset;
                bestPriority = slot.slotPriority;
                bestHeld = held;
            }
            if (best < 0) return;
            // The original method still runs after this and uses the chosen index.
            ReservedItemSlotCore.ReservedHotbarManager.indexInReservedHotbar = best;
        }
    }
}
