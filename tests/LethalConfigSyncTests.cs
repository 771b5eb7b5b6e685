/*
 * Tests the LethalConfigSync plugin, both in this process and in separate example game processes
 * started with prepared config files. The tests cover the defaults it writes, how SyncedEntries
 * patterns pick entries, how a joiner takes the host's values and gives them back, the
 * self-clearing SyncNow trigger and a start without LethalConfig. The plugin's config is shared by
 * all tests, so tests that change SyncedEntries set it back to empty before they end.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfigSync.ConfigSync;
using Xunit;

namespace Tests;

public class LethalConfigSyncTests
{
    private const string Guid = "galvaNo.LethalConfigSync";

    /// <summary>
    /// The running plugin's own ConfigFile, found by its GUID through BepInEx's Chainloader.
    /// </summary>
    private static ConfigFile SyncConfig => Chainloader.PluginInfos[Guid].Instance.Config;

    private static ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)SyncConfig[section, key];

    /// <summary>
    /// Asks LethalConfig whether its item for this entry may be edited. Single requires exactly one
    /// matching item, and Result blocks until the task completes.
    /// </summary>
    private static bool CanModify(ConfigEntryBase entry) =>
        LethalConfigManager.Mods[Guid].ConfigItems.Single(i => i.BaseConfigEntry == entry).CanModify().Result;

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndTheTriggersStartCleared()
    {
        // The file starts with SyncNow on and a stale HostSyncedEntries, so the checks below show
        // that both are cleared on start.
        using var example = new Example(false, Game.FreePort(),
            (Guid + ".cfg", "[Sync]\nSyncNow = true\n[Host]\nHostSyncedEntries = stale\n"));
        Game.Until(() => example.Logged("galvaNo.LethalConfigSync v0.0.2 has loaded!"), what: "the example's start");
        string cfg = File.ReadAllText(example.ConfigPath(Guid + ".cfg"));
        // The "\n" right after the equals sign shows the value is empty.
        Assert.Contains("SyncedEntries = \n", cfg);
        Assert.Contains("SyncNow = false", cfg);
        Assert.Contains("SyncHeadBobbing = false", cfg);
        Assert.Contains("HostSyncedEntries = \n", cfg);
    }

    [Fact]
    public void PatternsSelectByGuidSectionAndKey()
    {
        Game.Start();
        var file = new ConfigFile(Path.Combine(Game.Root, "patterns.cfg"), false);
        var entry = file.Bind("Graphics", "Fog", true, "");
        var syncedEntries = Entry<string>("Sync", "SyncedEntries");

        syncedEntries.Value = "com.mod";
        // A bare GUID selects every entry of that mod.
        Assert.True(SyncSettings.IsSelected("com.mod", entry));
        Assert.False(SyncSettings.IsSelected("com.mod2", entry));

        // Empty items and spaces are skipped, matching ignores case, and F* matches any key
        // beginning with F.
        syncedEntries.Value = " ; COM.MOD|graphics|F*";
        Assert.True(SyncSettings.IsSelected("com.mod", entry));
        syncedEntries.Value = "com.mod|Graphics|Sky";
        Assert.False(SyncSettings.IsSelected("com.mod", entry));

        syncedEntries.Value = "*";
        Assert.True(SyncSettings.IsSelected("any.mod", entry));
        // "*" still leaves out the plugin's own entries and LethalConfig's.
        Assert.False(SyncSettings.IsSelected(Guid, entry));
        Assert.False(SyncSettings.IsSelected("ainavt.lc.lethalconfig", entry));

        // A pattern with four parts is ignored with a log message, while the other items still
        // apply.
        syncedEntries.Value = "com.mod|Graphics|Fog|extra; other.mod";
        Assert.False(SyncSettings.IsSelected("com.mod", entry));
        Assert.True(SyncSettings.IsSelected("other.mod", entry));
        Assert.True(Game.Logged("Ignoring SyncedEntries pattern 'com.mod|Graphics|Fog|extra'"));
        // Put back because the config is shared with later tests.
        syncedEntries.Value = "";
    }

    [Fact]
    public void JoinerGetsTheHostsValuesUntilItLeaves()
    {
        Game.Start();
        var settings = IngamePlayerSettings.Instance.settings;
        settings.headBobbing = false;
        SampleMod.Volume.Value = 0.5f;
        SampleMod.Name.Value = "own";
        // The host syncs only Volume and head bobbing, so the joiner's own Name should stay and
        // its head bobbing setting should come back after leaving.
        using var host = new Example(false, Game.FreePort(),
            (Guid + ".cfg", "[Sync]\nSyncedEntries = tests.sample|General|Volume\nSyncHeadBobbing = true\n"),
            ("tests.sample.cfg", "[General]\nVolume = 0.9\nName = host\n"));

        Game.Join(host);
        Game.Until(() => SampleMod.Volume.Value == 0.9f, what: "the host's value");
        Assert.Equal("own", SampleMod.Name.Value);
        Assert.Equal("tests.sample|General|Volume", SyncSettings.HostSyncedEntriesEntry.Value);
        Assert.True(settings.headBobbing);
        // While joined, the host's list and the SyncNow trigger are read-only.
        Assert.False(CanModify(SyncSettings.HostSyncedEntriesEntry));
        Assert.False(CanModify(SyncSettings.SyncNowEntry));

        Game.Leave();
        Assert.Equal("", SyncSettings.HostSyncedEntriesEntry.Value);
        Assert.False(settings.headBobbing);
        Assert.True(CanModify(SyncSettings.SyncNowEntry));
    }

    [Fact]
    public void SyncNowSendsToThePlayersInTheLobbyAndUnchecksItself()
    {
        Game.Host();
        Entry<string>("Sync", "SyncedEntries").Value = "tests.sample";
        SampleMod.Volume.Value = 0.5f;
        using var joiner = new Example(true, Game.Network.Port);
        Game.Until(() => Game.Network.ConnectedClientsIds.Count == 2, what: "the joiner");
        // On join, both entries of tests.sample, Volume and Name, are applied.
        Game.Until(() => joiner.Logged("Applied 2 of 2 settings from the host."), what: "the sync on join");

        SampleMod.Volume.Value = 0.25f;
        var syncNow = Entry<bool>("Sync", "SyncNow");
        // The setter unchecks itself at once, so the very next read is already false.
        syncNow.Value = true;
        Assert.False(syncNow.Value);
        Game.Until(() => File.ReadAllText(joiner.ConfigPath("tests.sample.cfg")).Contains("Volume = 0.25"), what: "the joiner's saved value");
        Game.Leave();
        Entry<string>("Sync", "SyncedEntries").Value = "";
    }

    [Fact]
    public void SyncNowOutsideOfAHostedLobbyFailsAndStillUnchecks()
    {
        Game.Start();
        // Leaving first ensures no lobby is hosted.
        Game.Leave();
        var syncNow = Entry<bool>("Sync", "SyncNow");
        syncNow.Value = true;
        Assert.False(syncNow.Value);
        Assert.True(Game.Logged("SyncNow failed: System.InvalidOperationException"));
    }

    [Fact]
    public void WithoutLethalConfigThePluginStartsWithNothingToSync()
    {
        string dir = Path.Combine(Game.Root, "no-lethalconfig");
        Directory.CreateDirectory(dir);
        // Copies everything except LethalConfig.dll into a separate folder and starts the example
        // from there.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "LethalConfig.dll"))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        }
        using var example = new Example(false, Game.FreePort(), dir);
        Game.Until(() => example.Logged("LethalConfig is not loaded; there is nothing to sync."), what: "the warning");
        Assert.True(example.Logged("galvaNo.LethalConfigSync v0.0.2 has loaded!"));
    }
}
