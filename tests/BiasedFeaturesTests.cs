/*
 * Tests the BiasedFeatures plugin feature by feature: held-item lag and sway, the put-away
 * flashlight beam, the nocturnal clock and ship, HotbarPlus energy bars, reserved-slot focus,
 * infinite batteries, key locking, scrap scan markers, selectable interiors and config sync. The
 * constructor builds a local player with camera, arms rig and item holder and hands it to the
 * GameNetworkManager and StartOfRound. Make creates objects and keeps only the parentless ones in
 * roots; Set changes a BepInEx config entry and records an undo. Dispose runs the undos newest
 * first, destroys the roots and advances a frame, so every test starts from the same scene and
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BiasedFeatures;
using DunGen.Graph;
using GameNetcodeStuff;
using ReservedItemSlotCore;
using ReservedItemSlotCore.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>001_BiasedFeatures: each test builds its scene from the game stand-ins and removes it after.</summary>
public class BiasedFeaturesTests : IDisposable
{
    /// <summary>
    /// Key into Chainloader.PluginInfos, through which Config reaches the plugin's ConfigFile.
    /// </summary>
    private const string Guid = "galvaNo.BiasedFeatures";
    /// <summary>
    /// Only parentless objects are kept here; their children are destroyed along with them.
    /// </summary>
    private readonly List<GameObject> roots = new List<GameObject>();
    private readonly List<Action> restore = new List<Action>();
    private readonly PlayerControllerB player;

    public BiasedFeaturesTests()
    {
        Game.Start();
        player = Make<PlayerControllerB>("Player");
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.gameplayCamera = Make<Camera>("Camera", player.transform);
        // The camera sits 1.5 m up, the height the door and scrap are placed at further down.
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        player.playerModelArmsMetarig = Make<Transform>("Arms", player.transform);
        player.localArmsRotationTarget = Make<Transform>("ArmsTarget", player.gameplayCamera.transform);
        // The item holder hangs under the arms rig, the layout the held-item-lag log line reports.
        player.localItemHolder = Make<Transform>("ItemHolder", player.playerModelArmsMetarig);
        Make<GameNetworkManager>("GameNetworkManager").localPlayerController = player;
        Make<StartOfRound>("StartOfRound").localPlayerController = player;
    }

    public void Dispose()
    {
        // Newest first, so when one entry was set twice the oldest saved value is written last;
        // worked: x→y then y→z is undone z→y, then y→x.
        foreach (var undo in Enumerable.Reverse(restore)) undo();
        foreach (var root in roots) UnityEngine.Object.DestroyImmediate(root);
        Game.Frames(1);
    }

    /// <summary>
    /// global:: is needed because the namespace and the class are both named BiasedFeatures.
    /// </summary>
    private static BiasedConfig Settings => global::BiasedFeatures.BiasedFeatures.Settings;

    private static ConfigFile Config => Chainloader.PluginInfos[Guid].Instance.Config;

    private T Make<T>(string name, Transform parent = null) where T : Component
    {
        // Every GameObject already has a Transform and cannot take a second one, so none is
        // requested and GetComponent returns the built-in one.
        var go = new GameObject(name, typeof(T) == typeof(Transform) ? Type.EmptyTypes : new[] { typeof(T) });
        if (parent == null) roots.Add(go);
        else go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }

    private void Set<T>(string section, string key, T value)
    {
        // T must be the entry's own type (float for the flashlight settings, string for the
        // clock); any other type makes the cast throw.
        var entry = (ConfigEntry<T>)Config[section, key];
        var before = entry.Value;
        restore.Add(() => entry.Value = before);
        entry.Value = value;
    }

    private T Item<T>(string name) where T : GrabbableObject
    {
        var item = Make<T>(name);
        // Each item gets its own Item asset carrying the given name, which the infinite-battery
        // list is matched against.
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        return item;
    }

    private T Hold<T>(string name) where T : GrabbableObject
    {
        var item = Item<T>(name);
        item.isHeld = true;
        item.playerHeldBy = player;
        // Both the server-held item and slot 0 point at the item, so it counts as in hand.
        player.currentlyHeldObjectServer = player.ItemSlots[0] = item;
        return item;
    }

    private HUDManager Hud()
    {
        var hud = Make<HUDManager>("HUDManager");
        hud.clockNumber = Make<TextMeshProUGUI>("Clock", hud.transform);
        return hud;
    }

    [Fact]
    public void StartLoadsThePluginAndItsNineRunners()
    {
        Assert.True(Game.Logged("galvaNo.BiasedFeatures v1.1.2 has loaded!"));
        // FindObjectsOfType with true also finds inactive objects, so a runner is found even if
        // its object is disabled.
        var names = new[] { "HolsteredFlashlightLag", "PlayerBodies", "ModelReplacementHands", "FlavorfulGraphics", "ProximityLighting", "LightSources", "RandomEvents", "Spectate", "Optimizations" };
        Assert.All(names, n => Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameObject>(true), g => g.name == "BiasedFeatures." + n));
    }

    // A. Held item lag and flashlight instability.

    [Fact]
    public void HeldItemTrailsTheTurningCamera()
    {
        // With instability and sway at zero only the delay acts, so any gap comes from lag alone.
        Set("Flashlight Tweaks", "MovementInstability", 0f);
        Set("Flashlight Tweaks", "IdleSway", 0f);
        Hold<FlashlightItem>("Flashlight");
        Game.Frames(2);
        player.localArmsRotationTarget.rotation = Quaternion.Euler(0f, 20f, 0f);
        Game.Frames(5);
        float behind = Quaternion.Angle(player.playerModelArmsMetarig.rotation, player.localArmsRotationTarget.rotation);
        // After 5 frames the arms have started to turn but have not reached the 20° target.
        Assert.InRange(behind, 1f, 19.9f);
        Assert.True(Game.Logged("Held item lag: item holder is under the arms rig"));
    }

    [Fact]
    public void ZeroSettingsLeaveTheArmsAlone()
    {
        Set("Flashlight Tweaks", "DelayStrength", 0f);
        Set("Flashlight Tweaks", "MovementInstability", 0f);
        Set("Flashlight Tweaks", "IdleSway", 0f);
        Hold<FlashlightItem>("Flashlight");
        Game.Frames(30);
        player.localArmsRotationTarget.rotation = Quaternion.Euler(0f, 20f, 0f);
        Game.Frames(5);
        // With every setting at zero the arms stay within 0.2° of their start even though the
        // target turned 20°.
        Assert.InRange(Quaternion.Angle(player.playerModelArmsMetarig.rotation, Quaternion.identity), 0f, 0.2f);
    }

    [Fact]
    public void HeldFlashlightSwaysWhenIdleAndFollowsFootsteps()
    {
        Set("Flashlight Tweaks", "DelayStrength", 0f);
        Set("Flashlight Tweaks", "IdleSway", 1f);
        Hold<FlashlightItem>("Flashlight");
        // Only idle sway is on; after 60 frames the arms stand off the target.
        Game.Frames(60);
        Assert.True(Quaternion.Angle(player.playerModelArmsMetarig.rotation, player.localArmsRotationTarget.rotation) > 0.01f);
        player.PlayFootstepLocal();
        Assert.True(Game.Logged("Flashlight instability: receiving footstep events."));
    }

    [Fact]
    public void OtherHeldItemsDoNotSway()
    {
        Set("Flashlight Tweaks", "DelayStrength", 0f);
        Set("Flashlight Tweaks", "IdleSway", 1f);
        // A plain GrabbableObject gets no sway, so only the flashlight is affected.
        Hold<GrabbableObject>("Shovel");
        Game.Frames(60);
        Assert.InRange(Quaternion.Angle(player.playerModelArmsMetarig.rotation, Quaternion.identity), 0f, 0.2f);
    }

    // B. The put-away flashlight's beam.

    [Fact]
    public void PutAwayBeamIsCentredOrLeftAtTheGamesPosition()
    {
        Set("Flashlight Tweaks", "DelayStrength", 0f);
        Set("Flashlight Tweaks", "MovementInstability", 0f);
        Set("Flashlight Tweaks", "IdleSway", 0f);
        var camera = player.gameplayCamera.transform;
        player.helmetLight = Make<Light>("HelmetLight", camera);
        // The light starts 0.2 m to the right of the camera.
        player.helmetLight.transform.localPosition = new Vector3(0.2f, -0.1f, 0.1f);
        Game.Frames(90);
        // By default the beam is centred on the camera, x ≈ 0.
        Assert.Equal(0f, camera.InverseTransformPoint(player.helmetLight.transform.position).x, 1);
        Set("Flashlight Tweaks", "BeamPosition", 0.65f);
        Game.Frames(90);
        // With BeamPosition 0.65 the light is back at the game's own 0.2 m.
        Assert.Equal(0.2f, camera.InverseTransformPoint(player.helmetLight.transform.position).x, 2);
    }

    // C. Nocturnal: the ship stays past midnight; a late vote is overtime; the clock counts on.

    [Fact]
    public void ShipStaysPastMidnightAndALateVoteGivesOvertime()
    {
        // Hosting is needed for the round to send the ship off.
        Game.Host();
        var hud = Hud();
        var round = StartOfRound.Instance;
        var time = Make<TimeOfDay>("TimeOfDay");
        time.totalTime = time.globalTime = time.globalTimeAtEndOfDay = 9f;
        // Just short of midnight, yet the ship stays and the leaving-soon dialogue is dropped.
        time.normalizedTimeOfDay = 0.999f;
        Game.Frames(3);
        Assert.False(round.shipIsLeaving);
        hud.ReadDialogue(time.shipLeavingSoonDialogue);
        Assert.Null(hud.currentDialogue);

        // A vote after midnight does not send the ship off at once; it leaves later, after
        // overtime.
        time.SetShipLeaveEarlyClientRpc(1.01f, 1);
        Game.Frames(3);
        Assert.False(round.shipIsLeaving);
        hud.SetClock(1f, 18f, false);
        // The clock keeps counting into the small hours instead of stopping at 12:00.
        Assert.Matches(@"^12:0[1-9] AM$", hud.clockNumber.text);
        Game.Until(() => round.shipIsLeaving, 5, "the ship leaving after overtime");
        // Ends the departure so the round's state does not carry into later tests.
        round.ShipHasLeft();
    }

    [Fact]
    public void WithoutNocturnalTheShipLeavesAtMidnightAndTheClockStops()
    {
        Game.Host();
        Set("Nocturnal", "Enabled", false);
        var hud = Hud();
        var time = Make<TimeOfDay>("TimeOfDay");
        time.normalizedTimeOfDay = 0.999f;
        Game.Frames(2);
        Assert.True(StartOfRound.Instance.shipIsLeaving);
        // With Nocturnal off the time is held at 12:00 AM even for 1.25.
        Assert.Equal("12:00 AM", hud.GetClockTimeFormatted(1.25f, 18f, false));
    }

    [Fact]
    public void ClockAfterMidnightIsFormattedAsAM()
    {
        var hud = Hud();
        // The day runs 18 h from 6 AM: 1.03125 × 18 = 18.5625 h, which gives 12:33 AM; 1.25 × 18 =
        // 22.5 h gives 4:30 AM; 0.5 × 18 = 9 h gives 3 PM.
        Assert.Equal("12:33 AM", hud.GetClockTimeFormatted(1.03125f, 18f, false));
        Assert.Equal("4:30\nAM", hud.GetClockTimeFormatted(1.25f, 18f, true));
        Assert.Equal("3:00 PM", hud.GetClockTimeFormatted(0.5f, 18f, false));
    }

    // D. The clock stays hidden until a time of day.

    [Theory]
    [InlineData("10:00pm", 0.5f, false)]
    [InlineData("10:00pm", 0.95f, true)]
    [InlineData("22:00", 0.95f, true)]
    [InlineData("10 p.m.", 0.85f, false)]
    [InlineData("2am", 0.95f, false)]
    [InlineData("", 0.95f, false)]
    [InlineData("Always Show", 0.1f, true)]
    public void ClockIsHiddenUntilTheConfiguredTime(string setting, float dayPart, bool shown)
    {
        // Worked: 0.95 × 18 h = 17.1 h, which is 11:06 PM, past 10 PM but before 2 AM; 0.85 gives
        // 9:18 PM, still before 10 PM.
        Set("Nocturnal", "ClockHiddenUntil", setting);
        var hud = Hud();
        Make<TimeOfDay>("TimeOfDay").normalizedTimeOfDay = dayPart;
        hud.SetClockVisible(true);
        Assert.Equal(shown, hud.clockVisible);
    }

    [Fact]
    public void UnreadableClockTimeWarnsAndClockShowsWithoutNocturnal()
    {
        // An unreadable time is reported in the log and the clock is shown rather than hidden.
        Set("Nocturnal", "ClockHiddenUntil", "teatime");
        var hud = Hud();
        Make<TimeOfDay>("TimeOfDay").normalizedTimeOfDay = 0.1f;
        hud.SetClockVisible(true);
        Assert.True(hud.clockVisible);
        Assert.True(Game.Logged("Nocturnal: can't read ClockHiddenUntil 'teatime'"));
        Set("Nocturnal", "ClockHiddenUntil", "");
        Set("Nocturnal", "Enabled", false);
        hud.SetClockVisible(true);
        Assert.True(hud.clockVisible);
    }

    // E. HotbarPlus energy bars for items without a battery.

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void EnergyBarsShowForSprayPaintAndShotgun(bool enabled, bool hotbarPlusDisabled, bool shown)
    {
        Set("FlipMods Tweaks", "ExtraEnergyBars", enabled);
        HotbarPlus.Plugin.disableEnergyBars.Value = hotbarPlusDisabled;
        // HotbarPlus's own setting is static, so it gets its own undo.
        restore.Add(() => HotbarPlus.Plugin.disableEnergyBars.Value = false);
        var hud = Hud();
        hud.itemSlotIconFrames = new[] { Make<Image>("Slot0", hud.transform), Make<Image>("Slot1", hud.transform) };
        var spray = Item<SprayPaintItem>("Spray paint");
        spray.sprayCanTank = 0.4f;
        var shotgun = Item<ShotgunItem>("Shotgun");
        shotgun.shellsLoaded = 1;
        // Spray paint with a 0.4 tank and a shotgun with one shell sit in slots 0 and 1.
        player.ItemSlots = new GrabbableObject[] { spray, shotgun, null, null };
        Game.Frames(3);
        var bars = hud.itemSlotIconFrames.Select(f => f.transform.Find("EnergyBar")).ToArray();
        // Each slot frame gets an "EnergyBar" child, shown only when the tweak is on and
        // HotbarPlus's bars are not disabled.
        Assert.All(bars, b => Assert.Equal(shown, b.gameObject.activeSelf));
        if (shown)
        {
            Assert.Equal(0.4f, bars[0].GetComponent<Slider>().value, 3);
            // One loaded shell reads as 0.5.
            Assert.Equal(0.5f, bars[1].GetComponent<Slider>().value, 3);
        }
    }

    // F. Reserved-slot focus by priority.

    [Theory]
    [InlineData("Highest", -1, 5)]
    [InlineData("Lowest", -1, 6)]
    [InlineData("Highest", 4, 4)]
    public void ReservedFocusPicksTheFilledSlotOfHighestOrLowestPriority(string selection, int forceSlot, int focused)
    {
        Set("FlipMods Tweaks", "PrioritySelection", selection);
        Assert.True(Game.Logged("FlipMods Tweaks: PrioritySelection applied."));
        ReservedItemSlotCore.Patches.HUDPatcher.hasReservedItemSlotsAndEnabled = true;
        // The three unlocked priorities line up with slots 4, 5 and 6, starting at
        // reservedHotbarStartIndex 4.
        SessionManager.unlockedReservedItemSlots = new[] { 10, 20, 5 }.Select(p => new ReservedItemSlotData { slotPriority = p }).ToList();
        var items = new GrabbableObject[7];
        // Slot 4 is empty; slot 5 (priority 20) and slot 6 (priority 5) hold items, so Highest
        // picks 5, Lowest picks 6 and a forced slot 4 is taken as given.
        items[5] = Make<GrabbableObject>("Key");
        items[6] = Make<GrabbableObject>("Flashlight");
        ReservedPlayerData.localPlayerData = new ReservedPlayerData { itemSlots = items, reservedHotbarStartIndex = 4 };
        ReservedHotbarManager.FocusReservedHotbarSlots(true, forceSlot);
        Assert.Equal(focused, ReservedHotbarManager.focusedSlot);
        // The player data is static, so it is cleared for later tests.
        ReservedPlayerData.localPlayerData = null;
    }

    // G. Infinite battery for named items.

    [Theory]
    [InlineData("Flashlight, Boombox", "Flashlight", true)]
    [InlineData("Flashlight, Boombox", " Boombox ", true)]
    [InlineData("Flashlight, Boombox", "flashlight", false)]
    [InlineData(" Walkie-talkie ,, Radar", "Walkie-talkie", true)]
    [InlineData("Flashlight, Boombox", "Walkie-talkie", false)]
    public void NamedItemsNeverRunDown(string items, string itemName, bool kept)
    {
        Set("Infinite Battery", "Items", items);
        // Names are split at commas and trimmed, with empty entries skipped, but case still
        // matters, so "flashlight" does not match.
        var item = Item<FlashlightItem>(itemName);
        item.itemProperties.requiresBattery = true;
        item.insertedBattery = new Battery(true, 0.2f);
        Game.Frames(2);
        // A listed item is refilled to full and no longer empty; any other keeps 0.2 and stays
        // empty.
        Assert.Equal(kept ? 1f : 0.2f, item.insertedBattery.charge);
        Assert.Equal(!kept, item.insertedBattery.empty);
    }

    // H. A key locks a closed door.

    private DoorLock Door(bool open)
    {
        var door = Make<NetworkObject>("Door").gameObject;
        door.layer = 9;
        // Two metres ahead at camera height, right where the held key points.
        door.transform.position = new Vector3(0f, 1.5f, 2f);
        door.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.2f);
        door.AddComponent<NavMeshObstacle>();
        // boolValue is the door's open state.
        door.AddComponent<AnimatedObjectTrigger>().boolValue = open;
        var doorLock = door.AddComponent<DoorLock>();
        doorLock.doorTrigger = Make<InteractTrigger>("Trigger", door.transform);
        doorLock.doorLockSFX = door.AddComponent<AudioSource>();
        doorLock.unlockSFX = new AudioClip { name = "unlock" };
        doorLock.lockPickerPosition = Make<Transform>("Pick1", door.transform);
        doorLock.lockPickerPosition2 = Make<Transform>("Pick2", door.transform);
        door.GetComponent<NetworkObject>().Spawn();
        return doorLock;
    }

    private KeyItem Key()
    {
        var key = Hold<KeyItem>("Key");
        var net = key.gameObject.AddComponent<NetworkObject>();
        // Owned by the local client so using the key is handled on this machine.
        net.OwnerClientId = NetworkManager.Singleton.LocalClientId;
        net.Spawn();
        return key;
    }

    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void KeyLocksAClosedDoorAndIsUsedUp(bool doorOpen, bool buttonDown, bool locked)
    {
        Game.Host();
        var door = Door(doorOpen);
        var key = Key();
        key.ItemActivate(true, buttonDown);
        Game.Frames(2);
        // Only a closed door with the button pressed gets locked, playing one sound.
        Assert.Equal(locked, door.isLocked);
        Assert.Equal(locked ? 1 : 0, door.doorLockSFX.oneShots.Count);
        // A used-up key is destroyed, and Unity's equality then reports it as null.
        Assert.Equal(locked, key == null);
    }

    [Fact]
    public void ClientKeyAsksTheHostToLockAndIsUsedUp()
    {
        using var host = new Example(false, Game.FreePort());
        // As a client the key is used up at once, while this copy of the door does not change
        // within two frames.
        Game.Join(host);
        var door = Door(false);
        var key = Key();
        key.ItemActivate(true, true);
        Game.Frames(2);
        Assert.True(key == null);
        Assert.False(door.isLocked);
        Game.Leave();
    }

    // I. A circle marks one unscanned scrap in range and sight.

    [Theory]
    [InlineData(8f, false, true)]
    [InlineData(8f, true, false)]
    [InlineData(3f, false, false)]
    [InlineData(0f, false, false)]
    public void ScanMarksNearbyVisibleScrap(float range, bool wall, bool marked)
    {
        Set("Simple Scan Nodes", "AutoScrapNodeRange", range);
        var hud = Hud();
        hud.playerScreenRectTransform = Make<RectTransform>("PlayerScreen", hud.transform);
        var element = Make<Image>("ScanElement");
        element.gameObject.AddComponent<RectTransform>();
        element.sprite = Sprite.Create(new Texture2D(64, 64) { name = "scanCircle2" }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        hud.scanElements = new[] { (RectTransform)element.transform };
        var scrap = Make<ScanNodeProperties>("Scrap");
        scrap.nodeType = 2;
        scrap.gameObject.layer = 22;
        // The scrap lies 4 m in front of the camera; the wall, when present, stands at 2 m on
        // layer 8 between them.
        scrap.transform.position = new Vector3(0f, 1.5f, 4f);
        scrap.gameObject.AddComponent<SphereCollider>().isTrigger = true;
        if (wall)
        {
            var block = Make<BoxCollider>("Wall");
            block.gameObject.layer = 8;
            block.transform.position = new Vector3(0f, 1.5f, 2f);
            block.size = new Vector3(4f, 4f, 0.2f);
        }
        // A search for the circle's sprite that failed in an earlier test waits 5 s before the next.
        Game.Frames(6, 1f);

        // Pressing and releasing the scan action starts a scan like a player would.
        var scan = InputSystem.actions.FindAction("PingScan");
        scan.Press();
        scan.Release();
        Game.Frames(10);
        var marker = UnityEngine.Object.FindObjectsOfType<Image>(true).FirstOrDefault(i => i.name == "BiasedFeatures_ScanCircle");
        // Worked: range 8 reaches the scrap at 4 m unless the wall blocks it; range 3 falls short;
        // range 0 marks nothing.
        Assert.Equal(marked, marker != null && marker.gameObject.activeSelf && marker.color.a > 0f);
        // Hides the scan elements so none are left for later tests.
        hud.DisableAllScanElements();
    }

    // P. Selectable interiors.

    [Fact]
    public void SelectedInteriorIsForcedAndTheOptionsGrow()
    {
        var rounds = Make<RoundManager>("RoundManager");
        rounds.dungeonFlowTypes = new[] { "Level1Flow", "Level2Flow", "CustomFlow" }
            .Select(n => new IndoorMapType { dungeonFlow = Flow(n) }).ToArray();
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        // The level keeps its own flow list, which a forced choice must leave untouched.
        var own = level.dungeonFlowTypes = new[] { new IntWithRarity(0, 100), new IntWithRarity(1, 50) };
        rounds.currentLevel = level;
        Game.Frames(1);
        // After one frame the config file lists the options, the two game flows under their
        // display names followed by the custom flow's asset name.
        Assert.Contains("Generated, Facility, Haunted Mansion, CustomFlow", File.ReadAllText(Config.ConfigFilePath));

        Set("Selectable Interiors", "SelectNextInterior", "CustomFlow");
        rounds.GenerateNewFloor();
        // CustomFlow is index 2 in the round manager's list.
        Assert.Equal(2, rounds.currentDungeonType);
        Assert.Same(own, level.dungeonFlowTypes);

        Set("Selectable Interiors", "SelectNextInterior", "Generated");
        rounds.GenerateNewFloor();
        Assert.Equal(0, rounds.currentDungeonType);

        static DungeonFlow Flow(string name)
        {
            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = name;
            return flow;
        }
    }

    // Z. Config synced from the host, and reloaded from disk.

    [Fact]
    public void JoiningPlayerGetsTheHostsSettingsAndHisOwnBackOnLeaving()
    {
        using var host = new Example(false, Game.FreePort(), (Guid + ".cfg", "[Simple Scan Nodes]\nAutoScrapNodeRange = 3\n"));
        Game.Join(host);
        // While joined the value comes from the host's file, 3, while the local value stays 8.
        Game.Until(() => Settings.AutoScrapNodeRange.Value == 3f, what: "the host's value");
        Assert.Equal(8f, Settings.AutoScrapNodeRange.LocalValue);
        Game.Leave();
        Game.Frames(2);
        // After leaving, the local 8 is in effect again.
        Assert.Equal(8f, Settings.AutoScrapNodeRange.Value);
    }

    [Fact]
    public void ConfigFileEditedOnDiskIsReloadedAfterTheWritesStop()
    {
        restore.Add(() => Settings.AutoScrapNodeRange.LocalValue = 8f);
        var path = Config.ConfigFilePath;
        // Writes 5 into the file on disk, outside the plugin.
        File.WriteAllText(path, File.ReadAllText(path).Replace("AutoScrapNodeRange = 8", "AutoScrapNodeRange = 5"));
        Game.Frames(1);
        // One frame later the old value still holds, because the reload waits for writes to stop.
        Assert.Equal(8f, Settings.AutoScrapNodeRange.Value);
        Game.Until(() => Settings.AutoScrapNodeRange.Value == 5f, 5, "the reload");
        Assert.True(Game.Logged("Config file changed on disk, reloading..."));
    }
}
