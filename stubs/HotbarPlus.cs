// Stand-in for the HotbarPlus mod (FlipMods.HotbarPlus): its "UI/DisableEnergyBars" setting and the
// energy bar it puts under each item slot frame of the HUD (an inactive child "EnergyBar" with a
// Slider), which it shows for battery items.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace HotbarPlus
{
    [BepInPlugin("FlipMods.HotbarPlus", "HotbarPlus", "1.6.6")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> disableEnergyBars;

        private void Awake()
        {
            disableEnergyBars = Config.Bind("UI", "DisableEnergyBars", false, "Hides the energy bars of the item slots.");
        }

        /// <summary>Gives every item slot frame of the HUD its energy bar.</summary>
        private void LateUpdate()
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIconFrames == null) return;
            foreach (var frame in hud.itemSlotIconFrames)
            {
                if (frame == null || frame.transform.Find("EnergyBar") != null) continue;
                var bar = new GameObject("EnergyBar", typeof(RectTransform), typeof(Slider));
                bar.transform.SetParent(frame.transform, false);
                bar.SetActive(false);
            }
        }
    }
}
