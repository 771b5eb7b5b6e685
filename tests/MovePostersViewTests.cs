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
public class MovePostersViewTests
{
    private const string Guid = "galvaNo.MovePosters";
    private static readonly List<GameObject> Scene = new List<GameObject>();

    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

    private static T Add<T>(string name, params Type[] more) where T : Component
    {
        var go = new GameObject(name, more);
        Scene.Add(go);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// The ship with its HUD (a root canvas holding the player's screen and the HUD beside it),
    /// the player standing still with a visor, and CustomPosters' four posters (poster 4 a video).
    /// </summary>
    private static PlayerControllerB Ship()
    {
        Game.Start();
        if (!Game.Network.IsListening) Game.Host();
        foreach (var go in Scene) if (go) UnityEngine.Object.DestroyImmediate(go);
        Scene.Clear();
        LayerMask.SetLayerName(26, "PlaceableObject");
        LayerMask.SetLayerName(8, "Room");
        string folder = Path.Combine(Paths.PluginPath, "CustomPosters", "posters");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "poster1.png"), Media.Png(1000, 1400));
        File.WriteAllBytes(Path.Combine(folder, "poster2.png"), Media.Png(800, 600));
        File.WriteAllBytes(Path.Combine(folder, "poster3.png"), Media.Png(600, 600));
        File.WriteAllBytes(Path.Combine(folder, "poster4.mp4"), Media.Mp4(1280, 720));

        var network = Add<GameNetworkManager>("GameNetworkManager");
        network.currentSaveFileName = "MovePostersView";
        var player = Add<PlayerControllerB>("Player");
        var eye = new GameObject("Camera");
        eye.transform.SetParent(player.transform, false);
        player.gameplayCamera = eye.AddComponent<Camera>();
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

        var prefab = new GameObject("ClassicPaintingContainer");
        Scene.Add(prefab);
        prefab.AddComponent<Unity.Netcode.NetworkObject>();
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

        Add<ShipBuildModeManager>("ShipBuildModeManager");
        var round = Add<StartOfRound>("StartOfRound");
        round.localPlayerController = player;
        round.allPlayerScripts = new[] { player };
        round.activeCamera = player.gameplayCamera;
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit" });
        round.LoadUnlockables();
        Game.Until(() => Shell(4) != null && Poster(4) != null && PosterVideoSync.GetVideo(3) is { isPlaying: true }, what: "the posters");
        Game.Frames(2);
        return player;
    }

    private static GameObject Shell(int n) => GameObject.Find($"MovePosters_Poster{n}_Shell");

    private static GameObject Poster(int n) => CustomPosters.PosterManager.CreatedPosters.FirstOrDefault(p => p && p.name == "Poster" + n);

    /// <summary>The player stands before poster n's front and looks at its middle.</summary>
    private static void Face(PlayerControllerB player, int n, float distance = 1.5f)
    {
        var poster = Poster(n).transform.position;
        var from = poster + PosterBody.FrontDirection(Poster(n)) * distance;
        player.transform.position = from;
        player.transform.rotation = Quaternion.LookRotation(poster - from, Vector3.up);
    }

    private static float Seconds(float seconds)
    {
        Game.Frames(Mathf.RoundToInt(seconds * 60f));
        return seconds;
    }

    /// <summary>The overlay copy of poster n on the HUD's screen, and its opacity (0 when there is none).</summary>
    private static float Overlay(int n)
    {
        var overlay = GameObject.Find("MovePosters_Overlay_" + n);
        return overlay != null && overlay.activeInHierarchy ? overlay.GetComponent<PosterOverlayGraphic>().color.a : 0f;
    }

    private static float HudAlpha() => GameObject.Find("IngamePlayerHUD").GetComponent<CanvasGroup>()?.alpha ?? 1f;

    [Fact]
    public void StaringAtAPosterFadesInItsSharpCopyAndHidesTheHud()
    {
        var player = Ship();
        var visor = player.localVisor.GetComponent<MeshRenderer>();
        Face(player, 1);
        Seconds(1.6f);
        Assert.Equal(0f, Overlay(1));
        Seconds(0.5f);
        Assert.InRange(Overlay(1), 0.2f, 0.8f);
        Seconds(0.5f);
        Assert.Equal(1f, Overlay(1), 2);
        Assert.Equal(0f, HudAlpha(), 2);
        Assert.False(visor.enabled);
        Assert.Same(HUDManager.Instance.playerScreenTexture.transform, GameObject.Find("MovePosters_Overlay_1").transform.parent);

        player.transform.position += new Vector3(0f, 0f, 0.2f);
        Seconds(0.5f);
        Assert.Equal(0f, Overlay(1));
        Assert.Equal(1f, HudAlpha());
        Assert.True(visor.enabled);
    }
}

/// <summary>Small picture and video files for the poster pack.</summary>
internal static class Media
{
    internal static byte[] Png(int width, int height)
    {
        var raw = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + width * 3];
            for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
        }
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        header[8] = 8;
        header[9] = 2;
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }
            .Concat(Chunk("IHDR", header)).Concat(Chunk("IDAT", raw.ToArray())).Concat(Chunk("IEND", Array.Empty<byte>())).ToArray();
    }

    private static byte[] Chunk(string type, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var chunk = new byte[body.Length + 8];
        BigEndian(chunk, 0, (uint)data.Length);
        body.CopyTo(chunk, 4);
        BigEndian(chunk, chunk.Length - 4, ~crc);
        return chunk;
    }

    private static void BigEndian(byte[] into, int at, uint value)
    {
        for (int i = 0; i < 4; i++) into[at + i] = (byte)(value >> (24 - 8 * i));
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(c => c).ToArray();
        var box = new byte[8 + body.Length];
        BigEndian(box, 0, (uint)box.Length);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    /// <summary>The header of an MP4 with one video track of the given size, ten seconds long.</summary>
    internal static byte[] Mp4(int width, int height)
    {
        var mvhd = new byte[100];
        BigEndian(mvhd, 12, 1000);
        BigEndian(mvhd, 16, 10000);
        var tkhd = new byte[84];
        BigEndian(tkhd, 76, (uint)width << 16);
        BigEndian(tkhd, 80, (uint)height << 16);
        var hdlr = new byte[25];
        System.Text.Encoding.ASCII.GetBytes("vide").CopyTo(hdlr, 8);
        return Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom0000"))
            .Concat(Box("moov", Box("mvhd", mvhd), Box("trak", Box("tkhd", tkhd), Box("mdia", Box("hdlr", hdlr)))))
            .ToArray();
    }
}
