/*
 * Declares the mod's host-synced settings and binds each one to the plugin's BepInEx config file.
 * The constructor runs one Bind helper per section. Each helper fills that section's SyncedEntry
 * fields with BindSyncedEntry, giving a section, a key, a default and a description, plus an
 * acceptable-value range or list where one applies. The constructor then hands the finished object
 * to CSync's ConfigManager. BiasedFeatures.Awake builds the single instance from its ConfigFile
 * and stores it in Settings, where feature code reads each entry's Value, as AutoScrapNodes does
 * with AutoScrapNodeRange.
 */
using System;
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace BiasedFeatures
{
    /// <summary>
    /// The mod's configuration, shared with every client that has the mod.
    /// Bind every SyncedEntry here before calling <see cref="ConfigManager.Register"/>.
    /// </summary>
    public class BiasedConfig : SyncedConfig2<BiasedConfig>
    {
        // -- Flashlight Tweaks (Features.*) ------------------------------------

        [SyncedEntryField] public SyncedEntry<float> FlashlightDelayStrength;

        /// <summary>
        /// 0 to 1, default 0.5. BepInEx clamps a value outside an AcceptableValueRange back into
        /// it, so code reading Value can rely on the bounds of any entry bound with a range.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> FlashlightMovementInstability;

        /// <summary>
        /// 0 to 1, default 0.5, the same bounds as MovementInstability.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> FlashlightIdleSway;

        /// <summary>
        /// 0.5 is the centre: 0.6 and 0.4 put the beam's source the same distance to the right and
        /// to the left, with the beam angled back toward the middle by the same amount.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> FlashlightBeamPosition;

        // -- Nocturnal ---------------------------------------------------------

        [SyncedEntryField] public SyncedEntry<bool> NocturnalEnabled;

        /// <summary>
        /// Free text with no acceptable-value check attached, so BepInEx stores any string. The
        /// time formats, the empty value and 'always show' are described in the entry's text, not
        /// enforced by the binding.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<string> ClockHiddenUntil;

        // -- FlipMods Tweaks (FlipMods.*) --------------------------------------

        [SyncedEntryField] public SyncedEntry<bool> ExtraEnergyBars;

        /// <summary>
        /// Only Highest and Lowest are listed as acceptable, and the default is Highest.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<string> PrioritySelection;

        // -- Infinite Battery (InfiniteBattery.*) ------------------------------

        [SyncedEntryField] public SyncedEntry<string> InfiniteBatteryItems;

        // -- Lockable Doors (LockableDoors.*) ----------------------------------

        [SyncedEntryField] public SyncedEntry<bool> LockableDoorsEnabled;

        // -- Simple Scan Nodes (SimpleScanNodes.*) -----------------------------

        /// <summary>
        /// While scanning, one piece of scrap within this distance that the scan has not shown is marked on screen,
        /// fading out as it nears the edge of the range. <c>0</c> turns this off.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> AutoScrapNodeRange;

        // -- Mesh Grid Scanner (MeshGridScanner.*) -----------------------------

        [SyncedEntryField] public SyncedEntry<float> MeshGridRange;

        /// <summary>
        /// Seconds, 0 to 120, default 5; 0 means no wait before the scanner can be shown again.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> MeshGridCooldown;

        /// <summary>
        /// CSync identifies this synced config by the string given to the base, which is the plugin
        /// GUID.
        /// </summary>
        public BiasedConfig(ConfigFile cfg) : base(BiasedPluginInfo.GUID)
        {
            // The helpers only assign fields and never read one another's entries, so their order
            // among themselves does not matter.
            BindFlashlightTweaks(cfg);
            BindNocturnal(cfg);
            BindFlipModsTweaks(cfg);
            BindInfiniteBattery(cfg);
            BindLockableDoors(cfg);
            BindSimpleScanNodes(cfg);
            BindMeshGridScanner(cfg);

            ConfigManager.Register(this);
        }

        /// <summary>
        /// Binds the four Flashlight Tweaks entries, each a 0 to 1 float under one section.
        /// </summary>
        private void BindFlashlightTweaks(ConfigFile cfg)
        {
            // The section and key strings select the [Flashlight Tweaks] DelayStrength line in the
            // .cfg file. Renaming either creates a new entry at its default and leaves a user's
            // saved value unread; the same holds for every binding below.
            FlashlightDelayStrength = cfg.BindSyncedEntry(
                "Flashlight Tweaks",
                "DelayStrength",
                0.25f,
                new ConfigDescription(
                    "How strongly the item in your hand lags behind camera movement, whichever item it is, " +
                    "and the beam of a flashlight you have put away along with it, so they move together. 0 = no delay " +
                    "(vanilla), 1 = maximum delay. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightMovementInstability = cfg.BindSyncedEntry(
                "Flashlight Tweaks",
                "MovementInstability",
                0.5f,
                new ConfigDescription(
                    "How much your flashlight wobbles as you move. The faster you move (walking, running, jumping, " +
                    "landing, crouching, falling), the stronger the wobble. 0 = steady, 1 = most unsteady. " +
                    "Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightIdleSway = cfg.BindSyncedEntry(
                "Flashlight Tweaks",
                "IdleSway",
                0.5f,
                new ConfigDescription(
                    "How much your flashlight drifts gently at all times, including when you stand still. " +
                    "0 = none, 1 = most. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightBeamPosition = cfg.BindSyncedEntry(
                "Flashlight Tweaks",
                "BeamPosition",
                0.5f,
                new ConfigDescription(
                    "Where the beam of a flashlight you have put away (in your inventory) comes from. 0.5 = from the " +
                    "middle of your view, shining straight ahead. Higher moves the source to the right and angles the " +
                    "beam back toward the middle, in proportion; lower does the same from the left. The default, 0.5, " +
                    "centres it; the game's own beam is about 0.65. A flashlight you are holding is not affected. " +
                    "Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Binds the Nocturnal section. Both entries use the overload that takes a plain string
        /// description, so neither has a range or list check.
        /// </summary>
        private void BindNocturnal(ConfigFile cfg)
        {
            // Defaults to true, so the overtime behaviour is on in a freshly created config file.
            NocturnalEnabled = cfg.BindSyncedEntry(
                "Nocturnal",
                "Enabled",
                true,
                "If true, the ship does not leave by itself when the clock reaches midnight and the round carries on. " +
                "The ship still leaves when everyone is dead, or when the dead players' vote to leave passes (even at " +
                "midnight), and dead players can vote at any time of day. " +
                "Only the host can change this; clients receive the host's value.");

            ClockHiddenUntil = cfg.BindSyncedEntry(
                "Nocturnal",
                "ClockHiddenUntil",
                "10:00pm",
                "The clock is hidden in the HUD until this time of day (for example 10:00pm, 10pm or 22:00), then it " +
                "is shown for the rest of the day, including the extra time after midnight when a late leave vote " +
                "passes. A time before 6:00am (the start of the day) counts as after midnight, e.g. 1:00am. The game's " +
                "own rules still apply once it is shown: the clock is only shown where it normally would be (outside " +
                "and in the ship, not inside the building). Leave empty to always hide the clock, or set 'always " +
                "show' to leave the clock as the game has it. Only the host can change this; clients receive the host's value.");
        }

        /// <summary>
        /// Binds the settings that change HotbarPlus and ReservedItemSlotCore. Both are bound even
        /// when those mods are absent, because the plugin lists them only as soft dependencies.
        /// </summary>
        private void BindFlipModsTweaks(ConfigFile cfg)
        {
            ExtraEnergyBars = cfg.BindSyncedEntry(
                "FlipMods Tweaks",
                "ExtraEnergyBars",
                true,
                "If true, HotbarPlus's energy bars are also shown for items that don't run on a battery: the spray paint " +
                "and weed killer (paint left), the TZP-Inhalant (gas left) and the shotgun (empty, half or full for 0, " +
                "1 or 2 shells). Bars stay hidden where HotbarPlus's DisableEnergyBars is on, or in the reserved item " +
                "slots when ReservedItemSlotCore's DisableHotbarPlusEnergyBars is on. Needs HotbarPlus; does nothing " +
                "without it. Only the host can change this; clients receive the host's value."
            );

            // Takes a ConfigDescription so that the AcceptableValueList can be attached; the
            // default, Highest, is in that list.
            PrioritySelection = cfg.BindSyncedEntry(
                "FlipMods Tweaks",
                "PrioritySelection",
                "Highest",
                new ConfigDescription(
                    "Which reserved item slot is selected first each time a player moves to their reserved item slots " +
                    "(ReservedItemSlotCore). Highest: the occupied slot with the highest priority. Lowest: the occupied " +
                    "slot with the lowest priority. If no reserved slot is occupied, the highest (or lowest) priority " +
                    "slot is selected. Needs ReservedItemSlotCore; does nothing without it. Only the host can change " +
                    "this; clients receive the host's value.",
                    new AcceptableValueList<string>("Highest", "Lowest")));
        }

        private void BindInfiniteBattery(ConfigFile cfg)
        {
            // The value is kept as one string and is not split here. The default writes a space
            // after the comma, as the description's example does.
            InfiniteBatteryItems = cfg.BindSyncedEntry(
                "Infinite Battery",
                "Items",
                "Flashlight, Boombox",
                "Comma-separated list of item names that never run out of battery, written exactly as the game " +
                "registers them, for example: Flashlight, Pro-flashlight. Modded items work too. An item that does " +
                "not need a battery to be used (including one another mod has already made infinite) is unaffected. " +
                "Names are case sensitive. Only the host can change this; clients receive the host's list.");
        }

        private void BindLockableDoors(ConfigFile cfg)
        {
            LockableDoorsEnabled = cfg.BindSyncedEntry(
                "Lockable Doors",
                "Enabled",
                true,
                "If true, anyone holding a key can lock a closed door by using the key on it. Locked doors work like " +
                "the doors the game locks itself: a key unlocks them (and is used up, as usual), and the lockpick " +
                "picks them as usual. Only the host can change this; clients receive the host's value.");
        }
        
        /// <summary>
        /// Binds the one Simple Scan Nodes entry. AutoScrapNodes.Select and Refresh read its Value
        /// on every call, so a reloaded value takes effect on the next HUD update.
        /// </summary>
        private void BindSimpleScanNodes(ConfigFile cfg)
        {
            // 0 to 30 meters, default 8. With 8, Refresh fades the marker over the last 8 × 0.3 =
            // 2.4 m of range. Scrap 6 m away is drawn at (8 − 6) / 2.4 ≈ 0.83 opacity, and scrap
            // at 5.6 m or closer at full opacity, before the scan fade is applied.
            AutoScrapNodeRange = cfg.BindSyncedEntry(
                "Simple Scan Nodes",
                "AutoScrapNodeRange",
                8f,
                new ConfigDescription(
                    "While you scan, one piece of scrap (an item with a green scan node) within this many meters of you, " +
                    "and not behind a wall, is marked with a plain, half-transparent scan circle (no name or price). The " +
                    "circle fades out as the scrap nears this distance, and sits on the edge of your screen, on the side " +
                    "the scrap is on, when it is out of your view. Scrap you scan shows its regular scan node instead. " +
                    "0 turns this off. Only you see your own circle. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 30f)));
        }
        
        /// <summary>
        /// Binds the two Mesh Grid Scanner entries.
        /// </summary>
        private void BindMeshGridScanner(ConfigFile cfg)
        {
            // 0 to 60 meters, default 20. 0 switches the scanner off rather than giving it no
            // reach.
            MeshGridRange = cfg.BindSyncedEntry(
                "Mesh Grid Scanner",
                "Range",
                20f,
                new ConfigDescription(
                    "The Mesh Grid Scanner is a powered-up scan: press the scan key twice quickly and a grid of lines " +
                    "spreads outward from where you stand, inside a cone in front of you that follows your view, over the walls, floors, ceilings and other surfaces you can see, " +
                    "exactly on what is drawn, getting weaker the further it is. This is how far it reaches, in meters. " +
                    "A normal press, or holding the key, does " +
                    "the game's own scan. " +
                    "0 turns the Mesh Grid Scanner off. Only you see your own scans. Only the host can change this; " +
                    "clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 60f)));

            MeshGridCooldown = cfg.BindSyncedEntry(
                "Mesh Grid Scanner",
                "Cooldown",
                5f,
                new ConfigDescription(
                    "How many seconds must pass after showing the Mesh Grid Scanner before it can be shown again. " +
                    "Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 120f)));
        }
    }
}
