// Stand-in for the ReservedItemSlotCore mod (FlipMods.ReservedItemSlotCore): the unlocked reserved
// slots with their priorities, the local player's reserved hotbar, its
// "Compatibility/DisableHotbarPlusEnergyBars" setting, and focusing the reserved hotbar, which
// selects the slot at indexInReservedHotbar (or the forced one).
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ReservedItemSlotCore
{
    [BepInPlugin("FlipMods.ReservedItemSlotCore", "ReservedItemSlotCore", "2.0.38")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> disableHotbarPlusEnergyBars;

        private void Awake()
        {
            disableHotbarPlusEnergyBars = Config.Bind("Compatibility", "DisableHotbarPlusEnergyBars", false, "Hides HotbarPlus's energy bars on the reserved slots.");
        }
    }

    public static class SessionManager
    {
        public static List<Data.ReservedItemSlotData> unlockedReservedItemSlots = new List<Data.ReservedItemSlotData>();

        public static int numReservedItemSlotsUnlocked => unlockedReservedItemSlots.Count;

        public static Data.ReservedItemSlotData GetUnlockedReservedItemSlot(int index) =>
            index >= 0 && index < unlockedReservedItemSlots.Count ? unlockedReservedItemSlots[index] : null;
    }

    public static class ReservedHotbarManager
    {
        public static int indexInReservedHotbar;
        /// <summary>The item slot selected when the reserved hotbar was last focused (-1 when it is not).</summary>
        public static int focusedSlot = -1;

        public static void FocusReservedHotbarSlots(bool active, int forceSlot = -1)
        {
            var data = Data.ReservedPlayerData.localPlayerData;
            if (!active || data == null)
            {
                focusedSlot = -1;
                return;
            }
            if (forceSlot != -1) indexInReservedHotbar = forceSlot;
            focusedSlot = indexInReservedHotbar;
        }
    }
}

namespace ReservedItemSlotCore.Data
{
    public class ReservedItemSlotData
    {
        public string slotName;
        public int slotPriority;
    }

    public class ReservedPlayerData
    {
        public static ReservedPlayerData localPlayerData;

        public GrabbableObject[] itemSlots = new GrabbableObject[0];
        public int reservedHotbarStartIndex;
        public bool currentItemSlotIsReserved;
    }
}

namespace ReservedItemSlotCore.Patches
{
    public static class HUDPatcher
    {
        public static bool hasReservedItemSlotsAndEnabled;
    }
}
