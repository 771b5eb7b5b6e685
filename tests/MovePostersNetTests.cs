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
    private ConfigEntry<string> video = null!;
    private ConfigEntry<bool> ship = null!;
    private bool built;
    private bool acted;

    private void Awake()
    {
        video = Config.Bind("Scene", "Video", "", "Host: seek poster 4's video to these seconds and pause it when a player joins.");
        ship = Config.Bind("Scene", "Ship", false, "Build the ship.");
        if (ship.Value) Menu("MovePostersNet").Start();
    }

    private void Update()
    {
        if (!ship.Value) return;
        if (!built)
        {
            built = true;
            Ship();
        }
        var network = NetworkManager.Singleton;
        if (!acted && video.Value != "" && network.ConnectedClientsIds.Count > 1 && PosterVideoSync.GetVideo(3) is { isPrepared: true })
        {
            acted = true;
            PosterVideoSync.HostSeek(3, double.Parse(video.Value));
            PosterVideoSync.HostTogglePause(3);
        }
    }

    /// <summary>What the game has before a lobby opens: its network manager and the painting prefab.</summary>
    public static GameNetworkManager Menu(string save)
    {
        LayerMask.SetLayerName(26, "PlaceableObject");
        LayerMask.SetLayerName(8, "Room");
        var prefab = new GameObject("ClassicPaintingContainer");
        prefab.AddComponent<NetworkObject>();
        var parent = prefab.AddComponent<AutoParentToShip>();
        parent.enabled = false;
        var placeable = new GameObject("PlacementCollider");
        placeable.transform.SetParent(prefab.transform, false);
        var ship = placeable.AddComponent<PlaceableShipObject>();
        ship.placeObjectCollider = placeable.AddComponent<BoxCollider>();
        ship.placeObjectCollider.enabled = false;
        ship.parentObject = parent;
        placeable.AddComponent<MeshFilter>();
        placeable.AddComponent<MeshRenderer>();
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        network.currentSaveFileName = save;
        return network;
    }

    /// <summary>The ship: a player, the build mode, a wall and the round, whose start hangs CustomPosters' posters.</summary>
    public static StartOfRound Ship()
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        GameNetworkManager.Instance.localPlayerController = player;
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.gameObject.layer = 8;
        wall.transform.position = new Vector3(6f, 2.5f, -20f);
        wall.size = new Vector3(10f, 5f, 0.2f);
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
    private const string Guid = "galvaNo.MovePosters";
    private static readonly string Pack = Path.Combine(Paths.PluginPath, "CustomPosters", "posters");
    private static readonly string CacheDir = Path.Combine(AppContext.BaseDirectory, "transferred");
    private readonly List<IDisposable> examples = new List<IDisposable>();
    private int logMark;

    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

    private bool Logged(string text) => Game.Log.Skip(logMark).Any(l => l.Contains(text));

    private static GameObject Poster(int n) => CustomPosters.PosterManager.CreatedPosters.FirstOrDefault(p => p && p.name == "Poster" + n);

    private static float Width(GameObject poster) => Mathf.Abs(poster.GetComponent<MeshFilter>().sharedMesh.bounds.size.x * poster.transform.lossyScale.x);

    private static Texture Picture(int n) => Poster(n)?.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap");

    public void Dispose()
    {
        Game.Leave();
        Game.Frames(2);
        foreach (var example in examples) example.Dispose();
        File.WriteAllLines("/tmp/h003b_game.log", Game.Log.Skip(logMark)); // DEBUG
        File.WriteAllLines("/tmp/h003b_example.log", ((Example)examples[0]).Log); // DEBUG
    }

    /// <summary>
    /// Starts an example hosting a ship with the given pack (and config, and save keys), then
    /// joins it from here with this process's own pack; the ship is built once joined.
    /// </summary>
    private Example Join((string File, byte[] Data)[] hostPack, (string File, byte[] Data)[] ownPack, string config = "", string save = "")
    {
        Game.Start();
        Game.Leave();
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.name is "ClassicPaintingContainer" or "GameNetworkManager" or "Player" or "ShipBuildModeManager" or "Wall" or "StartOfRound" or "Camera"))
        {
            UnityEngine.Object.DestroyImmediate(go);
        }
        var example = new Example(false, Game.FreePort(), ("tests.posterscene.cfg", "[Scene]\nShip = true\n"), (Guid + ".cfg", config));
        examples.Add(example);
        PutPack(Path.Combine(example.Root, "BepInEx", "plugins", "CustomPosters", "posters"), hostPack);
        if (save != "") Write(Path.Combine(example.Root, "PersistentData", "MovePostersNet"), save);
        PutPack(Pack, ownPack);
        PosterScene.Menu("MovePostersNetJoiner");
        Game.Frames(1);
        logMark = Game.Log.Count;
        Game.Join(example);
        PosterScene.Ship();
        Game.Until(() => Poster(4) != null, what: "the posters");
        return example;
    }

    private static void PutPack(string folder, (string File, byte[] Data)[] pack)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        foreach (var (file, data) in pack) File.WriteAllBytes(Path.Combine(folder, file), data);
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static (string, byte[])[] Pictures(params (int W, int H)[] sizes) =>
        sizes.Select((s, i) => ("poster" + (i + 1) + ".png", Png(s.W, s.H))).ToArray();

    // ---- 1. The joiner's posters follow the host's placement, scale, size, tilt and stored flag ----

    [Fact]
    public void AJoinerGetsTheHostsPlacementScaleSizeTiltAndStorage()
    {
        var pack = Pictures((1000, 1400), (800, 600), (600, 600), (500, 700));
        Join(pack, pack, "[Poster Transform]\nPoster3 Transform = 2, 0, 90, 5\n",
            "MovePosters_Poster2_Position\tVector3\t7,2,-19.9\nMovePosters_Poster2_Rotation\tVector3\t0,180,0\nMovePosters_Poster2_Moved\tbool\tTrue\nMovePosters_Poster4_Stored\tbool\tTrue\n");
        Game.Until(() => (Poster(2).transform.position - new Vector3(7f, 2f, -19.9f)).magnitude < 0.05f, what: "poster 2's place");
        Assert.Equal(180f, Poster(2).transform.eulerAngles.y, 1);
        Game.Until(() => Width(Poster(3)) > 1.1f, what: "poster 3's scale");
        Assert.Equal(1.2f, Width(Poster(3)), 2);
        Assert.Equal((2f, 5f), (PosterConfig.GetScale(2), PosterConfig.GetTiltZ(2)));
        Assert.Equal(5f, Mathf.DeltaAngle(0f, Poster(3).transform.eulerAngles.z), 1);
        Assert.True(PosterStorage.IsStored(3));
        Game.Frames(1300);
        Assert.False(Logged("does not have MovePosters"));
        Assert.False(Logged("different version"));
    }

    // ---- files made for the tests (the picture and video makers of MovePostersTests) ----

    private static byte[] Png(int width, int height) => Make("Png", width, height);

    private static byte[] Mp4(int width, int height, int padding = 0)
    {
        var header = Make("Mp4", width, height);
        var mdat = new byte[8 + padding];
        new System.Random(padding).NextBytes(mdat);
        mdat[0] = (byte)(mdat.Length >> 24);
        mdat[1] = (byte)(mdat.Length >> 16);
        mdat[2] = (byte)(mdat.Length >> 8);
        mdat[3] = (byte)mdat.Length;
        "mdat"u8.ToArray().CopyTo(mdat, 4);
        return header.Concat(mdat).ToArray();
    }

    private static byte[] Make(string what, int width, int height) =>
        (byte[])typeof(MovePostersTests).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { width, height })!;
}
