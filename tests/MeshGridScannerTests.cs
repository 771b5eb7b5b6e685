/*
 * Drives the scan input action through simulated frames and checks that two taps close together
 * start one grid and that a cooldown then holds the next. The checks use the game log, the drawn
 * materials, the HUD's one-shot sounds and a renderer's enabled flag. The constructor sets up a
 * local player, points the round camera at its view and gives the HUD an audio source, so each
 * test only adds what it scans.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests;

/// <summary>The Mesh Grid Scanner: a double press of the scan key draws the grid.</summary>
public class MeshGridScannerTests : BiasedScene
{
    /// <summary>
    /// Looked up once and shared by every test, so each Tap presses the same action.
    /// </summary>
    private static readonly InputAction Scan = InputSystem.actions.FindAction("PingScan");

    private readonly HUDManager hud;

    public MeshGridScannerTests()
    {
        var local = Player("Local", Vector3.zero, local: true);
        Round.activeCamera.transform.position = local.gameplayCamera.transform.position;
        hud = Add("HUD").AddComponent<HUDManager>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        // The cooldown of a grid from an earlier test has run out.
        Game.Frames(6, 1f);
    }

    /// <summary>
    /// A tap holds the action for two frames and runs one frame after release, so two taps in a row
    /// put their presses three frames apart.
    /// </summary>
    private static void Tap()
    {
        Scan.Press();
        Game.Frames(2);
        Scan.Release();
        Game.Frames(1);
    }

    /// <summary>
    /// Counts every matching line in the whole log, including lines from earlier tests, so tests
    /// compare against a count taken at their start.
    /// </summary>
    private static int GridsStarted() => Game.Log.Count(l => l.Contains("Mesh Grid Scanner: double-tap, grid started."));

    /// <summary>A thing with a scan node of the given type (1 danger, 2 scrap).</summary>
    private MeshRenderer Scanned(string name, Vector3 position, int nodeType)
    {
        var model = Model(name, position);
        var node = Add("ScanNode", position, model.transform);
        node.layer = 22;
        node.AddComponent<ScanNodeProperties>().nodeType = nodeType;
        node.AddComponent<SphereCollider>().isTrigger = true;
        return model;
    }

    /// <summary>
    /// True when any material drawn since the last clear has exactly this _Color; entries without a
    /// material are skipped.
    /// </summary>
    private static bool DrawnIn(Color color) =>
        Graphics.drawn.Any(d => d.Material != null && d.Material.GetColor("_Color") == color);

    [Fact]
    public void DoublePressDrawsTheGridColouringScrapAndDangersMaskingPlayersAndShipWithItsSound()
    {
        Scanned("Scrap", new Vector3(3f, 0f, 0f), 2).gameObject.AddComponent<GrabbableObject>();
        Scanned("Turret", new Vector3(0f, 0f, 4f), 1);
        var other = Player("Other", new Vector3(-3f, 0f, 0f));
        Model("Suit", other.transform.position, other.transform);
        Round.elevatorTransform = Add("Ship", new Vector3(0f, 0f, -10f)).transform;
        Model("Hull", Round.elevatorTransform.position, Round.elevatorTransform);
        hud.scanEffectAnimator = Add("ScanEffect", Vector3.zero, hud.transform).AddComponent<Animator>();
        var vanilla = Model("ScanSphere", Vector3.zero, hud.scanEffectAnimator.transform);
        // Emptied so the colour checks below see only what the grid draws.
        Graphics.drawn.Clear();
        int before = GridsStarted();

        Tap();
        Tap();
        Game.Frames(3);
        Assert.Equal(before + 1, GridsStarted());
        Assert.True(DrawnIn(new Color32(0x3C, 0xFF, 0x5A, 0xFF)));
        Assert.True(DrawnIn(new Color32(0xFF, 0x3B, 0x30, 0xFF)));
        Assert.True(DrawnIn(Color.black));
        // First throws when no drawn material has this colour, which fails the test.
        var screen = Graphics.drawn.Select(d => d.Material).First(m => m.GetColor("_Color") == new Color32(0x3F, 0xA9, 0xFF, 0xFF));
        Assert.Equal(1f, screen.GetFloat("_ShipMask"));
        Assert.True(screen.GetFloat("_HideCount") > 0f);
        Assert.Contains(hud.UIAudio.oneShots, s => s.Clip.name == "MeshGridScannerStart");
        Assert.False(vanilla.enabled);

        // The game's own scan visual is back once the grid has faded.
        Game.Frames(5, 1f);
        Assert.True(vanilla.enabled);
    }

    [Fact]
    public void OnlyTwoPressesWithinTheWindowStartTheGridAndTheCooldownHoldsTheNext()
    {
        int before = GridsStarted();
        Tap();
        // Eighteen frames put the second tap outside the double-press window, so no grid starts.
        Game.Frames(18);
        Tap();
        Assert.Equal(before, GridsStarted());

        // This tap comes three frames after the previous one, so these two form the double press.
        Tap();
        Assert.Equal(before + 1, GridsStarted());
        Game.Frames(30);
        // Thirty frames later the grid's cooldown still holds, so this pair starts nothing.
        Tap();
        Tap();
        Assert.Equal(before + 1, GridsStarted());

        Game.Frames(5, 1f);
        Tap();
        Tap();
        Assert.Equal(before + 2, GridsStarted());
    }
}
