using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BiasedFeatures.FlipModsTweaks
{
    /// <summary>
    /// Shows HotbarPlus's energy bars on item slots whose item keeps its own charge without a battery: spray cans,
    /// tetra chemical and shotguns. Respects HotbarPlus's setting to disable the bars and ReservedItemSlotCore's
    /// setting to disable them on reserved slots.
    /// </summary>
    [HarmonyPatch]
    internal static class ExtraEnergyBars
    {
        private const string HotbarPlusGuid = "FlipMods.HotbarPlus";
        private const string ReservedItemSlotCoreGuid = "FlipMods.ReservedItemSlotCore";

        // Private charge fields of spray cans and tetra chemical.
        private static readonly AccessTools.FieldRef<SprayPaintItem, float> SprayTank =
            AccessTools.FieldRefAccess<SprayPaintItem, float>("sprayCanTank");

        private static readonly AccessTools.FieldRef<TetraChemicalItem, float> InhalerFuel =
            AccessTools.FieldRefAccess<TetraChemicalItem, float>("fuel");

        private static bool _resolved;
        private static bool _loggedError;
        private static ConfigEntry<bool> _hotbarPlusDisabled;
        private static ConfigEntry<bool> _reservedBarsDisabled;

        // The fill to show on a slot, for items that keep their own charge instead of a battery.
        private static bool TryGetFill(GrabbableObject item, out float fill)
        {
            fill = 0f;
            if (item.itemProperties.requiresBattery && item.insertedBattery != null)
                return false; // battery-powered items are left to HotbarPlus

            switch (item)
            {
                case SprayPaintItem spray:
                    fill = Mathf.Clamp01(SprayTank(spray));
                    return true;
                case TetraChemicalItem inhaler:
                    fill = Mathf.Clamp01(InhalerFuel(inhaler));
                    return true;
                case ShotgunItem shotgun:
                    // Two shells fill the bar: 0, 1 and 2 loaded give 0, 0.5 and 1.
                    fill = Mathf.Clamp(shotgun.shellsLoaded, 0, 2) / 2f;
                    return true;
                default:
                    return false;
            }
        }

        private static void Resolve()
        {
            // Set first so a lookup that throws is not retried every frame. The entries themselves
            // are kept so their current Value is read each frame.
            _resolved = true;

            // HotbarPlus's own "disable energy bars" setting.
            if (Chainloader.PluginInfos.TryGetValue(HotbarPlusGuid, out PluginInfo hotbarPlus) && hotbarPlus.Instance != null
                && hotbarPlus.Instance.Config.TryGetEntry("UI", "DisableEnergyBars", out ConfigEntry<bool> entry))
                _hotbarPlusDisabled = entry;

            // ReservedItemSlotCore's setting to disable HotbarPlus's energy bars on reserved slots.
            if (Chainloader.PluginInfos.TryGetValue(ReservedItemSlotCoreGuid, out PluginInfo core) && core.Instance != null
                && core.Instance.Config.TryGetEntry("Compatibility", "DisableHotbarPlusEnergyBars", out ConfigEntry<bool> legacy))
                _reservedBarsDisabled = legacy;

            BiasedFeatures.Logger.LogDebug(
                $"Extra energy bars: HotbarPlus {(_hotbarPlusDisabled != null ? "found" : "not found")}, ReservedItemSlotCore setting {(_reservedBarsDisabled != null ? "found" : "not found")}.");
        }

        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.Update))]
        [HarmonyPostfix]
        [HarmonyPriority(0)] // runs after other postfixes on the same method, such as HotbarPlus's
        private static void ShowBars(HUDManager __instance)
        {
            // A postfix that throws would propagate out of HUDManager.Update every frame; after
            // the first, errors are dropped without a log.
            try
            {
                ShowBarsInner(__instance);
            }
            catch (Exception e)
            {
                if (_loggedError)
                    return;
                _loggedError = true;
                BiasedFeatures.Logger.LogError($"Extra energy bars failed (only logged once): {e}");
            }
        }

        private static void ShowBarsInner(HUDManager hud)
        {
            if (!BiasedFeatures.Settings.ExtraEnergyBars.Value)
                return;

            PlayerControllerB player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            Image[] frames = hud.itemSlotIconFrames;
            if (player == null || player.isPlayerDead || frames == null || player.ItemSlots == null)
                return;

            if (!_resolved)
                Resolve();

            // Nothing is shown while HotbarPlus's bars are disabled; reserved slots are skipped while ReservedItemSlotCore disables them there.
            if (_hotbarPlusDisabled != null && _hotbarPlusDisabled.Value)
                return;
            bool leaveReservedBars = _reservedBarsDisabled != null && _reservedBarsDisabled.Value;

            // Bounded by both arrays, whose lengths can differ.
            for (int i = 0; i < frames.Length && i < player.ItemSlots.Length; i++)
            {
                Image frame = frames[i];
                GrabbableObject item = player.ItemSlots[i];
                if (frame == null || item == null || !TryGetFill(item, out float fill))
                    continue;

                // Reserved slots are recognised only by a frame name containing "reserved", in any
                // case.
                if (leaveReservedBars && frame.name.IndexOf("reserved", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Only a direct child named EnergyBar is used; frames without one are left alone.
                Transform bar = frame.transform.Find("EnergyBar");
                if (bar == null)
                    continue;
                // SetActive is called only on a change, not every frame.
                if (!bar.gameObject.activeSelf)
                    bar.gameObject.SetActive(true);
                // true includes a slider that is still inactive.
                Slider slider = bar.GetComponentInChildren<Slider>(true);
                if (slider != null)
                    slider.value = fill;
            }
        }
    }

    /// <summary>
    /// Settings-driven choice of the reserved slot that gets focus when ReservedItemSlotCore's reserved hotbar is focused
    /// without a forced slot: a filled slot beats an empty one, otherwise the lowest or highest slot priority wins.
    /// </summary>
    internal static class PrioritySelection
    {
        private const string ReservedItemSlotCoreGuid = "FlipMods.ReservedItemSlotCore";

        internal static void Apply(Harmony harmony)
        {
            // Without ReservedItemSlotCore there is nothing to patch, and touching its types would
            // fail.
            if (!Chainloader.PluginInfos.ContainsKey(ReservedItemSlotCoreGuid))
                return;

            try
            {
                // Patched from code so ReservedItemSlotCore's types are only touched when it is loaded.
                PatchFocus(harmony);
            }
            catch (Exception e)
            {
                BiasedFeatures.Logger.LogWarning($"FlipMods Tweaks: {nameof(PrioritySelection)} could not be applied to ReservedItemSlotCore: {e}");
            }
        }

        /// <summary>
        /// Kept out of Apply's body so its ReservedItemSlotCore references are resolved only when
        /// this method is compiled, after the presence check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PatchFocus(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(ReservedItemSlotCore.ReservedHotbarManager), "FocusReservedHotbarSlots"),
                prefix: new HarmonyMethod(typeof(PrioritySelection), nameof(FocusPrefix)));

            BiasedFeatures.Logger.LogDebug($"FlipMods Tweaks: {nameof(PrioritySelection)} applied.");
        }

        /// <summary>
        /// Parameter names must match the patched method's for Harmony to pass them. A void prefix
        /// lets the original still run, starting from the slot chosen here.
        /// </summary>
        private static void FocusPrefix(bool active, int forceSlot)
        {
            if (!active || forceSlot != -1 || !ReservedItemSlotCore.Patches.HUDPatcher.hasReservedItemSlotsAndEnabled)
                return;

            ReservedItemSlotCore.Data.ReservedPlayerData data = ReservedItemSlotCore.Data.ReservedPlayerData.localPlayerData;
            int unlocked = ReservedItemSlotCore.SessionManager.numReservedItemSlotsUnlocked;
            // Nothing is changed while the current slot is already a reserved one.
            if (data == null || unlocked <= 0 || data.currentItemSlotIsReserved)
                return;

            GrabbableObject[] items = data.itemSlots;
            if (items == null)
                return;

            // Any value other than "Lowest", in any case, lets the highest priority win.
            bool lowestWins = string.Equals(BiasedFeatures.Settings.PrioritySelection.Value, "Lowest", StringComparison.OrdinalIgnoreCase);
            int slotIndex = data.reservedHotbarStartIndex;
            // Keeps items[slotIndex + i] in range for every unlocked slot.
            if (slotIndex < 0 || slotIndex + unlocked > items.Length)
                return;

            // A filled slot beats an empty one no matter the priority; otherwise the configured extreme of slot priority wins.
            int pick = -1;
            int pickPriority = 0;
            bool pickFilled = false;
            // Example with Lowest: priorities 10 empty, 20 filled and 5 filled pick the 5; with
            // Highest, the 20. Equal priorities keep the earlier slot.
            for (int i = 0; i < unlocked; i++)
            {
                ReservedItemSlotCore.Data.ReservedItemSlotData slot = ReservedItemSlotCore.SessionManager.GetUnlockedReservedItemSlot(i);
                if (slot == null)
                    continue;

                bool filled = items[slotIndex + i] != null;
                bool wins;
                if (pick < 0)
                    wins = true;
                else if (filled != pickFilled)
                    wins = filled;
                else if (lowestWins)
                    wins = slot.slotPriority < pickPriority;
                else
                    wins = slot.slotPriority > pickPriority;

                if (wins)
                {
                    // pick indexes itemSlots: the hotbar start index plus the slot's position.
                    pick = slotIndex + i;
                    pickPriority = slot.slotPriority;
                    pickFilled = filled;
                }
            }

            if (pick >= 0)
                ReservedItemSlotCore.ReservedHotbarManager.indexInReservedHotbar = pick;
        }

    }
}
