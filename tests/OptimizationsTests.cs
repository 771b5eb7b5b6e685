/*
 * Checks two behaviours of the plugin's Optimizations section, driven only through its config
 * entries and simulated frames. The first behaviour shortens shadow fade distances above a cap,
 * sparing lights near the main entrance, directional lights and lights already shorter, and
 * restores them when the section is turned off. The second logs a description of the render setup
 * on a timer. Each test first gives the local player a camera drawing into a render texture, then
 * builds lights with ShadowLight and lets Recap judge them.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Tests;

/// <summary>The shadow-distance cap and the render-setup log.</summary>
public class OptimizationsTests : BiasedScene
{
    /// <summary>The local player drawing into a render texture, as the game's camera does.</summary>
    private void PlayerView()
    {
        // The 860x520 size and the name 'PlayerView' are what the third test expects the setup
        // description to report for this camera.
        Player("Local", Vector3.zero, local: true).gameplayCamera.targetTexture = new RenderTexture(860, 520, 24) { name = "PlayerView" };
    }

    /// <summary>
    /// Adds a light with Hard shadows and an HDRP data component holding the given fade distance.
    /// It defaults to a point light, and the directional case covers lights the cap must leave
    /// alone.
    /// </summary>
    private HDAdditionalLightData ShadowLight(Vector3 position, float fadeDistance, LightType type = LightType.Point)
    {
        var light = Add("Lamp", position).AddComponent<Light>();
        light.type = type;
        light.shadows = LightShadows.Hard;
        var data = light.gameObject.AddComponent<HDAdditionalLightData>();
        data.shadowFadeDistance = fadeDistance;
        return data;
    }

    /// <summary>Turns the cap off and on again, so the lights just made are judged at once.</summary>
    private void Recap()
    {
        Set("Optimizations", "Enabled", false);
        // Forty frames on each side give the plugin time to see each change before the next step
        // or assertion.
        Game.Frames(40);
        Set("Optimizations", "Enabled", true);
        Game.Frames(40);
    }

    [Fact]
    public void ShadowDistanceIsCappedAwayFromTheEntranceAndRestoredWhenOff()
    {
        // The setup description is switched off here, so only the cap is exercised in this test.
        Set("Optimizations", "LogSetup", false);
        PlayerView();
        Add("MainEntrance", new Vector3(100f, 0f, 0f)).AddComponent<EntranceTeleport>();
        var far = ShadowLight(new Vector3(0f, 0f, 50f), 100f);
        var nearEntrance = ShadowLight(new Vector3(110f, 0f, 0f), 100f);
        // The entrance is looked for again at most every five seconds.
        Game.Frames(5, 1f);
        // Recap runs after the five-second wait, so the entrance is already known when lights are
        // judged. far sits 50 m from the origin and 50 m from the entrance at x=100, while
        // nearEntrance is only 10 m from the entrance and keeps its 100.
        Recap();
        Assert.Equal(20f, far.shadowFadeDistance);
        Assert.Equal(100f, nearEntrance.shadowFadeDistance);
        Assert.True(Game.Logged("Optimizations: lights draw shadows up to 20 m from the camera at most; "));

        // Turning the section off must give back the 100 that the cap had replaced.
        Set("Optimizations", "Enabled", false);
        Game.Frames(40);
        Assert.Equal(100f, far.shadowFadeDistance);
    }

    [Fact]
    public void NewCapStartsFromTheGamesDistanceAndSparesShorterAndDirectionalLights()
    {
        Set("Optimizations", "LogSetup", false);
        PlayerView();
        var far = ShadowLight(new Vector3(0f, 0f, 50f), 100f);
        var shorter = ShadowLight(new Vector3(0f, 0f, 60f), 5f);
        var sun = ShadowLight(new Vector3(0f, 50f, 0f), 100f, LightType.Directional);
        Recap();
        Assert.Equal(20f, far.shadowFadeDistance);

        // Raising the cap to 50 gives far 50, not 20, so a new cap is worked out from the game's
        // 100 and not from the last capped value.
        Set("Optimizations", "ShadowDistance", 50f);
        Game.Frames(40);
        Assert.Equal(50f, far.shadowFadeDistance);
        // shorter keeps 5 because it is already under the cap, and the directional sun keeps 100
        // whatever the cap.
        Assert.Equal(5f, shorter.shadowFadeDistance);
        Assert.Equal(100f, sun.shadowFadeDistance);
    }

    /// <summary>
    /// Counts one description per log line carrying this prefix.
    /// </summary>
    private static int Descriptions() => Game.Log.Count(l => l.Contains("Optimizations setup: cameras drawing: "));

    [Fact]
    public void RenderSetupIsDescribedAtMostSixTimesTwoMinutesApart()
    {
        PlayerView();
        ShadowLight(new Vector3(0f, 0f, 50f), 100f);
        Model("Crate", new Vector3(0f, 0f, 5f));
        Game.Until(() => Descriptions() > 0, what: "the setup description");
        int first = Descriptions();
        Assert.True(Game.Logged("point and spot lights cast shadows, out to a distance of "));
        Assert.True(Game.Logged("renderers on of ") && Game.Logged("camera 'Eyes' draws to 'PlayerView' 860x520"));

        // After 100 simulated seconds no second description has appeared, and by 130 seconds
        // exactly one more has. The gap therefore falls between 100 and 130 seconds.
        Game.Frames(100, 1f);
        Assert.Equal(first, Descriptions());
        Game.Frames(30, 1f);
        Assert.Equal(first + 1, Descriptions());
        // 800 more seconds would leave room for several more descriptions, yet the total stops at
        // six.
        Game.Frames(800, 1f);
        Assert.Equal(6, Descriptions());
    }
}
