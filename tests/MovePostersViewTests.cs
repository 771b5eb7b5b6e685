/*
 * Checks how the MovePosters plug-in shows a poster on a ship with a HUD: the stare overlay, the
 * video sound it raises, the control bar under the crosshair, the fullscreen view, terminal
 * storage and the body colour. Ship rebuilds the posters folder, builds a host ship and waits
 * until CustomPosters' four posters are new and poster 4 has its renderer. Face, AimAtBar, Press
 * and Seconds move the player and pass frames, while Overlay, HudAlpha and CrosshairColor read
 * back what the mod drew. Objects go into the static Scene list for Dispose, and shared settings a
 * test changes are put back at its end or in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using moveposters;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>
/// 003_moveposters' view of a poster, started by the loader stand-in: the stare, its sound, the
/// control bar, the fullscreen view, storage with the terminal, and the poster body's colour.
/// </summary>
public class MovePostersViewTests : IDisposable
{
    /// <summary>
    /// Key of the plug-in among those the loader started.
    /// </summary>
    private const string Guid = "galvaNo.MovePosters";
    /// <summary>
    /// Ship here never clears this list, so a test that builds two ships keeps both sets of objects
    /// until Dispose.
    /// </summary>
    private static readonly List<GameObject> Scene = new List<GameObject>();

    /// <summary>The scene goes with its test, so no HUD, player or shell of it is left for other tests.</summary>
    public void Dispose()
    {
        foreach (var go in Scene) if (go) UnityEngine.Object.DestroyImmediate(go);
        Scene.Clear();
        // Shells belong to the mod rather than to Scene, so they are removed through the other
        // test class.
        MovePostersTests.ClearShells();
        Game.Frames(1);
    }

    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

    /// <summary>
    /// Makes an object with extra component types; when T is one of them GetComponent returns it,
    /// so T is not added twice.
    /// </summary>
    private static T Add<T>(string name, params Type[] more) where T : Component
    {
        var go = new GameObject(name, more);
        Scene.Add(go);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// The ship with its HUD (a root canvas holding the player's screen and the HUD beside it),
    /// the player standing still with a visor, and CustomPosters' four posters (poster 4 a video),
    /// loaded from the given save (a new one when none is given).
    /// </summary>
    private static PlayerControllerB Ship(string save = null)
    {
        Game.Start();
        if (!Game.Network.IsServer) Game.Host();
        // Poster 4 and shell 4 of an earlier ship are kept so the wait can tell the new ones from
        // them.
        var (oldPoster, oldShell) = (Poster(4), Shell(4));
        LayerMask.SetLayerName(26, "PlaceableObject");
        LayerMask.SetLayerName(8, "Room");
        string folder = Path.Combine(Paths.PluginPath, "CustomPosters", "posters");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // Poster 4 is a 1280x720 MP4 header, so the fourth poster is a video.
        File.WriteAllBytes(Path.Combine(folder, "poster1.png"), Make("Png", 1000, 1400));
        File.WriteAllBytes(Path.Combine(folder, "poster2.png"), Make("Png", 800, 600));
        File.WriteAllBytes(Path.Combine(folder, "poster3.png"), Make("Png", 600, 600));
        File.WriteAllBytes(Path.Combine(folder, "poster4.mp4"), Make("Mp4", 1280, 720));

        var network = Add<GameNetworkManager>("GameNetworkManager");
        // No save given means a new unique one, so no stored or moved poster carries over.
        network.currentSaveFileName = save ?? "MovePostersView" + System.Guid.NewGuid().ToString("N");
        var player = Add<PlayerControllerB>("Player");
        var eye = new GameObject("Camera");
        eye.transform.SetParent(player.transform, false);
        player.gameplayCamera = eye.AddComponent<Camera>();
        // A quick menu and a visor are given so tests can open the menu and check the visor is
        // hidden during a stare.
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        var visor = new GameObject("Visor");
        visor.transform.SetParent(player.transform, false);
        visor.AddComponent<MeshRenderer>();
        player.localVisor = visor.transform;
        network.localPlayerController = player;

        var canvas = Add<Canvas>("Systems", typeof(RectTransform));
        var hud = Add<HUDManager>("HUDManager");
        hud.playerScreenTexture = new GameObject("PlayerScreen", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        hud.playerScreenTexture.transform.SetParent(canvas.transform, false);
        ((RectTransform)hud.playerScreenTexture.transform).sizeDelta = new Vector2(1920f, 1080f);
        new GameObject("IngamePlayerHUD", typeof(RectTransform)).transform.SetParent(canvas.transform, false);

        Scene.Add(PosterScene.PaintingPrefab());

        Add<ShipBuildModeManager>("ShipBuildModeManager");
        var round = Add<StartOfRound>("StartOfRound");
        round.localPlayerController = player;
        round.allPlayerScripts = new[] { player };
        round.activeCamera = player.gameplayCamera;
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit" });
        round.LoadUnlockables();
        // Besides being new, poster 4 must carry CustomPosters' PosterRenderer before the test
        // goes on.
        Game.Until(() => Shell(4) != oldShell && Poster(4) != oldPoster && Poster(4)?.GetComponent<CustomPosters.PosterRenderer>() != null, what: "the posters");
        // A stare left from an earlier ship runs out first.
        Seconds(0.5f);
        return player;
    }

    /// <summary>A picture or video file made by MovePostersTests' makers.</summary>
    private static byte[] Make(string what, int width, int height) =>
        (byte[])typeof(MovePostersTests).GetMethod(what, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { width, height })!;

    /// <summary>Poster n's shell as the mod holds it (a shell left by another test's ship may share its name).</summary>
    private static GameObject Shell(int n) => PosterFeature.GetShell(n - 1);

    private static GameObject Poster(int n) => CustomPosters.PosterManager.CreatedPosters.FirstOrDefault(p => p && p.name == "Poster" + n);

    /// <summary>The player stands before poster n's front and looks at its middle.</summary>
    private static void Face(PlayerControllerB player, int n)
    {
        var poster = Poster(n).transform.position;
        // 1.5 units out along the side PosterBody reports as the front, so the stare sees the
        // picture rather than the back.
        var from = poster + PosterBody.FrontDirection(Poster(n)) * 1.5f;
        player.transform.position = from;
        player.transform.rotation = Quaternion.LookRotation(poster - from, Vector3.up);
    }

    /// <summary>
    /// Frame counts assume sixty frames a second: 0.3 s is 18 frames and 2.6 s is 156.
    /// </summary>
    private static void Seconds(float seconds) => Game.Frames(Mathf.RoundToInt(seconds * 60f));

    /// <summary>The overlay copy of poster n on the HUD's screen, and its opacity (0 when there is none).</summary>
    private static float Overlay(int n)
    {
        // Finds the copy by the name the mod gives it; an inactive copy counts as none.
        var overlay = GameObject.Find("MovePosters_Overlay_" + n);
        return overlay != null && overlay.activeInHierarchy ? overlay.GetComponent<PosterOverlayGraphic>().color.a : 0f;
    }

    /// <summary>
    /// A HUD with no CanvasGroup has never been faded, so it reads as fully shown.
    /// </summary>
    private static float HudAlpha() => GameObject.Find("IngamePlayerHUD").GetComponent<CanvasGroup>()?.alpha ?? 1f;

    [Fact]
    public void StaringAtAPosterFadesInItsSharpCopyAndHidesTheHud()
    {
        var player = Ship();
        var visor = player.localVisor.GetComponent<MeshRenderer>();
        // A HUD part with a canvas group of its own, at the alpha the game gave it.
        var own = new GameObject("Inventory", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        own.transform.SetParent(GameObject.Find("IngamePlayerHUD").transform.parent, false);
        own.alpha = 0.8f;
        Face(player, 1);
        // Nothing shows after 1.6 s; by 2.1 s the copy is fading in, and by 2.6 s it is fully
        // shown with the HUD, the extra group and the visor all hidden.
        Seconds(1.6f);
        Assert.Equal(0f, Overlay(1));
        Seconds(0.5f);
        Assert.InRange(Overlay(1), 0.2f, 0.8f);
        Seconds(0.5f);
        Assert.Equal(1f, Overlay(1), 2);
        Assert.Equal(0f, HudAlpha(), 2);
        Assert.Equal(0f, own.alpha, 2);
        Assert.False(visor.enabled);
        var copy = GameObject.Find("MovePosters_Overlay_1");
        // The copy hangs under the player-screen image and shows the poster's own texture,
        // switched to trilinear filtering while stared at.
        Assert.Same(HUDManager.Instance.playerScreenTexture.transform, copy.transform.parent);
        var picture = Poster(1).GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap");
        Assert.Same(picture, copy.GetComponent<PosterOverlayGraphic>().mainTexture);
        Assert.Equal(FilterMode.Trilinear, picture.filterMode);

        // A 0.2 step off the spot ends the stare within half a second and puts back each group's
        // earlier alpha, 0.8 here rather than 1, the visor and the filter mode.
        player.transform.position += new Vector3(0f, 0f, 0.2f);
        Seconds(0.5f);
        Assert.Equal(0f, Overlay(1));
        Assert.Equal(1f, HudAlpha());
        Assert.Equal(0.8f, own.alpha);
        Assert.True(visor.enabled);
        Assert.NotEqual(FilterMode.Trilinear, picture.filterMode);
    }

    [Fact]
    public void AStaredVideoPlaysItsSoundAtTheChosenVolumeIn2D()
    {
        var player = Ship();
        var video = PosterVideoSync.GetVideo(3);
        var source = video.GetTargetAudioSource(0);
        // A 3D source at half volume, with a stare volume of 200 percent.
        source.volume = 0.5f;
        source.spatialBlend = 1f;
        PosterControlsSettings.SetStareVolume(200);
        Face(player, 4);
        Seconds(2.6f);
        // While stared, the source runs at full volume in 2D and the StareGain filter carries the
        // 200 percent as a target of 2.
        Assert.Equal(1f, source.volume);
        Assert.Equal(2f, source.GetComponent<StareGain>().Target, 3);
        Assert.Equal(0f, source.spatialBlend, 3);
        Assert.True(video.isPlaying);

        // Looking away puts back the source's own 0.5 volume, its full 3D blend and a gain of 1;
        // the video keeps playing.
        player.transform.position += new Vector3(0f, 0.2f, 0f);
        Seconds(0.5f);
        Assert.Equal(0.5f, source.volume);
        Assert.Equal(1f, source.GetComponent<StareGain>().Target, 3);
        Assert.Equal(1f, source.spatialBlend);
        Assert.True(video.isPlaying);
        // The stare volume is shared by all tests, so it goes back to 100 percent.
        PosterControlsSettings.SetStareVolume(100);
    }

    /// <summary>The mod's own click action (left mouse).</summary>
    private static UnityEngine.InputSystem.InputAction Click() =>
        UnityEngine.InputSystem.InputSystem.ListEnabledActions().Single(a => a.name == "MovePostersClick");

    /// <summary>The player looks at a point of the stared poster's control bar, given as fractions of its width and height.</summary>
    private static void AimAtBar(PlayerControllerB player, float along, float up = 0.5f)
    {
        Assert.True(PosterOverlay.TryGetStaredPoster(out _, out var strip, out _));
        // The aim point is the strip's corner plus along times its width vector and up times its
        // height vector; up above 1 lands off the bar.
        var at = strip.Origin + strip.U * along + strip.V * up;
        player.transform.rotation = Quaternion.LookRotation(at - player.gameplayCamera.transform.position, Vector3.up);
        // Turning the transform sends no look input, so a one-frame Look value is fed and then
        // cleared; 0.3 s then pass before anything is read.
        var look = player.playerActions.Movement.Look;
        look.SetValue(new Vector2(0.2f, 0f));
        Game.Frames(1);
        look.SetValue(Vector2.zero);
        Seconds(0.3f);
    }

    /// <summary>A click of the mod's own action: pressed for a frame, then released.</summary>
    private static void Press()
    {
        // Press and release fall on separate frames, each followed by one frame.
        Click().Press();
        Game.Frames(1);
        Click().Release();
        Game.Frames(1);
    }

    /// <summary>The bar's shapes as drawn: the last vertex is the crosshair's dot.</summary>
    private static Color32 CrosshairColor() =>
        GameObject.Find("MovePosters_OverlayControls").GetComponentInChildren<PosterStripGraphic>().builtMesh.vertices.Last().Color;

    /// <summary>Poster 4's bar from the left: play, time, timeline, speaker and volume, fullscreen.</summary>
    private const float PlayAt = 0.04f, TimelineAt = 0.245f, TimelineLength = 0.41f, VolumeAt = 0.728f, VolumeLength = 0.192f, FullscreenAt = 0.96f;

    [Fact]
    public void TheControlBarPlaysPausesSeeksAndSetsTheVolume()
    {
        var player = Ship();
        var video = PosterVideoSync.GetVideo(3);
        Face(player, 4);
        Seconds(2.6f);
        // Before the crosshair reaches the bar the controls are either invisible or not made yet,
        // and both read as 0.
        Assert.Equal(0f, GameObject.Find("MovePosters_OverlayControls")?.GetComponent<CanvasGroup>().alpha ?? 0f);

        AimAtBar(player, PlayAt);
        // Over the play button the bar shows, the crosshair takes the body colour, and the game's
        // use action is taken by the bar, leaving itemActivations at 0.
        Assert.True(GameObject.Find("MovePosters_OverlayControls").GetComponent<CanvasGroup>().alpha > 0.9f);
        Assert.Equal((Color32)PosterBody.CurrentColor(), CrosshairColor());
        player.ActivateItem_performed(default);
        Assert.Equal(0, player.itemActivations);
        // The click pauses the video, and PosterVideoSync records the pause for poster index 3.
        Press();
        Assert.False(video.isPlaying);
        Assert.True(PosterVideoSync.IsPaused(3));

        // Halfway along the timeline of the ten-second MP4 seeks to 5.0 s; a second click on play
        // resumes it.
        AimAtBar(player, TimelineAt + TimelineLength * 0.5f);
        Press();
        Assert.Equal(5.0, video.time, 1);
        AimAtBar(player, PlayAt);
        Press();
        Assert.True(video.isPlaying);

        // Three quarters along a slider of 0 to 300 percent is 225; the range allows for where the
        // ray lands.
        AimAtBar(player, VolumeAt + VolumeLength * 0.75f);
        Press();
        Assert.InRange(PosterControlsSettings.StareVolumePercent, 215, 235);

        // Five bar heights up is off the bar: the crosshair turns white and the use action reaches
        // the game again.
        AimAtBar(player, 0.5f, 5f);
        Assert.Equal((Color32)Color.white, CrosshairColor());
        player.ActivateItem_performed(default);
        Assert.Equal(1, player.itemActivations);
        PosterControlsSettings.SetStareVolume(100);
    }

    [Fact]
    public void OffTheHostThePlayButtonTakesTheClickButDoesNothing()
    {
        var player = Ship();
        var video = PosterVideoSync.GetVideo(3);
        Face(player, 4);
        Seconds(2.6f);
        // After leaving, this client is no longer host: the click is still taken and the crosshair
        // coloured, but the video keeps playing; the finally hosts again for later tests.
        Game.Leave();
        try
        {
            AimAtBar(player, PlayAt);
            Assert.Equal((Color32)PosterBody.CurrentColor(), CrosshairColor());
            player.ActivateItem_performed(default);
            Press();
            Assert.Equal(0, player.itemActivations);
            Assert.True(video.isPlaying);
        }
        finally
        {
            Game.Host();
        }
    }

    private static GameObject Fullscreen() => GameObject.Find("MovePosters_Fullscreen");

    [Fact]
    public void TheFullscreenButtonShowsThePosterAloneUntilThePlayerMoves()
    {
        var player = Ship();
        // The fullscreen picture must be this render texture, the video's own target.
        var target = PosterVideoSync.GetVideo(3).targetTexture;
        Face(player, 4);
        Seconds(2.6f);
        AimAtBar(player, FullscreenAt);
        Press();
        // Sort order 32000 and a black backdrop put the poster above everything else, and the
        // picture keeps 1280 by 720, about 1.778.
        Assert.Equal(32000, Fullscreen().GetComponent<Canvas>().sortingOrder);
        Assert.Equal(Color.black, Fullscreen().GetComponentInChildren<Image>().color);
        var picture = Fullscreen().GetComponentInChildren<RawImage>();
        Assert.Same(target, picture.texture);
        Assert.Equal((1280, 720), (target.width, target.height));
        Assert.Equal(1280f / 720f, picture.GetComponent<AspectRatioFitter>().aspectRatio, 3);
        // Standing still for a second keeps it open; a 0.2 step closes it within one frame.
        Seconds(1f);
        Assert.NotNull(Fullscreen());

        player.transform.position += new Vector3(0f, 0f, 0.2f);
        Game.Frames(1);
        Assert.Null(Fullscreen());
    }

    /// <summary>The ship's terminal with the game's buy, confirm and deny words, woken up in the scene.</summary>
    private static Terminal Terminal()
    {
        var go = new GameObject("Terminal");
        Scene.Add(go);
        // The object is inactive while the nodes are set, so the Terminal's Awake runs with them
        // in place once it is activated.
        go.SetActive(false);
        var terminal = go.AddComponent<Terminal>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { "buy", "confirm", "deny", "storage" }.Select(word =>
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = word;
            // Only buy is a verb; storage gets a node whose text holds the placeholder that the
            // poster list is expected to fill.
            keyword.isVerb = word == "buy";
            return keyword;
        }).ToArray();
        terminal.terminalNodes.allKeywords[3].specialKeywordResult = ScriptableObject.CreateInstance<TerminalNode>();
        terminal.terminalNodes.allKeywords[3].specialKeywordResult.displayText = "Stored:\n[storedUnlockablesList]";
        go.SetActive(true);
        return terminal;
    }

    [Fact]
    public void AStoredPosterIsHiddenAndTheTerminalBringsItBack()
    {
        string save = "MovePostersStore" + System.Guid.NewGuid().ToString("N");
        Ship(save);
        int id = Shell(4).GetComponentInChildren<PlaceableShipObject>().unlockableID;
        // Stores poster 4 through the server call; the mod writes a Stored key for it in the save.
        ShipBuildModeManager.Instance.StoreObjectServerRpc(id, 0);
        Game.Frames(2);
        Assert.True(ES3.Load("MovePosters_Poster4_Stored", save, false));

        // Loading the same save must start poster 4 stored: unlockable marked, renderers and
        // colliders off and video paused.
        Ship(save);
        var terminal = Terminal();
        var poster = Poster(4);
        var video = PosterVideoSync.GetVideo(3);
        Assert.True(StartOfRound.Instance.unlockablesList.unlockables[id].inStorage);
        Assert.All(poster.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.All(poster.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        // The storage check runs twice a second and catches the video once it has started.
        Game.Until(() => !video.isPlaying, 1, "the stored poster's video to pause");
        // storage lists the poster; typing its name asks for confirmation, and confirm returns it,
        // turning its parts back on, resuming the video and clearing the key.
        terminal.OnSubmit("storage");
        Assert.Contains("Poster 4 (type: poster4)", terminal.currentText);

        terminal.OnSubmit("poster4");
        Assert.Equal("Return Poster 4 from storage?\n\nPlease CONFIRM or DENY.\n\n", terminal.currentText);
        terminal.OnSubmit("confirm");
        Assert.Equal("Poster 4 was returned to the ship.\n\n", terminal.currentText);
        Game.Frames(2);
        Assert.False(StartOfRound.Instance.unlockablesList.unlockables[id].inStorage);
        Assert.All(poster.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.All(poster.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
        Assert.True(video.isPlaying);
        // Default true, so a missing key fails just as a true one does.
        Assert.False(ES3.Load("MovePosters_Poster4_Stored", save, true));
    }

    [Fact]
    public void ThePosterBodyTakesTheConfiguredColourLive()
    {
        var color = Entry<string>("Poster Body", "Color");
        var cap = Entry<int>("Game Rendering", "Max Video Poster Resolution (p)");
        try
        {
            // The 480p cap is set before the ship is built; poster 4's material is then expected
            // to hold a texture whose first pixel has the body colour.
            cap.Value = 480;
            var player = Ship();
            var body = Poster(1).transform.Find("MovePosters_Body").GetComponent<MeshRenderer>().sharedMaterial;
            var notice = (Texture2D)Poster(4).GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap");
            // The starting body colour is 255, 20, 148.
            Assert.Equal((Color)new Color32(255, 20, 148, 255), body.color);
            Assert.Equal(new Color32(255, 20, 148, 255), (Color32)notice.GetPixel(0, 0));

            // A new colour reaches the body, poster 4's texture and the crosshair at once, with no
            // new ship.
            color.Value = "#00FF00";
            Assert.Equal(Color.green, body.color);
            Assert.Equal(Color.green, notice.GetPixel(0, 0));
            Face(player, 1);
            Seconds(2.6f);
            AimAtBar(player, FullscreenAt);
            Assert.Equal((Color32)Color.green, CrosshairColor());
        }
        finally
        {
            // Put back to pink and a 1080 cap for later tests.
            color.Value = "#FF1494";
            cap.Value = 1080;
        }
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public void OnlyAnUnblockedPosterLookedAtIsStaredAtAndOnlyWithTheSettingOn()
    {
        var player = Ship();
        Face(player, 1);
        // A half-unit crate halfway along the line of sight: 3 s of looking show nothing.
        var crate = Add<BoxCollider>("Crate");
        crate.transform.position = Vector3.Lerp(player.transform.position, Poster(1).transform.position, 0.5f);
        crate.size = new Vector3(0.5f, 0.5f, 0.5f);
        Seconds(3f);
        Assert.Equal(0f, Overlay(1));

        // With the crate gone the copy is fully in after 2.6 s; turning to look up and to the
        // right ends it within half a second.
        UnityEngine.Object.DestroyImmediate(crate.gameObject);
        Seconds(2.6f);
        Assert.Equal(1f, Overlay(1), 2);
        player.transform.rotation = Quaternion.LookRotation(Vector3.up + player.transform.right, Vector3.up);
        Seconds(0.5f);
        Assert.Equal(0f, Overlay(1));

        var stare = Entry<bool>("Game Rendering", "Full Resolution Stare");
        try
        {
            // With Full Resolution Stare off the mod makes neither its driver object nor an
            // overlay.
            stare.Value = false;
            Face(player, 1);
            Seconds(3f);
            Assert.Null(GameObject.Find("MovePosters_OverlayDriver"));
            Assert.Null(GameObject.Find("MovePosters_Overlay_1"));
        }
        finally
        {
            stare.Value = true;
        }
    }

    [Fact]
    public void AVideoWithoutASourceGetsItsOwnSilentOneAndKeepsPlaying()
    {
        var player = Ship();
        var video = PosterVideoSync.GetVideo(3);
        // Direct output leaves the video with no audio source, so Attach makes one named
        // MovePosters_StareAudio, silent at first.
        video.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.Direct;
        PosterStareAudio.Attach(Poster(4), 3);
        var own = video.GetTargetAudioSource(0);
        Assert.Equal("MovePosters_StareAudio", own.name);
        Assert.Equal(0f, own.volume);
        // Attached again, it keeps driving the source it made.
        PosterStareAudio.Attach(Poster(4), 3);
        // The stare brings that source up to volume 1 at the default 100 percent, and the video
        // plays on.
        Face(player, 4);
        Seconds(2.6f);
        Assert.True(own);
        Assert.Same(own, video.GetTargetAudioSource(0));
        Assert.Equal(1f, own.volume, 3);
        Assert.True(video.isPlaying);
    }

    [Fact]
    public void TheStareVolumeIsClampedAndItsGainSoftLimited()
    {
        // The stare volume is held to 0 to 300 percent.
        PosterControlsSettings.SetStareVolume(400);
        Assert.Equal(300, PosterControlsSettings.StareVolumePercent);
        PosterControlsSettings.SetStareVolume(-5);
        Assert.Equal(0, PosterControlsSettings.StareVolumePercent);
        PosterControlsSettings.SetStareVolume(100);

        var gain = Add<StareGain>("Gain");
        // The private audio callback is invoked with stereo data.
        var filter = typeof(StareGain).GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        gain.Target = 3f;
        // A first call on a silent buffer comes before the measured one; the assertions expect the
        // full gain of 3 on the second.
        filter.Invoke(gain, new object[] { new float[256], 2 });
        var samples = new[] { 0.1f, -0.1f, 0.5f, -0.5f, 2f, -2f };
        filter.Invoke(gain, new object[] { samples, 2 });
        // Small samples are scaled by 3, 0.1 to 0.3; 0.5, which would be 1.5, is held between 0.9
        // and 1, and 2 lands no lower than that and at most 1, the same on both signs.
        Assert.Equal(0.3f, samples[0], 4);
        Assert.Equal(-0.3f, samples[1], 4);
        Assert.InRange(samples[2], 0.9f, 1f);
        Assert.Equal(-samples[2], samples[3]);
        Assert.InRange(samples[4], samples[2], 1f);
    }

    [Theory]
    [InlineData("moving")]
    [InlineData("looking around")]
    [InlineData("walking")]
    [InlineData("jumping")]
    [InlineData("crouching")]
    [InlineData("the menu")]
    [InlineData("the terminal")]
    [InlineData("chat")]
    [InlineData("damage")]
    [InlineData("death")]
    [InlineData("build mode")]
    public void TheFullscreenViewCloses(string on)
    {
        var player = Ship();
        Face(player, 1);
        // Enter opens fullscreen for poster index 0 directly; poster 1's 1000 by 1400 picture
        // gives an aspect of about 0.714.
        PosterFullscreen.Enter(0, player);
        Assert.Equal(1000f / 1400f, Fullscreen().GetComponentInChildren<AspectRatioFitter>().aspectRatio, 3);
        var actions = UnityEngine.InputSystem.InputSystem.actions;
        // The input cases are a Look value or added Move, Jump and Crouch actions; the other cases
        // change player or game state instead.
        var input = on switch
        {
            "looking around" => player.playerActions.Movement.Look,
            "walking" => actions.AddAction("Move"),
            "jumping" => actions.AddAction("Jump"),
            "crouching" => actions.AddAction("Crouch"),
            _ => null,
        };
        try
        {
            input?.SetValue(new Vector2(0f, 1f));
            input?.Press();
            if (on == "moving") player.transform.position += new Vector3(0.2f, 0f, 0f);
            if (on == "the menu") player.quickMenuManager.isMenuOpen = true;
            if (on == "the terminal") player.inSpecialMenu = true;
            if (on == "chat") player.isTypingChat = true;
            if (on == "damage") player.health -= 10;
            if (on == "death") player.isPlayerDead = true;
            if (on == "build mode") ShipBuildModeManager.Instance.InBuildMode = true;
            Game.Frames(1);
            // Input counts only after the first 0.3 s.
            if (input != null)
            {
                Assert.NotNull(Fullscreen());
                Seconds(0.3f);
            }
            Assert.Null(Fullscreen());
        }
        finally
        {
            // Inputs are cleared and build mode turned off so later cases start still; the
            // player's changed flags go with its object in Dispose.
            input?.SetValue(Vector2.zero);
            input?.Release();
            ShipBuildModeManager.Instance.InBuildMode = false;
        }
    }

    [Fact]
    public void TheTerminalSaysAPosterIsOnTheShipAndCancelsOnDeny()
    {
        Ship();
        var terminal = Terminal();
        // With poster 2 on the ship, confirm only reports that.
        terminal.OnSubmit("poster2");
        terminal.OnSubmit("confirm");
        Assert.Equal("Poster 2 is already on the ship.\n\n", terminal.currentText);

        int id = Shell(2).GetComponentInChildren<PlaceableShipObject>().unlockableID;
        // Once stored, deny cancels and the poster stays in storage.
        ShipBuildModeManager.Instance.StoreObjectServerRpc(id, 0);
        terminal.OnSubmit("poster2");
        terminal.OnSubmit("deny");
        Assert.Equal("Cancelled.\n\n", terminal.currentText);
        Assert.True(StartOfRound.Instance.unlockablesList.unlockables[id].inStorage);
    }

    /// <summary>
    /// Six- and three-digit hex and colour names with spaces around them are read; unreadable text
    /// falls back to the pink 255, 20, 148.
    /// </summary>
    [Theory]
    [InlineData("#00FF00", 0, 255, 0)]
    [InlineData(" lime ", 0, 255, 0)]
    [InlineData("#F00", 255, 0, 0)]
    [InlineData("pinkish", 255, 20, 148)]
    [InlineData("", 255, 20, 148)]
    public void TheBodyColourIsReadOrFallsBackToPink(string text, byte r, byte g, byte b)
    {
        // Game is started so the plug-in's config exists before the entry is read.
        Game.Start();
        var color = Entry<string>("Poster Body", "Color");
        try
        {
            color.Value = text;
            Assert.Equal(new Color32(r, g, b, 255), (Color32)PosterBody.CurrentColor());
        }
        finally
        {
            // The pink that ThePosterBodyTakesTheConfiguredColourLive checks as the starting
            // colour.
            color.Value = "#FF1494";
        }
    }
}
