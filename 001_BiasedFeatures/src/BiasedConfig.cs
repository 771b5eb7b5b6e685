/*
 * Declares every setting of the mod as a CSync-synced entry and binds it into the BepInEx config
 * file. The constructor calls one Bind method per section, and each method fills its own group of
 * public SyncedEntry fields. Some entries carry an allowed range or word list, which BepInEx
 * applies when it reads the file; the others keep whatever text or number the file holds. Once
 * every field is bound, the instance is registered with CSync. The graphics section also replaces
 * saved lists that match a former default word for word with the current default.
 */
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace BiasedFeatures
{
    // Settings are synced from the host: each one has a definition on the host and joining players receive it.
    public class BiasedConfig : SyncedConfig2<BiasedConfig>
    {
        /// <summary>
        /// FlashlightDelayStrength and the three flashlight floats after it are bound with a 0 to 1
        /// range. BepInEx clamps a file value to that range before anything reads it, so 1.5
        /// becomes 1 and -0.2 becomes 0.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<float> FlashlightDelayStrength;

        [SyncedEntryField]
        public SyncedEntry<float> FlashlightMovementInstability;

        [SyncedEntryField]
        public SyncedEntry<float> FlashlightIdleSway;

        /// <summary>
        /// Defaults to 0.5, the centre of the 0 to 1 range. The setting text places the game's own
        /// beam near 0.65, which is 0.15 to the right of the centre.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<float> FlashlightBeamPosition;

        /// <summary>
        /// Quality is one word checked against Off, Low, Medium and High. Materials, Details and
        /// Geometry below are free comma-separated lists with no allowed-value check, so any text,
        /// including retired part names, is stored exactly as written.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> GraphicsQuality;

        [SyncedEntryField]
        public SyncedEntry<string> GraphicsMaterials;

        [SyncedEntryField]
        public SyncedEntry<string> GraphicsDetails;

        [SyncedEntryField]
        public SyncedEntry<string> GraphicsGeometry;

        [SyncedEntryField]
        public SyncedEntry<bool> ExtraEnergyBars;

        /// <summary>
        /// Only "Highest" or "Lowest" pass the list check. The check uses ordinary string equality,
        /// so "highest" in lower case counts as not listed.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> PrioritySelection;

        /// <summary>
        /// Kept as one comma-separated string, with the default "Flashlight, Boombox". The entry
        /// itself does no splitting, trimming or name checking.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> InfiniteBatteryItems;

        [SyncedEntryField]
        public SyncedEntry<bool> FlickerInteriorLights;

        [SyncedEntryField]
        public SyncedEntry<bool> LockableDoorsEnabled;

        /// <summary>
        /// The three Mesh Grid floats are bound with a plain text description and no range. The
        /// number in the file, negative or very large, is taken as written.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<float> MeshGridRange;

        [SyncedEntryField]
        public SyncedEntry<float> MeshGridCooldown;

        [SyncedEntryField]
        public SyncedEntry<float> MeshGridDuration;

        [SyncedEntryField]
        public SyncedEntry<bool> NocturnalEnabled;

        /// <summary>
        /// Free text with no allowed-value check, so any spelling of a time is stored as typed. The
        /// default is "10:00pm".
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> ClockHiddenUntil;

        [SyncedEntryField]
        public SyncedEntry<bool> OptimizationsEnabled;

        /// <summary>
        /// Clamped to 0 to 200 metres, so a file value of 250 is read as 200. EntranceSafeZone
        /// below is clamped to 0 to 100.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<float> ShadowDistance;

        [SyncedEntryField]
        public SyncedEntry<float> EntranceSafeZone;

        [SyncedEntryField]
        public SyncedEntry<bool> OptimizationsLogSetup;

        [SyncedEntryField]
        public SyncedEntry<bool> HideDeadPlayerBodyWhenHeld;

        [SyncedEntryField]
        public SyncedEntry<bool> UseVanillaFirstPersonHands;

        // ⚠️ Stored in config files as the literal words. Renaming a value is a breaking config change.
        public const string DarknessFull = "Full";
        public const string DarknessPartial = "Partial";
        /// <summary>
        /// Off is also the first allowed word of GraphicsQuality, which is built from this
        /// constant. Changing it therefore changes what Quality accepts as well as what Darkness
        /// accepts.
        /// </summary>
        public const string DarknessOff = "Off";

        /// <summary>
        /// Its allowed list is made from the three constants above, and its default is
        /// DarknessPartial.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> ProximityDarkness;

        [SyncedEntryField]
        public SyncedEntry<bool> SteamValvesExplodesNearPlayer;

        /// <summary>
        /// The allowed words come from SelectableInteriors.DefaultOptions as that array stands when
        /// the constructor runs. A value outside it fails the list check.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<string> SelectNextInterior;

        /// <summary>
        /// Clamped to 0 to 30 metres, with a default of 8. A file value of 45 is read as 30.
        /// </summary>
        [SyncedEntryField]
        public SyncedEntry<float> AutoScrapNodeRange;

        /// <summary>
        /// The string passed to the base constructor is the identifier this config is registered
        /// under with CSync. Host and clients need the same identifier for the host's values to
        /// reach the clients.
        /// </summary>
        public BiasedConfig(ConfigFile cfg) : base("galvaNo.BiasedFeatures")
        {
            // Each Bind call only creates entries and stores them in fields, and no Bind reads
            // another's fields. Apart from Register coming last, their order does not matter.
            // BindSelectableInteriors reads SelectableInteriors.DefaultOptions while it runs.
            BindFlashlightTweaks(cfg);
            BindNocturnal(cfg);
            BindFlipModsTweaks(cfg);
            BindInfiniteBattery(cfg);
            BindLockableDoors(cfg);
            BindSimpleScanNodes(cfg);
            BindMeshGridScanner(cfg);
            BindPlayerBodies(cfg);
            BindSelectableInteriors(cfg);
            BindFlavorfulGraphics(cfg);
            BindProximityLighting(cfg);
            BindLightSources(cfg);
            BindRandomEvents(cfg);
            BindOptimizations(cfg);

            // Comes after every Bind so that each [SyncedEntryField] field already holds its entry
            // when the instance is registered. Registered earlier, those fields would still be
            // null.
            ConfigManager.Register(this);
        }

        /// <summary>
        /// Binds four floats in the "Flashlight Tweaks" section. Passing a ConfigDescription with
        /// an AcceptableValueRange is what makes BepInEx clamp each one to 0 to 1. Entries bound
        /// with only a text description get no such check.
        /// </summary>
        private void BindFlashlightTweaks(ConfigFile cfg)
        {
            FlashlightDelayStrength = cfg.BindSyncedEntry(
                "Flashlight Tweaks", "DelayStrength", 0.25f,
                new ConfigDescription(
                    "How strongly the item in your hand lags behind camera movement, whichever item it is, " +
                    "and the beam of a flashlight you have put away along with it, so they move together. " +
                    "0 = no delay (vanilla), 1 = maximum delay. Only the host can change this; clients receive " +
                    "the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightMovementInstability = cfg.BindSyncedEntry(
                "Flashlight Tweaks", "MovementInstability", 0.5f,
                new ConfigDescription(
                    "How much your flashlight wobbles as you move. The faster you move (walking, running, " +
                    "jumping, landing, crouching, falling), the stronger the wobble. 0 = steady, 1 = most " +
                    "unsteady. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightIdleSway = cfg.BindSyncedEntry(
                "Flashlight Tweaks", "IdleSway", 0.5f,
                new ConfigDescription(
                    "How much your flashlight drifts gently at all times, including when you stand still. " +
                    "0 = none, 1 = most. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FlashlightBeamPosition = cfg.BindSyncedEntry(
                "Flashlight Tweaks", "BeamPosition", 0.5f,
                new ConfigDescription(
                    "Where the beam of a flashlight you have put away (in your inventory) comes from. " +
                    "0.5 = from the middle of your view, shining straight ahead. Higher moves the source to " +
                    "the right and angles the beam back toward the middle, in proportion; lower does the same " +
                    "from the left. The default, 0.5, centres it; the game's own beam is about 0.65. A " +
                    "flashlight you are holding is not affected. Only the host can change this; clients " +
                    "receive the host's value.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// The key "Enabled" is also used in Lockable Doors and Optimizations. BepInEx keys entries
        /// by section plus key, so the three stay separate.
        /// </summary>
        private void BindNocturnal(ConfigFile cfg)
        {
            NocturnalEnabled = cfg.BindSyncedEntry(
                "Nocturnal", "Enabled", true,
                "If true, the ship does not leave by itself when the clock reaches midnight and the round " +
                "carries on. The ship still leaves when everyone is dead, or when the dead players' vote to " +
                "leave passes (even at midnight), and dead players can vote at any time of day. " +
                "Only the host can change this; clients receive the host's value.");

            // An empty value or a value that is not a time is not rejected here. Only the text is
            // stored.
            ClockHiddenUntil = cfg.BindSyncedEntry(
                "Nocturnal", "ClockHiddenUntil", "10:00pm",
                "The clock is hidden in the HUD until this time of day (for example 10:00pm, 10pm or 22:00), " +
                "then it is shown for the rest of the day, including the extra time after midnight when a " +
                "late leave vote passes. A time before 6:00am (the start of the day) counts as after " +
                "midnight, e.g. 1:00am. The game's own rules still apply once it is shown: the clock is only " +
                "shown where it normally would be (outside and in the ship, not inside the building). " +
                "Leave empty to always hide the clock, or set 'always show' to leave the clock as the game " +
                "has it. Only the host can change this; clients receive the host's value.");
        }

        /// <summary>
        /// Binds a bool and a two-word choice in the "FlipMods Tweaks" section. Neither entry
        /// checks whether the other mods named in its text are loaded.
        /// </summary>
        private void BindFlipModsTweaks(ConfigFile cfg)
        {
            ExtraEnergyBars = cfg.BindSyncedEntry(
                "FlipMods Tweaks", "ExtraEnergyBars", true,
                "If true, HotbarPlus's energy bars are also shown for items that don't run on a battery: the " +
                "spray paint and weed killer (paint left), the TZP-Inhalant (gas left) and the shotgun " +
                "(empty, half or full for 0, 1 or 2 shells). Bars stay hidden where HotbarPlus's " +
                "DisableEnergyBars is on, or in the reserved item slots when ReservedItemSlotCore's " +
                "DisableHotbarPlusEnergyBars is on. Needs HotbarPlus; does nothing without it. Only the host " +
                "can change this; clients receive the host's value.");

            // The default "Highest" is itself in the allowed list, so a fresh file passes the
            // check unchanged.
            PrioritySelection = cfg.BindSyncedEntry(
                "FlipMods Tweaks", "PrioritySelection", "Highest",
                new ConfigDescription(
                    "Which reserved item slot is selected first each time a player moves to their reserved " +
                    "item slots (ReservedItemSlotCore). Highest: the occupied slot with the highest priority. " +
                    "Lowest: the occupied slot with the lowest priority. If no reserved slot is occupied, the " +
                    "highest (or lowest) priority slot is selected. Needs ReservedItemSlotCore; does nothing " +
                    "without it. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueList<string>("Highest", "Lowest")));
        }

        /// <summary>
        /// Binds one free-text entry. Spaces after the commas in the default are part of the stored
        /// string.
        /// </summary>
        private void BindInfiniteBattery(ConfigFile cfg)
        {
            InfiniteBatteryItems = cfg.BindSyncedEntry(
                "Infinite Battery", "Items", "Flashlight, Boombox",
                "Comma-separated list of item names that never run out of battery, written exactly as the game " +
                "registers them, for example: Flashlight, Pro-flashlight. Modded items work too. An item that " +
                "does not need a battery to be used (including one another mod has already made infinite) is " +
                "unaffected. Names are case sensitive. Only the host can change this; clients receive the " +
                "host's list.");
        }

        /// <summary>
        /// Binds a single bool, true by default, in the "Lockable Doors" section.
        /// </summary>
        private void BindLockableDoors(ConfigFile cfg)
        {
            LockableDoorsEnabled = cfg.BindSyncedEntry(
                "Lockable Doors", "Enabled", true,
                "If true, anyone holding a key can lock a closed door by using the key on it. Locked doors " +
                "work like the doors the game locks itself: a key unlocks them (and is used up, as usual), " +
                "and the lockpick picks them as usual. Only the host can change this; clients receive the " +
                "host's value.");
        }

        /// <summary>
        /// Uses a ConfigDescription so the 0 to 30 range is enforced. A value of 0 stays 0 after
        /// clamping, which the setting text treats as off.
        /// </summary>
        private void BindSimpleScanNodes(ConfigFile cfg)
        {
            AutoScrapNodeRange = cfg.BindSyncedEntry(
                "Simple Scan Nodes", "AutoScrapNodeRange", 8f,
                new ConfigDescription(
                    "While you scan, one piece of scrap (an item with a green scan node) within this many " +
                    "meters of you, and not behind a wall, is marked with a plain, half-transparent scan " +
                    "circle (no name or price). The circle fades out as the scrap nears this distance, and " +
                    "sits on the edge of your screen, on the side the scrap is on, when it is out of your " +
                    "view. Scrap you scan shows its regular scan node instead. 0 turns this off. Only you " +
                    "see your own circle. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueRange<float>(0f, 30f)));
        }

        /// <summary>
        /// Binds range, cooldown and duration with plain descriptions, so none of the three is
        /// range-checked. The defaults are 30 metres, 5 seconds and 3.5 seconds.
        /// </summary>
        private void BindMeshGridScanner(ConfigFile cfg)
        {
            MeshGridRange = cfg.BindSyncedEntry(
                "Mesh Grid Scanner", "Range", 30f,
                "The Mesh Grid Scanner is a powered-up scan: press the scan key twice quickly and a grid of " +
                "lines spreads outward in every direction from where you stand, over the walls, floors, " +
                "ceilings and other surfaces you can see, exactly on what is drawn, getting weaker the " +
                "further it is. The grid stays where it started, so you can walk out of it. This is how far " +
                "it reaches, in meters. A normal press, or holding the key, does the game's own scan. 0 " +
                "turns the Mesh Grid Scanner off. Only you see your own scans. Only the host can change " +
                "this; clients receive the host's value.");

            // Measured in seconds, counted from when the grid was last shown.
            MeshGridCooldown = cfg.BindSyncedEntry(
                "Mesh Grid Scanner", "Cooldown", 5f,
                "How many seconds must pass after showing the Mesh Grid Scanner before it can be shown " +
                "again. Only the host can change this; clients receive the host's value.");

            // Per its text, the spread speed is fixed and only the fade-out takes up the remaining
            // time. At the default 3.5 seconds, the fade is whatever is left after the spread.
            MeshGridDuration = cfg.BindSyncedEntry(
                "Mesh Grid Scanner", "Duration", 3.5f,
                "How many seconds the grid stays on screen after the double-tap, from the moment it starts " +
                "spreading until it has faded away completely. The grid always spreads at the same speed " +
                "(it does not get slower with a longer duration) and fades out over the rest of this time. " +
                "Only the host can change this; clients receive the host's value.");
        }

        /// <summary>
        /// Binds two bools in "Player Bodies", both true by default and neither range-checked.
        /// </summary>
        private void BindPlayerBodies(ConfigFile cfg)
        {
            UseVanillaFirstPersonHands = cfg.BindSyncedEntry(
                "Player Bodies", "UseVanillaFirstPersonHands", true,
                "If true, when a player model mod (one that uses ModelReplacementAPI) has changed your " +
                "skin, you still see the game's own hands and arms in first person, and the items you hold " +
                "sit in them and move as they do in the vanilla game, instead of the skin's own arms and " +
                "hands. Only your own first-person view changes; other players, and your own model seen " +
                "from outside (emotes, third person), still show the skin. Only the host can change this; " +
                "clients receive the host's value.");

            HideDeadPlayerBodyWhenHeld = cfg.BindSyncedEntry(
                "Player Bodies", "HideDeadPlayerBodyWhenHeld", true,
                "If true, a dead player's body is not shown to the player who is carrying it, so it no " +
                "longer covers their view. Everyone else still sees it being carried, and you can still " +
                "carry and drop it as usual. It shows again as soon as nobody is holding it (on the ground, " +
                "on the ship, anywhere). Only the host can change this; clients receive the host's value.");
        }

        /// <summary>
        /// The allowed list is taken once, while binding. Values added to DefaultOptions later are
        /// not part of this entry's check unless the entry is bound again.
        /// </summary>
        private void BindSelectableInteriors(ConfigFile cfg)
        {
            SelectNextInterior = cfg.BindSyncedEntry(
                "Selectable Interiors", "SelectNextInterior", "Generated",
                new ConfigDescription(
                    "Which interior (dungeon) to play on the next level. 'Generated' leaves the choice to " +
                    "the game, which picks one at random as usual. Any other value forces that interior on " +
                    "every level you land on, until you set this back to 'Generated'. The list holds the " +
                    "game's interiors and, once a game is loaded, any added by other mods (LethalLevelLoader, " +
                    "LethalLib); an interior that is not in the list when the config is read is reset to " +
                    "'Generated'. Only the host can change this; clients receive the host's value.",
                    new AcceptableValueList<string>(SelectableInteriors.DefaultOptions)));
        }

        /// <summary>
        /// Binds the four Flavorful Graphics entries. It then runs Upgrade on two of them, which
        /// must come after binding because Upgrade reads the value BepInEx has just loaded from the
        /// file.
        /// </summary>
        private void BindFlavorfulGraphics(ConfigFile cfg)
        {
            // Allowed words are DarknessOff ("Off"), "Low", "Medium" and "High", with "High" as
            // the default. Matching is case-sensitive.
            GraphicsQuality = cfg.BindSyncedEntry(
                "Flavorful Graphics", "Quality", "High",
                new ConfigDescription(
                    "Flavorful Graphics makes the walls, floors, ceilings, metal and enemies look worn, " +
                    "uneven and far less flat (the Nightmare look): each kind of surface gets its own " +
                    "material (brick walls, rough concrete floors, pitted ceilings, streaked metal), and " +
                    "mould is spread over the walls. Where walls meet floors and ceilings the joints are " +
                    "broken up with uneven plaster fillets, rubble, fallen plaster, boards, cans and " +
                    "litter, hanging broken plaster at ceiling edges, dripstones, smashed wall holes, and " +
                    "floors broken away along busy paths (cinder blocks under concrete, rust through metal), " +
                    "torn-open roofs and broken ceiling tiles (all visual only: nothing you can touch or " +
                    "bump into). It does not change the lighting, colours or brightness of the world, or " +
                    "the HUD. This only changes how the game looks on your own screen: it never changes " +
                    "the rules, enemies, items, noise or anything other players see, so it is safe to use " +
                    "in any lobby. Only the host can change Quality; clients receive the host's value " +
                    "(Materials, Details and Geometry stay each player's own). Off: vanilla, nothing is " +
                    "changed. Low: a few differently worn versions of each surface, a little rubble in " +
                    "joints. Medium (meant for older cards such as a GTX 1080 Ti): adds wet and dry " +
                    "patches, surface relief and much more rubble and litter. High (the default): the most " +
                    "variety, litter and crumbling plaster. Changes apply while the game is running; if " +
                    "something looks stuck, restart the game.",
                    new AcceptableValueList<string>(DarknessOff, "Low", "Medium", "High")));

            // The default lists six names. If the file holds an older default, it is rewritten by
            // the Upgrade calls further down.
            GraphicsMaterials = cfg.BindSyncedEntry(
                "Flavorful Graphics", "Materials",
                "Surfaces, Creatures, WallCrevices, SharpAngles, Doorways, MurkyWater",
                "Materials and textures: how the game's own walls, floors, ceilings, metal and enemies " +
                "look. Surfaces (the new wall, floor, ceiling and metal materials), Creatures (the new " +
                "materials on enemies), WallCrevices (deeper, darker crevices on every wall: mortar " +
                "joints, cracks and grooves, so the wall no longer looks flat from the side), " +
                "SharpAngles (sharper wall textures seen from the side), Doorways (bricked-up doorways " +
                "given the texture of the wall around them, so no outline shows), MurkyWater (standing " +
                "water turned dark and murky green). The older name BrickShadows still works. " +
                "Separate the names with commas; delete a name to turn that part off. If all three lists " +
                "(Materials, Details and Geometry) are empty, Flavorful Graphics is off. Changes apply " +
                "while the game is running. Quality still sets how much of each there is. Everything is " +
                "visual only. Only the host can change this; clients receive the host's value, so " +
                "everyone sees the same thing.");

            // The default is "Mould, CinderBlocks, Rust". There is no allowed list, so removing a
            // name simply leaves a shorter string.
            GraphicsDetails = cfg.BindSyncedEntry(
                "Flavorful Graphics", "Details", "Mould, CinderBlocks, Rust",
                "Painted-on details (decals). Mould (mould on walls, spaced so no two overlap), " +
                "CinderBlocks (cinder blocks showing through concrete floors along busy paths), Rust " +
                "(rust eating through metal floors). Separate the names with commas; delete a name to " +
                "turn that part off. If all three lists (Materials, Details and Geometry) are empty, " +
                "Flavorful Graphics is off. Changes apply while the game is running. Quality still sets " +
                "how much of each there is. Everything is visual only. Only the host can change this; " +
                "clients receive the host's value, so everyone sees the same thing.");

            // The default lists twenty-four part names in one comma-separated string. Former
            // defaults are mapped to it by the Upgrade calls below.
            GraphicsGeometry = cfg.BindSyncedEntry(
                "Flavorful Graphics", "Geometry",
                "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, BrokenFloors, Algae, " +
                "CornerBreaks, WallHollows, WallCraters, WallCollapses, WallRebar, WallBlisters, " +
                "WallWarps, WallFissures, WallHairlines, WallRoots, WallFungus, WallMoss, RoofCracks, " +
                "RoofOpenings, RoofTears, RoofTiling",
                "Real geometry, each part on its own: Fillets (uneven plaster along every joint), Rubble " +
                "(rubble, boards and litter along the foot of walls), HangingPlaster (broken plaster " +
                "strips and panels hanging at ceiling edges), Dripstones (stalactites on ceilings), " +
                "BlackRoots (black root tendrils hanging from ceilings), Veins (raised crumbling bands on " +
                "walls, floors and ceilings), BrokenFloors (rubble and litter on damaged floors), Algae " +
                "(lumpy algae mats floating on standing water), CornerBreaks (black broken patches where " +
                "the plaster has fallen from a wall and the ceiling over the corner between them, " +
                "crossed by charred laths, each a different size and shape). On walls: WallHollows " +
                "(sunken patches with a broken lip and a dark floor), WallCraters (smashed craters), " +
                "WallCollapses (collapsed patches of wall), WallRebar (exposed rebar in broken wall), " +
                "WallBlisters (blistered, swollen plaster in terraces), WallWarps (bulging, warped " +
                "panels), WallFissures (long raised fissures), WallHairlines (fine raised cracks), " +
                "WallRoots (roots growing over walls), WallFungus (pale fungus on walls), WallMoss " +
                "(dark moss mats on walls). In ceilings: RoofCracks (wide structural faults), RoofOpenings " +
                "(holes showing laths and joists, with wire and fallen plaster), RoofTears (roofs torn open " +
                "with rebar and rubble), RoofTiling (broken ceiling tiling with tiles hanging by a " +
                "corner). The older names WallHoles, WallBulges, WallCracks, WallGrowths and RoofDamage " +
                "still work and switch on every part they used to cover. " +
                "Separate the names with commas; delete a name " +
                "to turn that part off. If all three lists (Materials, Details and Geometry) are empty, " +
                "Flavorful Graphics is off. Changes apply while the game is running. Quality still sets " +
                "how much of each there is. Everything is visual only. Only the host can change this; " +
                "clients receive the host's value, so everyone sees the same thing.");

            // Configs written by an older release of the mod name the old materials; rename them in place.
            Upgrade(GraphicsMaterials,
                "Surfaces, Creatures, BrickShadows, BrickAlignment, SharpAngles",
                "Surfaces, Creatures, WallCrevices, SharpAngles, Doorways, MurkyWater");
            // Each call matches one whole former default of Materials. No replacement text equals
            // a later "before", so at most one call changes the entry and the calls can run in any
            // order. For example, "Surfaces, Creatures, BrickShadows, BrickAlignment, SharpAngles,
            // Doorways, MurkyWater" becomes "Surfaces, Creatures, WallCrevices, SharpAngles,
            // Doorways, MurkyWater".
            Upgrade(GraphicsMaterials,
                "Surfaces, Creatures, BrickShadows, BrickAlignment, SharpAngles, Doorways, MurkyWater",
                "Surfaces, Creatures, WallCrevices, SharpAngles, Doorways, MurkyWater");
            // Covers the former default that already had WallCrevices but still listed
            // WallAlignment, and drops WallAlignment. A list the user edited, say one without
            // Doorways, does not match and keeps its own text.
            Upgrade(GraphicsMaterials,
                "Surfaces, Creatures, WallCrevices, WallAlignment, SharpAngles, Doorways, MurkyWater",
                "Surfaces, Creatures, WallCrevices, SharpAngles, Doorways, MurkyWater");
            // Maps the twelve-name Geometry default to the current twenty-four-name one. Any
            // added, removed or reordered name makes the ordinal match fail, and the user's list
            // is left untouched.
            Upgrade(GraphicsGeometry,
                "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, WallHoles, WallBulges, " +
                "WallCracks, WallGrowths, BrokenFloors, RoofDamage",
                "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, BrokenFloors, Algae, " +
                "CornerBreaks, WallHollows, WallCraters, WallCollapses, WallRebar, WallBlisters, " +
                "WallWarps, WallFissures, WallHairlines, WallRoots, WallFungus, WallMoss, RoofCracks, " +
                "RoofOpenings, RoofTears, RoofTiling");
            // The same former list with Algae appended at the end. It is a separate exact string,
            // so it needs its own call.
            Upgrade(GraphicsGeometry,
                "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, WallHoles, WallBulges, " +
                "WallCracks, WallGrowths, BrokenFloors, RoofDamage, Algae",
                "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, BrokenFloors, Algae, " +
                "CornerBreaks, WallHollows, WallCraters, WallCollapses, WallRebar, WallBlisters, " +
                "WallWarps, WallFissures, WallHairlines, WallRoots, WallFungus, WallMoss, RoofCracks, " +
                "RoofOpenings, RoofTears, RoofTiling");
        }

        /// <summary>
        /// Binds the Darkness choice with its three allowed words, all taken from the constants
        /// above.
        /// </summary>
        private void BindProximityLighting(ConfigFile cfg)
        {
            // The default DarknessPartial is one of the three allowed words, so a fresh file
            // passes the check.
            ProximityDarkness = cfg.BindSyncedEntry(
                "Proximity Lighting", "Darkness", DarknessPartial,
                new ConfigDescription(
                    "How much you can see inside a facility with no light on what you are looking at. Full: " +
                    "nothing. The faint light the game gives every player inside is removed and so is the " +
                    "soft fill light that makes unlit rooms faintly visible, so you only see what a lamp, a " +
                    "flashlight, a helmet light or another real light source is shining on. Partial (the " +
                    "default): the same, but a reduced amount of that faint light and fill light is left, so " +
                    "you can still make out vague shapes. Off: vanilla. Only applies inside the facility; " +
                    "outdoors it changes nothing. It only changes what you see on your own screen: it never " +
                    "changes the rules, enemies, items or what other players see. Only the host can change " +
                    "this; clients receive the host's value.",
                    new AcceptableValueList<string>(DarknessFull, DarknessPartial, DarknessOff)));
        }

        /// <summary>
        /// Binds one bool, true by default. The flicker timings in its text are description only
        /// and are not values stored in this config.
        /// </summary>
        private void BindLightSources(ConfigFile cfg)
        {
            // The key contains spaces ("Flicker Interior Lights") and is written to the file that
            // way. Renaming it would create a new key rather than read the old one.
            FlickerInteriorLights = cfg.BindSyncedEntry(
                "Light Sources", "Flicker Interior Lights", true,
                "When true, some of the lights inside the facility flicker non-stop, in an intense, eerie " +
                "way: each of them dims and comes back up, over and over, with calm spells and bursts of " +
                "near-instant flips, fading quickly down and back (the dim state of a burst is half power " +
                "and of a slow flicker a quarter or, half the time, fully out; rapid flicker is never fully " +
                "out), and every cycle opens with 6 to 8 seconds of steady light before a spell of 3 to 5 " +
                "seconds of flickering. Only some lights flicker: " +
                "chosen at random, and drawn again at 3 PM and at 10 PM on the game's clock so that it is " +
                "not always the same ones, never within 40 m of the main entrance (its doors or the spot " +
                "where you arrive inside), and never close to each other, so lights near each other do not " +
                "flicker together. The light, its beam and its glowing bulb always fade together, and " +
                "nothing flickers " +
                "while the breaker has the power off. Works in every interior the game generates, " +
                "modded ones included. Only changes how the lights look: nothing about the rules, " +
                "enemies or items is changed, and every player sees the same lights flicker at the same " +
                "moments. False is vanilla. Only the host can change this; clients receive the host's " +
                "value.");
        }

        /// <summary>
        /// Binds one bool in "Random Events", true by default.
        /// </summary>
        private void BindRandomEvents(ConfigFile cfg)
        {
            // The 2 metre distance and the noon-to-midnight chance appear only in the description.
            // No entry here stores them.
            SteamValvesExplodesNearPlayer = cfg.BindSyncedEntry(
                "Random Events", "SteamValvesExplodesNearPlayer", true,
                "When true, the steam valves inside the facility can burst the moment a player comes within " +
                "2 meters of them, as a sudden scare. The chance depends on the time of day: 0% at 12:00 PM, " +
                "rising evenly to 100% at 12:00 AM (so every valve you walk up to bursts at midnight). It is " +
                "rolled once each time a player walks up to a valve (walking away and coming back rolls " +
                "again), and a valve that has burst, or been repaired, is left alone. The valves still leak " +
                "and burst on their own as in vanilla; this only adds one more way. Players who do not have " +
                "this mod will not see valves burst this way. False is vanilla. Only the host can change " +
                "this; clients receive the host's value.");
        }

        /// <summary>
        /// Binds the Optimizations switch, two clamped distances and the logging switch.
        /// </summary>
        private void BindOptimizations(ConfigFile cfg)
        {
            // A single bool, true by default. The distances below are stored whatever this value
            // is.
            OptimizationsEnabled = cfg.BindSyncedEntry(
                "Optimizations", "Enabled", true,
                "If true, the optimizations below are applied. They only change how each player's screen " +
                "is drawn, never what happens in the game. Only the host can change this; clients receive " +
                "the host's value.");

            // Stored in metres and clamped to 0 to 200, with a default of 20.
            ShadowDistance = cfg.BindSyncedEntry(
                "Optimizations", "ShadowDistance", 20f,
                new ConfigDescription(
                    "The farthest distance, in metres from the camera, at which a light draws shadows. " +
                    "Shadow maps are a large share of the draw calls (in a measured facility, this halved " +
                    "them), and lights in far-off rooms were drawn into them for nothing. Lights whose own " +
                    "distance is already shorter are left alone, and the shadows fade out gently rather than " +
                    "cut off. 0 leaves every light as the game has it. Lower is faster; shadows far away " +
                    "can then look flatter.",
                    new AcceptableValueRange<float>(0f, 200f)));

            // Clamped to 0 to 100 metres, with a default of 40. The setting text names 0 as
            // applying the optimization at the entrance too.
            EntranceSafeZone = cfg.BindSyncedEntry(
                "Optimizations", "EntranceSafeZone", 40f,
                new ConfigDescription(
                    "Within this many metres of the main entrance inside the facility (the doors, or the " +
                    "spot where you arrive after going through them), no light has its shadow distance " +
                    "lowered: they keep the game's own distance, so the room every player sees first is " +
                    "drawn in full. 0 applies the optimization there too. Only the main entrance is spared, " +
                    "not the fire exits.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // A plain bool. The log schedule in its text, every two minutes and at most six times,
            // is not stored in this config.
            OptimizationsLogSetup = cfg.BindSyncedEntry(
                "Optimizations", "LogSetup", true,
                "If true, writes to the log once when you load in, and every two minutes after (at most " +
                "six times), what the game is drawing: the cameras and their render texture, the render " +
                "pipeline's settings, how many lights cast shadows and how, and which shaders and " +
                "materials the most objects use. Useful for finding what to optimize next; turn it off if " +
                "you do not need it.");
        }

        /// <summary>
        /// Replaces the stored string with `after` only when it currently equals `before`. In every
        /// other case, including a null or different value, nothing changes. It reads and writes
        /// entry.Entry, the local BepInEx entry the file value was loaded into.
        /// </summary>
        private static void Upgrade(SyncedEntry<string> entry, string before, string after)
        {
            // Ordinal comparison requires every character to match, including case, spaces and
            // order. "surfaces, creatures, ..." in lower case, or a missing space after a comma,
            // is left as it is.
            if (string.Equals(entry.Entry.Value, before, System.StringComparison.Ordinal))
            {
                // The new value is set on the same local BepInEx entry that was read from the
                // file, so any later reader of this entry sees the upgraded list.
                entry.Entry.Value = after;
            }
        }
    }
}
