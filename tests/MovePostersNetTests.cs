/*
 * Runs the poster mod's networking between this process and a separately started example.
 * PosterScene, configured in the example through tests.posterscene.cfg, builds the hosting ship.
 * The test class writes each side's picture pack, save keys and config, joins, and watches
 * posters, cached files, logs and progress pictures. Join fixes the order: leave and clear, start
 * the host, place the packs, build the menu, mark the log, join, then build the ship and wait for
 * poster 4. Logged reads only lines after logMark, and private handlers are invoked by reflection
 * to test message rules without a second process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using moveposters;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace Tests;

/// <summary>
/// The game's ship for an instance of the example: [Scene] Ship = true builds it (the network
/// manager before the lobby opens, the ship when the first frame runs); [Scene] Video = "seconds"
/// makes the host seek poster 4's video there and pause it once a player has joined.
/// </summary>
[BepInPlugin("tests.posterscene", "PosterScene", "1.0.0")]
[BepInDependency("galvaNo.MovePosters", BepInDependency.DependencyFlags.SoftDependency)]
public class PosterScene : BaseUnityPlugin
{
    /// <summary>
    /// Seconds to seek poster 4's video to; an empty value turns the seek and pause off.
    /// </summary>
    private ConfigEntry<string> video = null!;
    private ConfigEntry<bool> ship = null!;
    /// <summary>
    /// Set on the first Update so the ship is built exactly once.
    /// </summary>
    private bool built;
    /// <summary>
    /// Set only once the seek and pause have been sent, so they happen a single time.
    /// </summary>
    private bool acted;

    private void Awake()
    {
        video = Config.Bind("Scene", "Video", "", "Host: seek poster 4's video to these seconds and pause it when a player joins.");
        ship = Config.Bind("Scene", "Ship", false, "Build the ship.");
        // The game starts its network manager with the menu, before the example opens the lobby.
        if (ship.Value) Menu("MovePostersNet").Start();
    }

    private void Update()
    {
        // Without Ship = true the plugin does nothing each frame.
        if (!ship.Value) return;
        if (!built)
        {
            built = true;
            Ship();
        }
        // More than one connected client id means a player besides the host has joined.
        if (!acted && video.Value != "" && NetworkManager.Singleton.ConnectedClientsIds.Count > 1) Act();
    }

    private void Act()
    {
        // Index 3 is poster 4; while its video is not prepared this returns without setting acted,
        // so the next Update tries again.
        if (PosterVideoSync.GetVideo(3) is not { isPrepared: true }) return;
        acted = true;
        PosterVideoSync.HostSeek(3, double.Parse(video.Value));
        // The pause comes after the seek, so the joiner ends with a paused video at the given
        // second.
        PosterVideoSync.HostTogglePause(3);
    }

    /// <summary>What the game has before a lobby opens: its network manager and the painting prefab.</summary>
    public static GameNetworkManager Menu(string save)
    {
        // The wall built in Ship sits on layer 8, named Room here.
        LayerMask.SetLayerName(26, "PlaceableObject");
        LayerMask.SetLayerName(8, "Room");
        PaintingPrefab();
        // The save file name keeps each caller's save keys apart, as Join writes the host's under
        // MovePostersNet.
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        network.currentSaveFileName = save;
        return network;
    }

    /// <summary>The game's painting prefab, which the mod copies into each poster's shell.</summary>
    public static GameObject PaintingPrefab()
    {
        var prefab = new GameObject("ClassicPaintingContainer");
        prefab.AddComponent<NetworkObject>();
        var parent = prefab.AddComponent<AutoParentToShip>();
        // Both the parenting component and the placement collider start disabled in the prefab.
        parent.enabled = false;
        var placeable = new GameObject("PlacementCollider");
        placeable.transform.SetParent(prefab.transform, false);
        var ship = placeable.AddComponent<PlaceableShipObject>();
        ship.placeObjectCollider = placeable.AddComponent<BoxCollider>();
        ship.placeObjectCollider.enabled = false;
        ship.parentObject = parent;
        placeable.AddComponent<MeshFilter>();
        placeable.AddComponent<MeshRenderer>();
        return prefab;
    }

    /// <summary>The ship: a player, the build mode, a wall and the round, whose start hangs CustomPosters' posters.</summary>
    public static StartOfRound Ship()
    {
        // Needs GameNetworkManager.Instance, so Menu must have run first.
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        GameNetworkManager.Instance.localPlayerController = player;
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.gameObject.layer = 8;
        wall.transform.position = new Vector3(6f, 2.5f, -20f);
        wall.size = new Vector3(10f, 5f, 0.2f);
        // The round gets the lone player and a fresh unlockables list before LoadUnlockables runs.
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.localPlayerController = player;
        round.allPlayerScripts = new[] { player };
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.LoadUnlockables();
        return round;
    }
}

/// <summary>003_moveposters between two instances: an example hosts, this process joins it.</summary>
public class MovePostersNetTests : IDisposable
{
    /// <summary>
    /// Key into the loaded plugins and the stem of the mod's config file name.
    /// </summary>
    private const string Guid = "galvaNo.MovePosters";
    /// <summary>
    /// This process's own pack folder, replaced wholesale by PutPack.
    /// </summary>
    private static readonly string Pack = Path.Combine(Paths.PluginPath, "CustomPosters", "posters");
    /// <summary>
    /// Downloaded files are named by the SHA-256 hex of their content plus an extension, with .part
    /// while unfinished.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(AppContext.BaseDirectory, "transferred");
    /// <summary>
    /// Every example started by Join, stopped in Dispose.
    /// </summary>
    private readonly List<Example> examples = new List<Example>();
    /// <summary>
    /// Log count taken just before the action under test; Logged skips everything before it.
    /// </summary>
    private int logMark;

    /// <summary>
    /// Throws when the plugin is not loaded or the key is missing, and the cast throws on a type
    /// mismatch.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

    private bool Logged(string text) => Game.Log.Skip(logMark).Any(l => l.Contains(text));

    /// <summary>
    /// The Unity truth test skips posters that were destroyed but are still listed.
    /// </summary>
    private static GameObject Poster(int n) => CustomPosters.PosterManager.CreatedPosters.FirstOrDefault(p => p && p.name == "Poster" + n);

    /// <summary>
    /// Mesh width times world scale; Abs keeps a mirrored, negative scale from giving a negative
    /// width.
    /// </summary>
    private static float Width(GameObject poster) => Mathf.Abs(poster.GetComponent<MeshFilter>().sharedMesh.bounds.size.x * poster.transform.lossyScale.x);

    /// <summary>
    /// Null when the poster does not exist yet.
    /// </summary>
    private static Texture Picture(int n) => Poster(n)?.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap");

    public MovePostersNetTests() => Game.Start();

    public void Dispose()
    {
        // Leaves and gives two frames before the examples stop, so the disconnect happens while
        // the host still runs.
        Game.Leave();
        Game.Frames(2);
        foreach (var example in examples) example.Dispose();
        Clear();
    }

    /// <summary>Takes this process's ship and posters away.</summary>
    private static void Clear()
    {
        // Only root objects with the names Menu, PaintingPrefab and Ship create, inactive ones
        // included, so the next test starts without them.
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.name is "ClassicPaintingContainer" or "GameNetworkManager" or "Player" or "ShipBuildModeManager" or "Wall" or "StartOfRound"))
        {
            UnityEngine.Object.DestroyImmediate(go);
        }
        foreach (var poster in CustomPosters.PosterManager.CreatedPosters.Where(p => p)) UnityEngine.Object.DestroyImmediate(poster);
    }

    /// <summary>
    /// Starts an example hosting a ship with the given pack (and config, and save keys), then
    /// joins it from here with this process's own pack; the ship is built once joined.
    /// </summary>
    private Example Join((string File, byte[] Data)[] hostPack, (string File, byte[] Data)[] ownPack, string config = "", string save = "", string scene = "", string folder = null)
    {
        // Clearing first removes the previous test's ship, so Poster(4) below can only find
        // posters made for this join.
        Game.Leave();
        Clear();
        // The example always gets Ship = true; extra scene lines land in the same section, and
        // config becomes the mod's whole config file.
        var example = new Example(false, Game.FreePort(), folder ?? AppContext.BaseDirectory, ("tests.posterscene.cfg", "[Scene]\nShip = true\n" + scene), (Guid + ".cfg", config));
        examples.Add(example);
        PutPack(Path.Combine(example.Root, "BepInEx", "plugins", "CustomPosters", "posters"), hostPack);
        // Save keys are tab-separated lines of key, type and value, written where the host's
        // Menu("MovePostersNet") save reads them.
        if (save != "") Write(Path.Combine(example.Root, "PersistentData", "MovePostersNet"), save);
        PutPack(Pack, ownPack);
        PosterScene.Menu("MovePostersNetJoiner");
        Game.Frames(1);
        // Marked after the menu frame, so Logged sees only what joining produces.
        logMark = Game.Log.Count;
        Game.Join(example);
        // The ship is built after joining, matching the host, which builds its ship on its first
        // frame.
        PosterScene.Ship();
        Game.Until(() => Poster(4) != null, what: "the posters");
        return example;
    }

    private static void PutPack(string folder, (string File, byte[] Data)[] pack)
    {
        // Deleted first so files from an earlier test never mix into this pack.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        foreach (var (file, data) in pack) File.WriteAllBytes(Path.Combine(folder, file), data);
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Names files from poster1.png upward in order, e.g. (1000, 1400) first gives poster1.png at
    /// 1000×1400.
    /// </summary>
    private static (string, byte[])[] Pictures(params (int W, int H)[] sizes) =>
        sizes.Select((s, i) => ("poster" + (i + 1) + ".png", Png(s.W, s.H))).ToArray();

    // ---- 1. The joiner's posters follow the host's placement, scale, size, tilt and stored flag ----

    [Fact]
    public void AJoinerGetsTheHostsPlacementScaleSizeTiltAndStorage()
    {
        var pack = Pictures((1000, 1400), (800, 600), (600, 600), (500, 700));
        // The host's config gives poster 3 scale 2 and tilt 5; the save moves poster 2 to (7, 2,
        // -19.9) facing 180° and stores poster 4.
        Join(pack, pack, "[Poster Transform]\nPoster3 Transform = 2, 0, 90, 5\n",
            "MovePosters_Poster2_Position\tVector3\t7,2,-19.9\nMovePosters_Poster2_Rotation\tVector3\t0,180,0\nMovePosters_Poster2_Moved\tbool\tTrue\nMovePosters_Poster4_Stored\tbool\tTrue\n");
        Game.Until(() => (Poster(2).transform.position - new Vector3(7f, 2f, -19.9f)).magnitude < 0.05f, what: "poster 2's place");
        Assert.Equal(180f, Poster(2).transform.eulerAngles.y, 1);
        Game.Until(() => Width(Poster(3)) > 1.1f, what: "poster 3's scale");
        Assert.Equal(1.2f, Width(Poster(3)), 2);
        // PosterConfig counts from zero, so index 2 is poster 3: scale 2 and tilt 5 from "2, 0,
        // 90, 5".
        Assert.Equal((2f, 5f), (PosterConfig.GetScale(2), PosterConfig.GetTiltZ(2)));
        Assert.Equal(5f, Mathf.DeltaAngle(0f, Poster(3).transform.eulerAngles.z), 1);
        // Index 3 is poster 4, stored by the host's save.
        Game.Until(() => PosterStorage.IsStored(3), what: "poster 4's storage");
        // Many frames pass so that a missing-mod or version warning would have been logged by now.
        Game.Frames(1300);
        Assert.False(Logged("does not have MovePosters"));
        Assert.False(Logged("different version"));
    }

    [Fact]
    public void AHostWithoutMovePostersIsReportedAndThePlaceholdersAreGivenUp()
    {
        string folder = Path.Combine(Game.Root, "no-moveposters");
        Directory.CreateDirectory(folder);
        // Copies every file except MovePosters.dll, so the host in this folder runs without the
        // mod.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "MovePosters.dll"))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }
        // The joiner's own pack is empty, so poster 1 can only show a placeholder.
        Join(Pictures((640, 480)), new (string, byte[])[0], folder: folder);
        // A progress picture with no state set is the plain placeholder.
        Assert.True(Reads(Picture(1), c => { }));
        Game.Frames(1300);
        Assert.True(Logged("the host has not answered, so it probably does not have MovePosters"));
        // After giving up, the placeholder poster is gone.
        Assert.Null(Poster(1));
    }

    [Fact]
    public void ADifferentMessagesVersionIsWarnedOfOnBothSides()
    {
        PosterScene.Menu("MovePostersVersion");
        Game.Frames(1);
        Game.Host();
        // The first byte of a Sync message is the sender's messages version; 2 differs from the
        // host's 3.
        var sync = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        sync.WriteValueSafe((byte)2);
        logMark = Game.Log.Count;
        // This process is host, so sending to the server id delivers the message to its own
        // handler.
        Game.Network.CustomMessagingManager.SendNamedMessage("MovePosters.Sync", NetworkManager.ServerClientId, sync);
        Game.Frames(2);
        Assert.True(Logged("client 0 runs a different version of MovePosters (messages version 2, the host's is 3)"));

        Game.Leave();
        // The hello handler is called directly after leaving, with a host version of 4 against
        // this side's 3.
        var hello = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        hello.WriteValueSafe((byte)4);
        typeof(PosterNet).GetMethod("OnHelloMessage", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { 0UL, new FastBufferReader(hello, Unity.Collections.Allocator.Temp) });
        Assert.True(Logged("the host runs a different version of MovePosters (messages version 4, yours is 3)"));
    }

    // ---- 2. A joiner's change of a poster's transform goes to the host ----

    [Theory]
    [InlineData(true, 100f)]
    [InlineData(false, 1f)]
    public void AJoinersTransformIsClampedStoredAndSentBackOnlyWhenTheHostAllowsIt(bool allow, float scale)
    {
        var pack = Pictures((1000, 1400), (800, 600), (600, 600), (500, 700));
        // Writes the host's AllowPlayerChanges as True or False.
        var host = Join(pack, pack, "[Poster Transform]\nAllowPlayerChanges = " + allow + "\n");
        var entry = Entry<string>("Poster Transform", "Poster1 Transform");
        try
        {
            // Waits for the host's state: poster 1 at scale 1 and not parented.
            Game.Until(() => PosterConfig.GetScale(0) == 1f && Poster(1).transform.parent == null, what: "the host's state");
            // The joiner asks for scale 250 and rotation 270.
            entry.Value = "250, 0, 270, 0";
            // When allowed the host clamps the scale to 100 and answers; when not, its answer
            // returns the poster to scale 1.
            Game.Until(() => Math.Abs(Width(Poster(1)) - scale) < 0.01f, what: "the host's answer");
            Assert.Equal(scale, PosterConfig.GetScale(0));
            // The host stores the clamped, normalised "100, 0, -90, 0" only when players may
            // change posters.
            Assert.Equal(allow, File.ReadAllText(host.ConfigPath(Guid + ".cfg")).Contains("Poster1 Transform = 100, 0, -90, 0"));
        }
        finally
        {
            Game.Leave();
            // Config entries outlive the test, so this process's poster 1 entry is set back.
            entry.Value = "1, 0, 118.23, 0";
        }
    }

    // ---- 3. The host's files reach the joiner ----

    [Fact]
    public void TheJoinerFetchesTheHostsFilesWithProgressResumeAndTheRateBound()
    {
        var video = Mp4(1280, 720, 160 * 1024);
        var host = Pictures((640, 480), (800, 600), (600, 600)).Append(("poster4.mp4", video)).ToArray();
        string hex = PosterNet.ToHex(System.Security.Cryptography.SHA256.HashData(video));
        string part = Path.Combine(CacheDir, hex + ".part");
        string done = Path.Combine(CacheDir, hex + ".mp4");
        File.Delete(done);
        Directory.CreateDirectory(CacheDir);
        // The first 64 KB of the video are put in place as a part file, so the download resumes
        // instead of starting over.
        File.WriteAllBytes(part, video.Take(64 * 1024).ToArray());
        // Poster 2 is the same file on both sides, so no cached copy of it should appear.
        string own2 = Path.Combine(CacheDir, PosterNet.ToHex(System.Security.Cryptography.SHA256.HashData(host[1].Item2)) + ".png");
        File.Delete(own2);
        // The joiner's poster 1 is a different 300×300 picture, so the host's 640×480 one must be
        // fetched too; the rate is bound to 32 KB/s.
        Join(host, new[] { ("poster1.png", Png(300, 300)), host[1], host[2] }, "[Content Transfer]\nTransferKBPerSecond = 32\n");

        byte first = 0;
        Game.Until(() => PosterContent.GetLocalStandin(3, out first) == StandinKind.Downloading && first > 0, what: "the download");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // 64 KB of about 160 KB is roughly 40 %, so the first reported progress falls between 35
        // and 60.
        Assert.InRange(first, 35, 60);
        Assert.Equal("MovePosters.ProgressPlaceholder", Picture(4).name);
        Game.Until(() => Poster(4).GetComponent<VideoPlayer>() is { } v && v.url == done, what: "the host's video");
        // The remaining ~96 KB at 32 KB/s take about three seconds, so finishing in under two
        // would mean the rate bound was ignored.
        Assert.True(clock.Elapsed.TotalSeconds > 2, $"took {clock.Elapsed.TotalSeconds} s");
        Assert.Equal(video, File.ReadAllBytes(done));
        // The part file is gone once the finished file is in place.
        Assert.False(File.Exists(part));
        Game.Until(() => (Picture(1).width, Picture(1).height) == (640, 480), what: "the host's poster 1");
        Assert.False(File.Exists(own2));
    }

    [Fact]
    public void AFileThatFailsItsHashShowsFailedAndIsFetchedAgainAfterAMinute()
    {
        var video = Mp4(1280, 720, 128 * 1024);
        string hex = PosterNet.ToHex(System.Security.Cryptography.SHA256.HashData(video));
        string done = Path.Combine(CacheDir, hex + ".mp4");
        File.Delete(done);
        File.Delete(Path.Combine(CacheDir, hex + ".part"));
        var example = Join(new[] { ("poster4.mp4", video) }, new[] { ("poster1.png", Png(300, 300)) }, "[Content Transfer]\nTransferKBPerSecond = 32\n");
        string file = Path.Combine(example.Root, "BepInEx", "plugins", "CustomPosters", "posters", "poster4.mp4");
        Game.Until(() => PosterContent.GetLocalStandin(3, out _) == StandinKind.Downloading, what: "the download");
        // The host's file is changed mid-download, its last 100 bytes zeroed, so the received
        // content fails its hash.
        File.WriteAllBytes(file, video.Take(video.Length - 100).Concat(new byte[100]).ToArray());
        Game.Until(() => PosterContent.GetLocalStandin(3, out _) == StandinKind.Failed, what: "the failure");
        Assert.True(Logged("failed: downloaded file failed hash verification"));
        // The failed picture shows 100 % with the failed mark.
        Assert.True(Reads(Picture(4), c => { c.SetPercent(100); c.SetFailed(); }));
        // The correct file is back, but after 3000 frames the poster is still Failed; only 700
        // frames later does the second try arrive.
        File.WriteAllBytes(file, video);
        Game.Frames(3000);
        Assert.Equal(StandinKind.Failed, PosterContent.GetLocalStandin(3, out _));
        Game.Frames(700);
        Game.Until(() => Poster(4).GetComponent<VideoPlayer>() is { } v && v.url == done, what: "the second try");
    }

    // ---- 4. Videos above Max Video Poster Resolution are not played ----

    [Fact]
    public void AVideoAboveTheCapShowsVideoOffAndOneWithinDecodesAtItsPrintedSize()
    {
        var transform = Entry<string>("Poster Transform", "Poster2 Transform");
        try
        {
            // Poster 2 at scale 0.5 makes its 1280×720 video decode at 640×360.
            transform.Value = "0.5, 0, 0, 0";
            Game.Leave();
            Clear();
            // Hosting locally with a 3840×2160 and a 1280×720 video, the first above a 1080 cap.
            PutPack(Pack, new[] { ("poster1.mp4", Mp4(3840, 2160)), ("poster2.mp4", Mp4(1280, 720)) });
            PosterScene.Menu("MovePostersCap");
            Game.Host();
            PosterScene.Ship();
            Game.Until(() => Poster(2)?.GetComponent<VideoPlayer>() is { isPrepared: true }, what: "the video");
            Assert.Null(Poster(1).GetComponent<VideoPlayer>());
            // Poster 1 has no video player and shows the video-off picture instead.
            Assert.True(Reads(Picture(1), c => c.SetVideoOff()));
            Assert.Equal((640, 360), (Poster(2).GetComponent<VideoPlayer>().targetTexture.width, Poster(2).GetComponent<VideoPlayer>().targetTexture.height));
        }
        finally
        {
            // Restores this process's poster 2 transform for later tests.
            transform.Value = "1, 0, 0, 0";
        }
    }

    // ---- 5. The host's play, pause and seek reach the joiner ----

    [Fact]
    public void TheHostsPauseAndSeekReachTheJoinerWhoseDriftIsCorrected()
    {
        var pack = new[] { ("poster4.mp4", Mp4(1280, 720)) };
        // The host seeks poster 4 to 7 s and pauses it once this process has joined.
        Join(pack, pack, scene: "Video = 7\n");
        Game.Until(() => Poster(4).GetComponent<VideoPlayer>() is { isPrepared: true, isPlaying: false } v && Math.Abs(v.time - 7) < 0.01, what: "the host's pause at 7 s");
        var video = Poster(4).GetComponent<VideoPlayer>();
        // Moving the joiner's video to 3 s is drift; one frame later it is back at the host's 7 s.
        video.time = 3;
        Game.Frames(1);
        Assert.Equal(7, video.time, 2);
    }

    // ---- 6. The board in front of a poster lists who is missing it ----

    [Fact]
    public void TheBoardListsTheDownloadingPlayerUntilHeHasThePoster()
    {
        var video = Mp4(1280, 720, 96 * 1024);
        string hex = PosterNet.ToHex(System.Security.Cryptography.SHA256.HashData(video));
        File.Delete(Path.Combine(CacheDir, hex + ".mp4"));
        File.Delete(Path.Combine(CacheDir, hex + ".part"));
        Join(new[] { ("poster4.mp4", video) }, new[] { ("poster1.png", Png(300, 300)) }, "[Content Transfer]\nTransferKBPerSecond = 32\n");
        // The board appears while this process downloads poster 4.
        Game.Until(() => PosterStandinOverlay.IsActive(3), what: "the board");
        PosterStandinOverlay.TryGetTexture(Poster(4), out var board);
        // The board is compared with a picture listing Player 1 at the same percent the local
        // download reports.
        Game.Until(() => PosterContent.GetLocalStandin(3, out byte p) == StandinKind.Downloading && p > 0
            && Reads(board, c => c.SetEntries(new() { ("Player 1", StandinKind.Downloading, p) })), what: "the list");
        // The board goes away once the poster has arrived.
        Game.Until(() => !PosterStandinOverlay.IsActive(3), what: "the board to go");
    }

    // ---- the rules ----

    [Fact]
    public void TheBoardGathersEachPlayersLatestReport()
    {
        Game.Host();
        Game.Frames(1);
        // Starts from an empty report table so only these reports count.
        PosterStandinSync.Reset();
        // A percent of 150 is listed as 100.
        PosterStandinSync.OnReport(5, 0, (byte)StandinKind.Downloading, 150);
        PosterStandinSync.OnReport(6, 0, (byte)StandinKind.Failed, 0);
        // Kind 9 is no StandinKind, and client 7 never appears in the list.
        PosterStandinSync.OnReport(7, 0, 9, 0);
        // Client 6's later Ready report replaces its Failed one, and Ready players are not listed.
        PosterStandinSync.OnReport(6, 0, (byte)StandinKind.Ready, 0);
        var entries = (List<StandinEntry>)typeof(PosterStandinSync).GetMethod("Aggregate", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { 0 })!;
        Assert.Equal(new[] { (5UL, StandinKind.Downloading, (byte)100) }, entries.Select(e => (e.ClientId, e.Kind, e.Percent)));
        // A client that leaves is dropped from the list.
        PosterStandinSync.OnClientLeft(5);
        Assert.Empty((List<StandinEntry>)typeof(PosterStandinSync).GetMethod("Aggregate", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { 0 })!);
    }

    [Theory]
    [InlineData(1280, 720, 0, true, 1280, 720)]
    [InlineData(720, 1280, 0, true, 720, 1280)]
    [InlineData(1280, 720, -1, false, 0, 0)]
    [InlineData(1280, 720, 1, false, 0, 0)]
    public void TheVideoSizeIsReadFromTheFirstVideoTrackInTheMp4Header(int width, int height, int damage, bool ok, int w, int h)
    {
        var data = Mp4(width, height);
        // Cutting the last 30 bytes leaves a header too short to read.
        if (damage < 0) data = data.Take(data.Length - 30).ToArray();
        // Four bytes in front shift every box, so the header no longer parses.
        if (damage > 0) data = System.Text.Encoding.ASCII.GetBytes("free").Concat(data).ToArray();
        string path = Path.Combine(Game.Root, "header.mp4");
        Directory.CreateDirectory(Game.Root);
        File.WriteAllBytes(path, data);
        // On failure both sizes come back as 0.
        Assert.Equal((ok, w, h), (PosterVideoHeader.TryReadSize(path, out int rw, out int rh), rw, rh));
    }

    [Theory]
    [InlineData(3840, 2160, 1080, true)]
    [InlineData(1080, 1920, 1080, false)]
    [InlineData(640, 360, 0, true)]
    public void OnlyVideosAboveTheCapAreOff(int width, int height, int cap, bool off)
    {
        var entry = Entry<int>("Game Rendering", "Max Video Poster Resolution (p)");
        // The cases expect a portrait 1080×1920 within a 1080 cap and even 640×360 off under a cap
        // of 0.
        entry.Value = cap;
        Assert.Equal(off, PosterContent.IsVideoOverMyLimit(width, height, true));
        entry.Value = 1080;
    }

    [Fact]
    public void ADownloadNeedsItsSizeAndTheHeadroomFree()
    {
        Assert.True(PosterContent.HasRoomFor(1024, out _));
        // No disk has room for half of long.MaxValue bytes, so the reason string is filled.
        Assert.False(PosterContent.HasRoomFor(long.MaxValue / 2, out string why));
        Assert.StartsWith("not enough free disk space", why);
    }

    [Theory]
    [InlineData(10000, 100000, 8192)]
    [InlineData(100000, 100000, 98304)]
    [InlineData(5000, 0, 0)]
    public void AResumeStartsAtTheLastWholeBlockOfThePartAndLeavesTheLastChunk(int part, int size, long resume)
    {
        // The size is what the resume point is held within; a first hash byte of 0xAB gives the
        // part file a name of its own.
        var entry = new PosterContentEntry { Hash = new byte[32], Size = size, Ext = 1 };
        entry.Hash[0] = 0xAB;
        Directory.CreateDirectory(PosterContent.CacheDir);
        File.WriteAllBytes(Path.Combine(PosterContent.CacheDir, entry.HashHex + ".part"), new byte[part]);
        // The second slot receives the out parameter from the reflected call.
        var args = new object[] { entry, 0L };
        typeof(PosterNet).GetMethod("GetResumePoint", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        File.Delete(Path.Combine(PosterContent.CacheDir, entry.HashHex + ".part"));
        // Resume lands on a multiple of 8192 bytes: 10000 gives 8192, and a complete 100000 gives
        // 98304, leaving the last chunk; a size of 0 gives 0.
        Assert.Equal(resume, (long)args[1]);
    }

    [Fact]
    public void AManifestOfMoreThan32EntriesIsIgnored()
    {
        Game.Leave();
        var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(true);
        // A manifest of 33 entries, one over the limit, is logged and ignored.
        w.WriteValueSafe(33);
        logMark = Game.Log.Count;
        typeof(PosterNet).GetMethod("OnManifestMessage", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { 0UL, new FastBufferReader(w, Unity.Collections.Allocator.Temp) });
        Assert.True(Logged("ignoring manifest with implausible entry count 33"));
    }

    [Theory]
    [InlineData(2, 100, null)]
    [InlineData(3, 100, "received an out-of-order or oversized chunk")]
    [InlineData(2, 40000, "received an out-of-order or oversized chunk")]
    public void AChunkIsTakenOnlyInOrderAndWithinItsSize(int index, int length, string failure)
    {
        Game.Leave();
        // A transfer waiting for chunk 2 of 32768 bytes within a 100000-byte file is set as the
        // current one.
        var type = typeof(PosterNet).GetNestedType("ClientTransfer", BindingFlags.NonPublic)!;
        var transfer = Activator.CreateInstance(type)!;
        string reason = null;
        using var part = new FileStream(Path.Combine(Game.Root, "chunk.part"), FileMode.Create);
        var values = new Dictionary<string, object>
        {
            ["Id"] = 7UL, ["Entry"] = new PosterContentEntry { Size = 100000 }, ["HeadReceived"] = true, ["ChunkBytes"] = 32768, ["NextIndex"] = 2,
            ["Buffer"] = new byte[32768], ["Stream"] = part, ["OnDone"] = new Action<PosterContentEntry, bool, string>((e, ok, why) => reason = why),
        };
        foreach (var (field, value) in values) type.GetField(field)!.SetValue(transfer, value);
        var current = typeof(PosterNet).GetField("_clientTransfer", BindingFlags.NonPublic | BindingFlags.Static)!;
        current.SetValue(null, transfer);
        // The chunk message is the transfer id, the chunk index, the length and then the bytes.
        var w = new FastBufferWriter(16 + length, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(7UL);
        w.WriteValueSafe(index);
        w.WriteValueSafe(length);
        w.WriteBytesSafe(new byte[length]);
        typeof(PosterNet).GetMethod("OnChunkMessage", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { 0UL, new FastBufferReader(w, Unity.Collections.Allocator.Temp) });
        // The current transfer is cleared so later tests do not see it.
        current.SetValue(null, null);
        Assert.Equal(failure, reason);
        // An accepted 100-byte chunk counts 100 received; a rejected one (index 3, or 40000 bytes
        // over 32768) counts none.
        Assert.Equal(failure == null ? 100L : 0L, (long)type.GetField("Received")!.GetValue(transfer)!);
    }

    /// <summary>Whether the texture shows what a progress picture of its size shows in the given state.</summary>
    private static bool Reads(Texture texture, Action<PosterProgressCanvas> state)
    {
        // Draws a progress picture of the same size in the given state and compares it pixel by
        // pixel.
        var canvas = new PosterProgressCanvas(texture.width, texture.height);
        state(canvas);
        bool same = ((Texture2D)texture).GetPixels32().Select(c => (c.r, c.g, c.b, c.a)).SequenceEqual(canvas.Texture.GetPixels32().Select(c => (c.r, c.g, c.b, c.a)));
        canvas.Dispose();
        return same;
    }

    // ---- files made for the tests (the picture and video makers of MovePostersTests) ----

    private static byte[] Png(int width, int height) => Make("Png", width, height);

    private static byte[] Mp4(int width, int height, int padding = 0)
    {
        var header = Make("Mp4", width, height);
        var mdat = new byte[8 + padding];
        // Seeded with the padding, so equal arguments give equal bytes and equal hashes across
        // calls.
        new System.Random(padding).NextBytes(mdat);
        // The first four bytes hold the box length big-endian, e.g. padding 160 KB gives 8 +
        // 163840 = 163848 bytes.
        mdat[0] = (byte)(mdat.Length >> 24);
        mdat[1] = (byte)(mdat.Length >> 16);
        mdat[2] = (byte)(mdat.Length >> 8);
        mdat[3] = (byte)mdat.Length;
        "mdat"u8.ToArray().CopyTo(mdat, 4);
        return header.Concat(mdat).ToArray();
    }

    /// <summary>
    /// Calls the static Png or Mp4 maker of MovePostersTests by reflection.
    /// </summary>
    private static byte[] Make(string what, int width, int height) =>
        (byte[])typeof(MovePostersTests).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { width, height })!;
}
