/*
 * Tests the plugin's darkness setting, interior-light flicker and steam-valve bursts by building
 * scenes on BiasedScene and stepping frames. Darkness gives the local player a night-vision light
 * and the active camera HDRP data, and Indirect finds the plugin's volume by name to read its
 * indirect-lighting override. Interior builds eleven fixtures with breaker animators around a main
 * entrance, and Dimmed samples them frame by frame for lights whose dimmer falls below 1. Valve
 * sets the time of day and places a valve that can burst only through the plugin's proximity
 * event.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Tests;

/// <summary>Darkness inside, flickering interior lights and bursting steam valves.</summary>
public class WorldEffectsTests : BiasedScene
{
    private (Light NightVision, HDAdditionalCameraData Camera) Darkness(GameNetcodeStuff.PlayerControllerB local)
    {
        local.nightVision = Add("NightVision", Vector3.zero, local.transform).AddComponent<Light>();
        local.nightVision.intensity = 2f;
        return (local.nightVision, Round.activeCamera.gameObject.AddComponent<HDAdditionalCameraData>());
    }

    private static IndirectLightingController Indirect(out Volume volume)
    {
        // Single throws if the named volume is missing or appears twice, so this also checks that
        // exactly one exists.
        volume = Object.FindObjectsOfType<Volume>().Single(v => v.name == "BiasedFeatures.ProximityLighting.Volume");
        Assert.True(volume.sharedProfile.TryGet(out IndirectLightingController indirect));
        return indirect;
    }

    [Fact]
    public void PartialDarknessDimsNightVisionAndHalvesIndirectLightInside()
    {
        var local = Player("Local", Vector3.zero, local: true);
        var (nightVision, camera) = Darkness(local);
        local.isInsideFactory = true;
        Game.Frames(40);
        // Partial darkness inside lowers the night vision from 2 to 0.6, compared to three
        // decimals.
        Assert.Equal(0.6f, nightVision.intensity, 3);
        var indirect = Indirect(out var volume);
        Assert.Equal(0.5f, indirect.indirectDiffuseLightingMultiplier.value, 3);
        Assert.Equal(31, volume.gameObject.layer);
        // 1 << 31 sets the int's sign bit, so the expected mask is negative but still means layers
        // 0 and 31.
        Assert.Equal(1 | 1 << 31, camera.volumeLayerMask.value);

        Set("Proximity Lighting", "Darkness", "Off");
        Game.Frames(2);
        Assert.Equal(2f, nightVision.intensity);
        // A destroyed Unity object compares as false, so turning darkness off removes the volume
        // as well as restoring the light and mask.
        Assert.False(volume);
        Assert.Equal(1, camera.volumeLayerMask.value);
    }

    [Fact]
    public void FullDarknessTakesNightVisionAwayAndIndirectLightOnlyInside()
    {
        // Full darkness is set before the player exists.
        Set("Proximity Lighting", "Darkness", "Full");
        var local = Player("Local", Vector3.zero, local: true);
        var (nightVision, _) = Darkness(local);
        Game.Frames(40);
        Assert.Equal(0f, nightVision.intensity);
        // Outside, the multiplier stays at 1, and the check after entering expects 0.
        Assert.Equal(1f, Indirect(out _).indirectDiffuseLightingMultiplier.value);

        local.isInsideFactory = true;
        Game.Frames(40);
        Assert.Equal(0f, Indirect(out _).indirectDiffuseLightingMultiplier.value);
    }

    /// <summary>
    /// A generated interior: the main entrance at the origin, one fixture 20 m from it, and ten
    /// fixtures 30 m apart from 50 m on, each in a tile of its own behind a power switch.
    /// </summary>
    private List<(Light Light, HDAdditionalLightData Data, Animator Switch)> Interior(int seed)
    {
        // The seed decides which fixtures flicker, and the next test relies on re-reading it.
        Round.randomMapSeed = seed;
        Add("RoundManager").AddComponent<RoundManager>().dungeonCompletedGenerating = true;
        Add("TimeOfDay").AddComponent<TimeOfDay>();
        Add("MainEntrance").AddComponent<EntranceTeleport>();
        var breaker = new RuntimeAnimatorController
        {
            parameters = new[] { new AnimatorControllerParameter { name = "on", type = AnimatorControllerParameterType.Bool, defaultBool = true } },
        };
        var fixtures = new List<(Light, HDAdditionalLightData, Animator)>();
        // Fixture x positions are 20, then 50, 80 and so on up to 320, which makes eleven
        // fixtures. fixtures[0] is the one 20 m from the entrance.
        foreach (float x in new[] { 20f }.Concat(Enumerable.Range(0, 10).Select(i => 50f + 30f * i)))
        {
            var tile = Add("Tile", new Vector3(x, 0f, 0f)).AddComponent<Tile>();
            var lamp = Add("Lamp", tile.transform.position + Vector3.up * 3f, tile.transform).AddComponent<Animator>();
            // Every lamp shares one controller whose "on" flag starts true, so the breaker is on
            // until a test clears it.
            lamp.runtimeAnimatorController = breaker;
            var light = Add("Bulb", lamp.transform.position, lamp.transform).AddComponent<Light>();
            fixtures.Add((light, light.gameObject.AddComponent<HDAdditionalLightData>(), lamp));
        }
        return fixtures;
    }

    /// <summary>The fixtures that dim within the seconds given.</summary>
    private static HashSet<Light> Dimmed(List<(Light Light, HDAdditionalLightData Data, Animator Switch)> fixtures, float seconds)
    {
        var dimmed = new HashSet<Light>();
        // Frames are counted as sixty per second, so 32 seconds means 1920 single-frame steps. Any
        // fixture seen dimmed once stays in the set.
        for (int frame = 0; frame < seconds * 60f; frame++)
        {
            Game.Frames(1);
            foreach (var (light, data, _) in fixtures)
                if (data.lightDimmer < 1f) dimmed.Add(light);
        }
        return dimmed;
    }

    [Fact]
    public void TwelvePercentOfTheInteriorFixturesFlickerAwayFromTheEntrance()
    {
        var fixtures = Interior(1234);
        var dimmed = Dimmed(fixtures, 32f);
        // With seed 1234, exactly two fixtures dim, and the one 20 m from the entrance is never
        // among them.
        Assert.Equal(2, dimmed.Count);
        Assert.DoesNotContain(fixtures[0].Light, dimmed);
    }

    [Fact]
    public void TheSameSeedDrawsTheSameFixturesForEveryPlayer()
    {
        var fixtures = Interior(1234);
        var first = Dimmed(fixtures, 32f);
        // Another player's game: the level is read again from scratch with the same seed.
        Set("Light Sources", "Flicker Interior Lights", false);
        Game.Frames(1);
        Set("Light Sources", "Flicker Interior Lights", true);
        // A longer 40-second sample must still give exactly the set found the first time.
        Assert.Equal(first, Dimmed(fixtures, 40f));

        Set("Light Sources", "Flicker Interior Lights", false);
        Game.Frames(1);
        // The seed changes while flicker is off, so re-reading the level draws a different set.
        Round.randomMapSeed = 99;
        Set("Light Sources", "Flicker Interior Lights", true);
        Assert.NotEqual(first, Dimmed(fixtures, 40f));
    }

    [Fact]
    public void NoFixtureFlickersWhileTheBreakerIsOff()
    {
        var fixtures = Interior(1234);
        // Clearing "on" on every lamp models the breaker being off.
        foreach (var (_, _, lamp) in fixtures) lamp.SetBool("on", false);
        Assert.Empty(Dimmed(fixtures, 32f));
    }

    private SteamValveHazard Valve(GameNetcodeStuff.PlayerControllerB player, float normalizedTime)
    {
        Add("TimeOfDay").AddComponent<TimeOfDay>().normalizedTimeOfDay = normalizedTime;
        player.isInsideFactory = true;
        var valve = Add("SteamValve", new Vector3(0f, 1f, 0f)).AddComponent<SteamValveHazard>();
        // Past the end of the day, so the valve bursts only through the event.
        valve.valveCrackTime = 2f;
        valve.valveBurstTime = 2f;
        return valve;
    }

    [Fact]
    public void SteamValveBurstsWhenAPlayerComesNearAtMidnight()
    {
        var player = Player("Walker", new Vector3(0f, 0f, 10f), local: true);
        var valve = Valve(player, 1f);
        // At 10 m the valve holds for 400 frames, and stepping to 1 m makes it burst. The log
        // names the 2 m range and a chance of 100 at time 1.
        Game.Frames(400);
        Assert.False(valve.hasBurst);

        player.transform.position = new Vector3(0f, 0f, 1f);
        Game.Until(() => valve.hasBurst, what: "the valve's burst");
        Assert.True(Game.Logged("Random Events: a steam valve burst as Walker came within 2 m of it (chance 100"));
    }

    [Fact]
    public void SteamValveChanceIsZeroAtNoonAndEachApproachRollsOnce()
    {
        var player = Player("Walker", new Vector3(0f, 0f, 1f), local: true);
        // 6/18 is the normalized time this test treats as noon, where the chance is zero.
        var valve = Valve(player, 6f / 18f);
        Game.Frames(400);
        Assert.False(valve.hasBurst);

        // Midnight now, but the approach has had its roll: only a new one counts.
        TimeOfDay.Instance.normalizedTimeOfDay = 1f;
        Game.Frames(30);
        Assert.False(valve.hasBurst);
        // Leaving to 5 m and coming back to 1 m counts as a new approach, which rolls at
        // midnight's chance and so bursts.
        player.transform.position = new Vector3(0f, 0f, 5f);
        Game.Frames(30);
        player.transform.position = new Vector3(0f, 0f, 1f);
        Game.Until(() => valve.hasBurst, what: "the valve's burst");
    }
}
