/*
 * Drives the MovePosters plug-in through whole ships built in the scene and through its
 * PosterConfig helpers. It checks build-mode moves, saved placements, live transform settings,
 * config migration, poster sizes from picture and video files, and download cache upkeep. Ship
 * wipes the posters folder and refills it with generated PNG or MP4 files. It then builds the
 * host's ship objects and waits until CustomPosters and the mod have made fresh posters and
 * shells. Every object a test makes goes into the static Scene list, which Dispose destroys along
 * with the mod's shells, while logMark splits the shared game log so Logged sees only lines
 * written after the last mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>003_moveposters, started by the loader stand-in; each test builds a ship of its own.</summary>
public class MovePostersTests : IDisposable
{
    /// <summary>
    /// Key of the plug-in in the loader's table of started plug-ins, and also the stem of its
    /// config file name.
    /// </summary>
    private const string Guid = "galvaNo.MovePosters";
    /// <summary>
    /// Static so that a second Ship call in the same test can clear the first ship's objects;
    /// Dispose empties it after each test.
    /// </summary>
    private static readonly List<GameObject> Scene = new List<GameObject>();
    /// <summary>
    /// Count of game log lines at the last mark; Ship sets it before the unlockables load, and
    /// tests reset it where only later lines should count.
    /// </summary>
    private static int logMark;

    /// <summary>The ship goes with its test, so no painting prefab or shell of it is left for other tests.</summary>
    public void Dispose()
    {
        // The if skips objects already destroyed elsewhere, which Unity's bool conversion reports
        // as false.
        foreach (var go in Scene) if (go) UnityEngine.Object.DestroyImmediate(go);
        Scene.Clear();
        ClearShells();
    }

    /// <summary>Takes the mod's shells away; one left behind would be picked up in another test's build mode.</summary>
    internal static void ClearShells()
    {
        // The mod holds one shell per poster, four in all, at indices 0 to 3, while Shell takes
        // numbers 1 to 4.
        for (int i = 0; i < 4; i++)
        {
            // The pattern skips a null reference and the bool check skips a Unity object that is
            // already destroyed.
            if (Shell(i + 1) is { } shell && shell) UnityEngine.Object.DestroyImmediate(shell);
        }
    }

    /// <summary>
    /// Reads a live entry of the running plug-in's config, so a change to Value reaches the mod at
    /// once; the cast throws if T does not match the entry's type.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

    /// <summary>
    /// True when any log line after logMark contains the text, so messages from earlier ships and
    /// tests never count.
    /// </summary>
    private static bool Logged(string text) => Game.Log.Skip(logMark).Any(l => l.Contains(text));

    /// <summary>
    /// Folder beside the test binaries that the cache test expects the mod to tidy.
    /// </summary>
    private static string CacheDir => Path.Combine(AppContext.BaseDirectory, "transferred");

    /// <summary>
    /// Two 64-character .png names; LeaveOldCache writes one as old and one as fresh.
    /// </summary>
    private static readonly string OldDownload = new string('a', 64) + ".png";
    private static readonly string FreshDownload = new string('b', 64) + ".png";

    /// <summary>The download cache as earlier sessions left it, before any plug-in starts.</summary>
    [ModuleInitializer]
    internal static void LeaveOldCache()
    {
        // Only the test run's own process; an instance of the example loads this assembly too.
        if (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name == "Example") return;
        // CreateDirectory does nothing when the folder exists, so files left from an earlier run
        // stay beside the new ones.
        Directory.CreateDirectory(CacheDir);
        // Writes a one-byte file and back-dates its write time by the given number of days; the
        // age is given only through that time.
        void Put(string name, double daysOld)
        {
            string path = Path.Combine(CacheDir, name);
            File.WriteAllBytes(path, new byte[] { 1 });
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        }
        // Part files of 8 and 2 days: the cache test expects only the 8-day one gone. Downloads of
        // 31 and 1 days: only the 31-day one gone. readme.txt, 100 days old, must survive, so a
        // name of neither kind is expected to be left alone whatever its age.
        Put("old.part", 8);
        Put("young.part", 2);
        Put(OldDownload, 31);
        Put(FreshDownload, 1);
        Put("readme.txt", 100);
    }

    /// <summary>
    /// Makes a named object with one component and records it in Scene, so Dispose or the next Ship
    /// removes it.
    /// </summary>
    private static T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Scene.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// A ship as the host loads a save: the build mode, a wall, a player, the painting prefab and
    /// the unlockables, then the round starts and CustomPosters hangs its four posters.
    /// </summary>
    private static (PlayerControllerB Player, ShipBuildModeManager Build) Ship(string save, params (string File, byte[] Data)[] pack)
    {
        // Start runs on every ship; a host is started only when the network is not already
        // serving, so later ships reuse the session.
        Game.Start();
        if (!Game.Network.IsServer) Game.Host();
        // The previous ship's poster 1 and shell 4 are kept so the wait below can tell the new
        // ones from leftovers with the same names.
        var (oldPoster, oldShell) = (Poster(1), Shell(4));
        // Objects from an earlier ship in this test go before the new one is built, so a test can
        // load the same save twice.
        foreach (var go in Scene) if (go) UnityEngine.Object.DestroyImmediate(go);
        Scene.Clear();
        // Names these two layers for the code under test; the wall below goes on layer 8, named
        // Room here.
        LayerMask.SetLayerName(26, "PlaceableObject");
        LayerMask.SetLayerName(8, "Room");
        string folder = Path.Combine(Paths.PluginPath, "CustomPosters", "posters");
        // The folder is wiped so pictures from an earlier pack neither add posters nor change
        // sizes.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // With no pack given, four PNGs of 1000x1400, 800x600, 600x600 and 500x700 pixels; at a
        // thousand pixels per unit poster 1 is 1.0 by 1.4 units.
        if (pack.Length == 0) pack = new[] { ("poster1.png", Png(1000, 1400)), ("poster2.png", Png(800, 600)), ("poster3.png", Png(600, 600)), ("poster4.png", Png(500, 700)) };
        foreach (var (file, data) in pack) File.WriteAllBytes(Path.Combine(folder, file), data);

        var network = Add<GameNetworkManager>("GameNetworkManager");
        network.currentSaveFileName = save;
        var player = Add<PlayerControllerB>("Player");
        // The camera is a child of the player, so turning the player in Look also turns the view.
        var eye = new GameObject("Camera");
        eye.transform.SetParent(player.transform, false);
        player.gameplayCamera = eye.AddComponent<Camera>();
        network.localPlayerController = player;

        // The painting prefab goes into Scene so it is destroyed with the ship.
        Scene.Add(PosterScene.PaintingPrefab());

        var build = Add<ShipBuildModeManager>("ShipBuildModeManager");
        // A 10 by 5 unit wall, 0.2 thick and centred at z = -20, so its front face is at z =
        // -19.9, where the build-mode test expects poster 1 to land.
        var wall = Add<BoxCollider>("Wall");
        wall.gameObject.layer = 8;
        wall.transform.position = new Vector3(6f, 2.5f, -20f);
        wall.size = new Vector3(10f, 5f, 0.2f);

        var round = Add<StartOfRound>("StartOfRound");
        round.localPlayerController = player;
        round.allPlayerScripts = new[] { player };
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit" });
        // The mark is taken just before the unlockables load, so Logged sees this ship's setup
        // messages and everything after them.
        logMark = Game.Log.Count;
        round.LoadUnlockables();
        // Waits for both a new shell 4 and a new poster 1; comparing against the old ones keeps a
        // leftover from an earlier ship from ending the wait.
        Game.Until(() => Shell(4) != null && Shell(4) != oldShell && Poster(1) != null && Poster(1) != oldPoster, what: "the poster shells");
        Game.Frames(2);
        return (player, build);
    }

    /// <summary>Poster n's shell as the mod holds it (a shell left by another test's ship may share its name).</summary>
    private static GameObject Shell(int n) => moveposters.PosterFeature.GetShell(n - 1);

    /// <summary>
    /// Finds a poster among those CustomPosters made, skipping destroyed ones; null when none is
    /// named Poster n.
    /// </summary>
    private static GameObject Poster(int n) => CustomPosters.PosterManager.CreatedPosters.FirstOrDefault(p => p && p.name == "Poster" + n);

    /// <summary>
    /// Puts the player at from and turns it towards at with world up kept upright, so the camera
    /// child looks at that point.
    /// </summary>
    private static void Look(PlayerControllerB player, Vector3 from, Vector3 at)
    {
        player.transform.position = from;
        player.transform.rotation = Quaternion.LookRotation(at - from, Vector3.up);
    }

    /// <summary>The poster's size in the world: its mesh bounds times its scale.</summary>
    private static Vector2 Size(GameObject poster)
    {
        // Abs keeps each side positive when a scale axis is negative, so a mirrored or turned
        // poster still reports its true width and height.
        var size = poster.GetComponent<MeshFilter>().sharedMesh.bounds.size;
        var scale = poster.transform.lossyScale;
        return new Vector2(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y));
    }

    /// <summary>
    /// Passes when the two points are less than the tolerance apart by distance, 0.02 units unless
    /// given.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void BuildModeMovesAPosterThroughItsShell()
    {
        var (player, build) = Ship("MovePostersBuild");
        var shell = Shell(1);
        var placeable = shell.GetComponentInChildren<PlaceableShipObject>();
        var unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID];
        Assert.Equal("MovePosters Poster 1", unlockable.unlockableName);
        // Poster 1 is 1000x1400 pixels, so its shell's placement box should be 1.0 wide and a
        // little over 1.4 tall.
        var box = (BoxCollider)placeable.placeObjectCollider;
        Assert.Equal(1.0f, box.size.x, 2);
        Assert.True(box.size.y > 1.4f);

        // Stands 1.5 units off the shell's -x side looking straight at it, so build mode starts on
        // this shell.
        Look(player, shell.transform.position + new Vector3(-1.5f, 0f, 0f), shell.transform.position);
        build.EnterBuildMode(default);
        Game.Frames(2);
        Assert.True(build.InBuildMode);
        // The ghost shown is the mod's own mesh, and the real poster's colliders stay off for as
        // long as build mode lasts.
        Assert.Equal("MovePosters_Ghost", build.ghostObjectMesh.mesh.name);
        Assert.All(Poster(1).GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));

        // Faces the wall from 2.5 units in front; the poster should land 0.01 in front of the face
        // at -19.9, turned to a yaw of 180, with its colliders back on.
        Look(player, new Vector3(6f, 2.5f, -17.5f), new Vector3(6f, 2.5f, -20f));
        Game.Frames(2);
        build.ConfirmBuildMode(default);
        Game.Frames(2);
        Near(new Vector3(6f, 2.5f, -19.89f), Poster(1).transform.position);
        Assert.Equal(180f, Poster(1).transform.eulerAngles.y, 1);
        Assert.All(Poster(1).GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
    }

    [Fact]
    public void PlacementIsSavedAndRestoredWithTheSave()
    {
        // A fresh save name per run keeps keys from earlier runs out of the result.
        string save = "MovePostersSave" + System.Guid.NewGuid().ToString("N");
        Ship(save);
        var placeable = Shell(2).GetComponentInChildren<PlaceableShipObject>();
        var at = new Vector3(7f, 2f, -19.9f);
        // Placing through the manager writes three keys for poster 2 into this save: moved,
        // position and rotation.
        ShipBuildModeManager.Instance.PlaceShipObject(at, new Vector3(0f, 180f, 0f), placeable);
        Assert.True(ES3.Load("MovePosters_Poster2_Moved", save, false));
        Near(at, ES3.Load("MovePosters_Poster2_Position", save, Vector3.zero));
        Assert.Equal(180f, ES3.Load("MovePosters_Poster2_Rotation", save, Vector3.zero).y, 1);

        // A second ship from the same save must put poster 2 and its shell back at the saved
        // point, while poster 1, never moved, has no key at all.
        Ship(save);
        Near(at, Poster(2).transform.position);
        Near(at, Shell(2).transform.position);
        Assert.False(ES3.KeyExists("MovePosters_Poster1_Moved", save));
    }

    [Fact]
    public void ATiltedRotationIsHealedToUpright()
    {
        string save = "MovePostersHeal" + System.Guid.NewGuid().ToString("N");
        Ship(save);
        var placeable = Shell(2).GetComponentInChildren<PlaceableShipObject>();
        // A rotation tilted 25 degrees on x and 10 on z is logged and stood upright: x and z go to
        // zero and the yaw stays within 3 degrees of 180; DeltaAngle lets 359.9 count as 0.
        ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(7f, 2f, -19.9f), new Vector3(25f, 180f, 10f), placeable);
        Assert.True(Logged("Poster 2 was placed with a non-upright rotation"));
        var placed = Poster(2).transform.eulerAngles;
        Assert.Equal(0f, Mathf.DeltaAngle(0f, placed.x), 1);
        Assert.Equal(0f, Mathf.DeltaAngle(0f, placed.z), 1);
        Assert.InRange(Mathf.DeltaAngle(180f, placed.y), -3f, 3f);

        // Keys written straight into the save give poster 3 a tilted rotation; loading must
        // straighten it too, keeping its yaw within 5 degrees of 90 and its position.
        ES3.Save("MovePosters_Poster3_Position", new Vector3(8f, 2f, -19.9f), save);
        ES3.Save("MovePosters_Poster3_Rotation", new Vector3(-30f, 90f, 15f), save);
        ES3.Save("MovePosters_Poster3_Moved", true, save);
        Ship(save);
        var restored = Shell(3).transform.eulerAngles;
        Assert.Equal(0f, Mathf.DeltaAngle(0f, restored.x), 1);
        Assert.Equal(0f, Mathf.DeltaAngle(0f, restored.z), 1);
        Assert.InRange(Mathf.DeltaAngle(90f, restored.y), -5f, 5f);
        Near(new Vector3(8f, 2f, -19.9f), Poster(3).transform.position);
    }

    [Fact]
    public void TransformSettingScalesAndTurnsThePosterLive()
    {
        // Game is started first so the plug-in and its config exist before any entry is read.
        Game.Start();
        var entry = Entry<string>("Poster Transform", "Poster1 Transform");
        var third = Entry<string>("Poster Transform", "Poster3 Transform");
        // Poster 3's current text is kept so it can be restored once its check is done.
        string thirdDefault = third.Value;
        entry.Value = "1, 0, 118.23, 0";
        third.Value = "2, 0, 90, 5";
        Ship("MovePostersTransform");
        // The untouched default takes CustomPosters' layout rotation (90); a configured rotation
        // turns the host's unmoved poster with its shell from the start.
        Assert.Equal(90f, Shell(1).transform.eulerAngles.y, 1);
        Assert.Equal(90f, Poster(1).transform.eulerAngles.y, 1);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 90f, 5f), Shell(3).transform.rotation), 1);
        Assert.Equal(0f, Quaternion.Angle(Shell(3).transform.rotation, Poster(3).transform.rotation), 1);
        third.Value = thirdDefault;

        // Scale 2 on the 1000x1400 picture gives 2.0 by 2.8 units one frame later, and the yaw of
        // 45 turns shell and poster together, all without a new ship.
        entry.Value = "2, 0, 45, 0";
        Game.Frames(1);
        Assert.Equal(2.0f, Size(Poster(1)).x, 2);
        Assert.Equal(2.8f, Size(Poster(1)).y, 2);
        Assert.Equal(45f, Shell(1).transform.eulerAngles.y, 1);
        Assert.Equal(45f, Poster(1).transform.eulerAngles.y, 1);

        // A value with three parts is rejected and logged with the expected form; the poster keeps
        // the last good scale of 2.
        entry.Value = "big, 0, 0";
        Assert.True(Logged("Poster 1 transform \"big, 0, 0\" is not \"s, x, y, z\""));
        Assert.Equal(2.0f, Size(Poster(1)).x, 2);
        entry.Value = "1, 0, 118.23, 0";
    }

    [Fact]
    public void OldScaleAndRotationSettingsAreMigratedOnce()
    {
        // Starts an Example instance on a free port, handing it a config file that holds old Scale
        // and Rotation entries beside a Transform entry for poster 1.
        using var example = new Example(false, Game.FreePort(), (Guid + ".cfg",
            "[Poster Transform]\nPoster1 Transform = 3, 0, 10, 0\n[Poster Scaling]\nPoster1 Scale = 2\nPoster2 Scale = 1.5\n" +
            "[Poster Rotation]\nPoster2 Rotation = 0, 30, 0\nPoster3 Rotation = bad\n"));
        string cfg = example.ConfigPath(Guid + ".cfg");
        string text = "";
        // Polls the file until the instance has written a Transform entry for poster 4, the last
        // one.
        Game.Until(() => (text = Read(cfg)).Contains("Poster4 Transform ="), what: "the example's config");
        // Poster 2's old scale 1.5 and rotation 0, 30, 0 fold into one line; poster 3's unreadable
        // rotation gives way to a default; poster 1's Transform stays as it was despite its old
        // Scale of 2; poster 4, with no old entries, gets its default.
        Assert.Contains("Poster2 Transform = 1.5, 0, 30, 0", text);
        Assert.Contains("Poster3 Transform = 1, 0, 180, -3.67", text);
        Assert.Contains("Poster1 Transform = 3, 0, 10, 0", text);
        Assert.Contains("Poster4 Transform = 1, 0, 62.03, 2.68", text);
    }

    /// <summary>
    /// Returns an empty string for a missing file or one the other process holds open, so the poll
    /// simply tries again.
    /// </summary>
    private static string Read(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (IOException)
        {
            return "";
        }
    }

    [Fact]
    public void PosterSizeFollowsItsPictureOrVideo()
    {
        // Poster 2 is a small 320x240 picture and poster 4 an MP4 header of 1280x720, which at a
        // thousand pixels per unit should give 0.32 by 0.24 and 1.28 by 0.72.
        Ship("MovePostersSize", ("poster1.png", Png(1000, 1400)), ("poster2.png", Png(320, 240)), ("poster3.png", Png(600, 600)), ("poster4.mp4", Mp4(1280, 720)));
        Game.Frames(3);
        Assert.Equal(new Vector2(1.0f, 1.4f), Size(Poster(1)));
        Assert.Equal(new Vector2(0.6f, 0.6f), Size(Poster(3)));
        Assert.Equal(new Vector2(0.32f, 0.24f), Size(Poster(2)));
        Assert.Equal(1.28f, Size(Poster(4)).x, 2);
        Assert.Equal(0.72f, Size(Poster(4)).y, 2);
    }

    [Fact]
    public void DownloadCacheDropsStalePartsAndUnusedDownloads()
    {
        Ship("MovePostersCache");
        // Both removals are polled because the upkeep may finish after the ship is up; the three
        // kept files are checked once both are gone.
        Game.Until(() => !File.Exists(Path.Combine(CacheDir, "old.part")), what: "the cache upkeep");
        Game.Until(() => !File.Exists(Path.Combine(CacheDir, OldDownload)), what: "the cache upkeep");
        Assert.True(File.Exists(Path.Combine(CacheDir, "young.part")));
        Assert.True(File.Exists(Path.Combine(CacheDir, FreshDownload)));
        Assert.True(File.Exists(Path.Combine(CacheDir, "readme.txt")));
    }

    [Fact]
    public void LoggingSwitchesSilenceEachLevel()
    {
        var info = Entry<bool>("Logging", "LogInfo");
        var warnings = Entry<bool>("Logging", "LogWarnings");
        var errors = Entry<bool>("Logging", "LogErrors");
        var transform = Entry<string>("Poster Transform", "Poster2 Transform");
        // Every switch here is shared with later tests, so the finally puts back info off,
        // warnings and errors on, and poster 2's transform.
        try
        {
            info.Value = true;
            var (player, build) = Ship("MovePostersLog");
            Look(player, Shell(1).transform.position + new Vector3(-1.5f, 0f, 0f), Shell(1).transform.position);
            build.EnterBuildMode(default);
            Game.Frames(2);
            // With info on, entering build mode logs a press message and a ghost diagnostic.
            Assert.True(Logged("EnterBuildMode pressed."));
            Assert.True(Logged("GHOST DIAG"));
            build.CancelBuildMode();

            info.Value = false;
            // Marks the log again so the earlier info lines do not count against the silenced run.
            logMark = Game.Log.Count;
            build.EnterBuildMode(default);
            Game.Frames(2);
            Assert.True(build.InBuildMode);
            Assert.False(Logged("EnterBuildMode pressed."));
            build.CancelBuildMode();

            // An unparsable transform logs a warning while warnings are on; with them off the next
            // bad value logs nothing.
            transform.Value = "oops";
            Assert.True(Logged("Poster 2 transform \"oops\""));
            warnings.Value = false;
            transform.Value = "oops again";
            Assert.False(Logged("Poster 2 transform \"oops again\""));

            var placeable = Shell(3).GetComponentInChildren<PlaceableShipObject>();
            // With no parent object a placement logs an error naming the unlockable id; with
            // errors off a second placement logs nothing.
            placeable.parentObject = null;
            build.PlaceShipObject(new Vector3(8f, 2f, -19.9f), new Vector3(0f, 180f, 0f), placeable);
            Assert.True(Logged($"Poster id={placeable.unlockableID} has no AutoParentToShip."));
            errors.Value = false;
            logMark = Game.Log.Count;
            build.PlaceShipObject(new Vector3(8f, 2f, -19.9f), new Vector3(0f, 180f, 0f), placeable);
            Assert.False(Logged("has no AutoParentToShip."));
        }
        finally
        {
            info.Value = false;
            warnings.Value = true;
            errors.Value = true;
            transform.Value = "1, 0, 0, 0";
        }
    }

    /// <summary>
    /// Accepted: four comma-separated numbers, or parentheses with a semicolon and spaces as
    /// separators. Rejected: scale 0 or negative, three numbers, NaN, and a comma used as a decimal
    /// point, which reads as five numbers. A rejection still sets scale 1 and no rotation.
    /// </summary>
    [Theory]
    [InlineData("2, 10, 20, 30", true, 2f, 10f, 20f, 30f)]
    [InlineData("(1.5; 0 90 0)", true, 1.5f, 0f, 90f, 0f)]
    [InlineData("0, 0, 0, 0", false, 1f, 0f, 0f, 0f)]
    [InlineData("-1, 0, 0, 0", false, 1f, 0f, 0f, 0f)]
    [InlineData("1, 0, 0", false, 1f, 0f, 0f, 0f)]
    [InlineData("1, NaN, 0, 0", false, 1f, 0f, 0f, 0f)]
    [InlineData("1,5, 0, 0, 0", false, 1f, 0f, 0f, 0f)]
    public void TransformTextIsParsedStrictly(string text, bool ok, float scale, float x, float y, float z)
    {
        Assert.Equal(ok, moveposters.PosterConfig.TryParseTransform(text, out float s, out Vector3 r));
        Assert.Equal(scale, s);
        Assert.Equal(new Vector3(x, y, z), r);
    }

    [Fact]
    public void TransformIsFormattedWrappedAndRounded()
    {
        // Scale rounds to three decimals, 1.23456 to 1.235; angles wrap into -180 to 180 and round
        // to two, 370.126 to 10.13 and 270 to -90, and -0.001 is written as 0, not -0.
        Assert.Equal("1.235, 10.13, -90, 0", moveposters.PosterConfig.FormatTransform(1.23456f, new Vector3(370.126f, 270f, -0.001f)));
    }

    [Fact]
    public void PixelsBecomeUnitsAtAThousandPerUnitTimesScale()
    {
        // 1920x1080 pixels at a thousand per unit is 1.92 by 1.08; with scale 1 the size passes
        // through unchanged, and a zero depth in the shell scale comes back as 1.
        Assert.Equal(new Vector2(1.92f, 1.08f), moveposters.PosterConfig.PixelsToUnity(1920, 1080));
        Assert.Equal(new Vector2(0.5f, 0.5f), moveposters.PosterConfig.GetPhysicalSize(1, 0, 700, new Vector2(0.5f, 0.5f)));
        Assert.Equal(new Vector3(1f, 1f, 1f), moveposters.PosterConfig.GetShellVisualScale(1, 0, 0, new Vector3(1f, 1f, 0f)));
    }

    [Fact]
    public void PlayerTransformsAreClampedAndWrapped()
    {
        Ship("MovePostersClamp");
        var allow = Entry<bool>("Poster Transform", "AllowPlayerChanges");
        var entry = Entry<string>("Poster Transform", "Poster4 Transform");
        try
        {
            allow.Value = true;
            // With player changes allowed, scale 250 is held to 100 and 0.001 raised to 0.01, and
            // angles wrap (270 to -90, 540 to 180, -190 to 170); once disallowed, a request leaves
            // the entry unchanged.
            moveposters.PosterConfig.ApplyTransformFromPlayer(3, 250f, new Vector3(270f, 540f, -190f));
            Assert.Equal("100, -90, 180, 170", entry.Value);
            moveposters.PosterConfig.ApplyTransformFromPlayer(3, 0.001f, Vector3.zero);
            Assert.Equal("0.01, 0, 0, 0", entry.Value);
            allow.Value = false;
            moveposters.PosterConfig.ApplyTransformFromPlayer(3, 5f, Vector3.zero);
            Assert.Equal("0.01, 0, 0, 0", entry.Value);
        }
        finally
        {
            allow.Value = false;
            // Poster 4's default text, the same the migration test expects.
            entry.Value = "1, 0, 62.03, 2.68";
        }
    }

    // ---- files made for the tests ----

    private static byte[] Png(int width, int height)
    {
        // The image data is one zlib stream of rows, each a filter byte of 0 followed by three
        // zero bytes per pixel, so every pixel is black.
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + width * 3];
            for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
        }
        var png = new MemoryStream();
        // The PNG signature, then an IHDR of big-endian width and height, bit depth 8 and colour
        // type 2 for 8-bit RGB, with compression, filter and interlace left at 0.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        header[8] = 8;
        header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: big-endian data length, type and data, then a CRC-32 over type and
    /// data that starts from all ones, shifts bit by bit with the reflected polynomial and is
    /// complemented at the end.
    /// </summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, (uint)data.Length);
        png.Write(length);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        BigEndian(tail, 0, ~crc);
        png.Write(tail);
    }

    /// <summary>
    /// Writes value as four bytes, most significant first, so 1400 becomes 00 00 05 78.
    /// </summary>
    private static void BigEndian(byte[] into, int at, uint value)
    {
        into[at] = (byte)(value >> 24);
        into[at + 1] = (byte)(value >> 16);
        into[at + 2] = (byte)(value >> 8);
        into[at + 3] = (byte)value;
    }

    /// <summary>
    /// An MP4 box: a big-endian size that counts its own 8-byte header, the four-letter type, then
    /// the content joined in order.
    /// </summary>
    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(c => c).ToArray();
        var box = new byte[8 + body.Length];
        BigEndian(box, 0, (uint)box.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    /// <summary>The header of an MP4 with one video track of the given size, ten seconds long.</summary>
    private static byte[] Mp4(int width, int height)
    {
        // In mvhd version 0 the time scale 1000 sits at offset 12 and the duration 10000 at offset
        // 16; in tkhd width and height are 16.16 fixed point at offsets 76 and 80, hence the shift
        // by 16.
        var mvhd = new byte[100];
        BigEndian(mvhd, 12, 1000);
        BigEndian(mvhd, 16, 10000);
        var tkhd = new byte[84];
        BigEndian(tkhd, 76, (uint)width << 16);
        BigEndian(tkhd, 80, (uint)height << 16);
        // hdlr carries the handler type vide at offset 8, marking the track as video.
        var hdlr = new byte[25];
        Encoding.ASCII.GetBytes("vide").CopyTo(hdlr, 8);
        // Only header boxes are written, ftyp and then moov with mvhd and one trak; no media data
        // follows.
        return Box("ftyp", Encoding.ASCII.GetBytes("isom0000"))
            .Concat(Box("moov", Box("mvhd", mvhd), Box("trak", Box("tkhd", tkhd), Box("mdia", Box("hdlr", hdlr)))))
            .ToArray();
    }
}
