/*
 * Drives the BetterVC mod's listener-side behaviour through scripted rounds and checks what it
 * does to audio levels, the talking list, walkie icons, its log and the round's counters. Round
 * builds a fresh host scene of seats, each made by Seat with its voice objects, and marks the log
 * so Logged sees only what follows; Talker, Walkie and Die then set players up, and Seconds or
 * Game.Frames advance time in fixed frame steps. Tests that change a shared config entry put it
 * back in finally, because the plugin's settings outlive the test. The walkie sync and no-Mirage
 * tests instead run separate example instances through Example, whose WalkieScene plugin, defined
 * at the end, spawns walkies from its config and gives the host's second seat to the first player
 * who joins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BetterVC;
using Dissonance;
using GameNetcodeStuff;
using LCAlwaysHearActiveWalkie;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>002_BetterVC's listener-side jobs (spectating, focus, the talking list, walkie sync, the
/// lit icon, voice health, the other mods), started by the loader stand-in; each test builds a round.</summary>
public class BetterVCHudTests : IDisposable
{
    /// <summary>
    /// Every GameObject built through Add; static so that both Round and Dispose can destroy the
    /// previous round's objects, and the `if (go)` test skips ones already destroyed, which Unity's
    /// object truth test reports as false.
    /// </summary>
    private static readonly List<GameObject> Scene = new List<GameObject>();
    /// <summary>
    /// Log count taken at the end of Round; Logged and the send count in the sync test read only
    /// lines after it, so an earlier test's lines never match.
    /// </summary>
    private static int mark;

    /// <summary>A new round (the mod clears its lobby state): seat 0 the local player, the others empty.</summary>
    private static StartOfRound Round(int seats = 4)
    {
        Game.Start();
        // The host network is brought up only while this process is not yet the server, so later
        // rounds reuse the same host.
        if (!Game.Network.IsServer) Game.Host();
        foreach (var go in Scene) if (go) Object.DestroyImmediate(go);
        Scene.Clear();
        // Walkies and Mirage voices left by other tests would be heard in this one.
        foreach (var w in WalkieTalkie.allWalkieTalkies.ToArray()) Object.DestroyImmediate(w.gameObject);
        foreach (var m in Object.FindObjectsOfType<Mirage.Unity.MimicVoice>()) Object.DestroyImmediate(m.gameObject);
        var round = Add<StartOfRound>("StartOfRound");
        Add<SoundManager>("SoundManager");
        var network = Add<GameNetworkManager>("GameNetworkManager");
        // Seat n is Player n with playerClientId n, which the expected log text such as "Player1
        // (#1)" relies on.
        round.allPlayerScripts = Enumerable.Range(0, seats).Select(Seat).ToArray();
        round.localPlayerController = network.localPlayerController = round.allPlayerScripts[0];
        round.allPlayerScripts[0].isPlayerControlled = true;
        // One frame lets the mod pick up the new round before mark is taken, so whatever it logs
        // on that frame is never matched by Logged.
        Game.Frames(1);
        mark = Game.Log.Count;
        return round;
    }

    /// <summary>The round goes with its test, so none of its players or walkies is left for other tests.</summary>
    public void Dispose()
    {
        foreach (var go in Scene) if (go) Object.DestroyImmediate(go);
        Scene.Clear();
    }

    private static bool Logged(string text) => Game.Log.Skip(mark).Any(l => l.Contains(text));

    private static T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Scene.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>A seat with the voice objects the game gives it.</summary>
    private static PlayerControllerB Seat(int id)
    {
        var p = Add<PlayerControllerB>("Player" + id);
        p.playerClientId = (ulong)id;
        p.playerUsername = "Player" + id;
        p.voicePlayerState = new VoicePlayerState { Name = p.playerUsername };
        var voice = Add<AudioSource>("Voice" + id);
        // The filters, occluder and in-game settings are the objects hung on a voice; the settings
        // share the seat's VoicePlayerState, so a speaking flag set on the player is the same one
        // the settings read.
        voice.gameObject.AddComponent<AudioLowPassFilter>();
        voice.gameObject.AddComponent<AudioHighPassFilter>();
        voice.gameObject.AddComponent<OccludeAudio>();
        p.currentVoiceChatAudioSource = voice;
        p.currentVoiceChatIngameSettings = voice.gameObject.AddComponent<PlayerVoiceIngameSettings>();
        p.currentVoiceChatIngameSettings._playerState = p.voicePlayerState;
        return p;
    }

    /// <summary>A living player at the given place, talking (on their walkie if told so).</summary>
    private static PlayerControllerB Talker(StartOfRound round, int id, float x, bool onWalkie = false)
    {
        var p = round.allPlayerScripts[id];
        p.isPlayerControlled = true;
        // Player and voice move together, so with the local seat at the origin the voice is x
        // metres from the listener.
        p.transform.position = p.currentVoiceChatAudioSource.transform.position = new Vector3(x, 0f, 0f);
        p.speakingToWalkieTalkie = onWalkie;
        p.voicePlayerState.IsSpeaking = true;
        // Speaking, a non-zero amplitude and a playing clip together make a live voice; the fade
        // test later turns off only IsSpeaking.
        p.voicePlayerState.Amplitude = 0.1f;
        p.currentVoiceChatAudioSource.clip = new AudioClip { name = "voice" };
        p.currentVoiceChatAudioSource.Play();
        return p;
    }

    /// <summary>A walkie at the given place, carried by the holder (if any) in the given slot.</summary>
    private static WalkieTalkie Walkie(PlayerControllerB holder, float x, bool on = true, int slot = 0)
    {
        var walkie = Add<WalkieTalkie>("Walkie");
        // The NetworkObject lets the sync test Spawn this walkie; isBeingUsed stands as its power.
        walkie.gameObject.AddComponent<NetworkObject>();
        walkie.transform.position = new Vector3(x, 0f, 0f);
        walkie.isBeingUsed = on;
        if (holder != null)
        {
            walkie.playerHeldBy = holder;
            // A slot makes the walkie carried; holding it in hand is set apart through
            // currentlyHeldObjectServer.
            holder.ItemSlots[slot] = walkie;
        }
        return walkie;
    }

    /// <summary>
    /// The frame count is rounded: 0.6 s at 1/60 s is 36 frames, 1.25 s at 0.25 s is 5.
    /// </summary>
    private static void Seconds(float seconds, float frame = 1f / 60f) => Game.Frames(Mathf.RoundToInt(seconds / frame), frame);

    /// <summary>The names on the talking list this frame (the dark shadow copies left out).</summary>
    private static GUI.Drawn[] Names() => GUI.drawn.Where(d => d.color.r + d.color.g + d.color.b > 0f).ToArray();

    private static void Die(PlayerControllerB p, bool dead)
    {
        // Both flags are set opposite, so a dead seat never also counts as a controlled one.
        p.isPlayerDead = dead;
        p.isPlayerControlled = !dead;
    }

    // Spectator dimming.

    /// <summary>Sets its source's level in every Update, as the game does, and notes the level it found.</summary>
    public class LevelWriter : MonoBehaviour
    {
        /// <summary>
        /// 0.8 rather than 1, so a level the mod scaled (0.24) can be told apart from one this
        /// component just wrote.
        /// </summary>
        public float level = 0.8f;
        public float found;

        private void Update()
        {
            var source = GetComponent<AudioSource>();
            // found is what is left of this component's last write; reading 0.8 means the dimmed
            // level was swapped back for the written one before this Update ran.
            found = source.volume;
            source.volume = level;
        }
    }

    [Fact]
    public void Spectator_dimming_turns_the_scene_down_while_dead_sparing_dead_voices_and_handing_levels_back_each_update()
    {
        var round = Round();
        var living = Talker(round, 1, 3f).currentVoiceChatAudioSource;
        var spectator = round.allPlayerScripts[2];
        Die(spectator, true);
        var music = Add<AudioSource>("Music");
        var writer = music.gameObject.AddComponent<LevelWriter>();
        Die(round.allPlayerScripts[0], true);
        // 0.6 s is well past the 0.28 s the ramp needs to go from 1 to 0.3 at the 2.5-per-second
        // rate the next test measures.
        Seconds(0.6f);

        // The living voice and the music are both scaled by 0.3, the music's written 0.8 becoming
        // 0.24, while the dead seat's own voice stays at 1.
        Assert.Equal(0.3f, living.volume, 3);
        Assert.Equal(0.8f * 0.3f, music.volume, 3);
        Assert.Equal(0.8f, writer.found, 3);
        Assert.Equal(1f, spectator.currentVoiceChatAudioSource.volume);

        Die(round.allPlayerScripts[0], false);
        Seconds(0.5f);
        // Alive again, the ramp from 0.3 back to 1 takes another 0.28 s, well inside 0.5 s, and
        // the written 0.8 is left as it is.
        Assert.Equal(1f, living.volume);
        Assert.Equal(0.8f, music.volume, 3);
    }

    [Fact]
    public void Spectator_dimming_ramps_a_full_swing_over_0_4_s_and_at_a_setting_of_1_leaves_levels_alone()
    {
        var round = Round();
        var ambience = Add<AudioSource>("Ambience");
        Die(round.allPlayerScripts[0], true);
        var levels = new List<float>();
        for (int i = 0; i < 3; i++)
        {
            Seconds(0.1f);
            levels.Add((float)Math.Round(ambience.volume, 3));
        }
        // Each 0.1 s (six 1/60 s frames) moves the level by 0.25: 1 to 0.75 to 0.5, and the third
        // step stops at the 0.3 target instead of 0.25.
        Assert.Equal(new[] { 0.75f, 0.5f, 0.3f }, levels);

        try
        {
            // At a setting of 1 the scene is back at full level within a single frame.
            Plugin.SpectatorVolume.Value = 1f;
            Game.Frames(1);
            Assert.Equal(1f, ambience.volume);
        }
        finally
        {
            // The other dimming tests expect 0.3, and reviving the local player lets the levels
            // ramp back before the next test.
            Plugin.SpectatorVolume.Value = 0.3f;
            Die(round.allPlayerScripts[0], false);
            Seconds(0.5f);
        }
    }

    // Out-of-focus audio.

    [Fact]
    public void Out_of_focus_audio_fades_a_living_listeners_whole_mix_out_by_default_and_back_in_on_focus()
    {
        Round();
        try
        {
            // With the default mode and a living listener, losing focus takes the whole mix to 0
            // through AudioListener.volume.
            Application.SetFocus(false);
            Seconds(0.2f);
            Assert.Equal(0f, AudioListener.volume, 3);
            Assert.True(Logged("[focus] window lost focus: muting (MuteAllButSpectators, whole mix)"));
        }
        finally
        {
            // Focus is given back in finally, so a failed assertion cannot leave the mix muted for
            // later tests.
            Application.SetFocus(true);
            Seconds(0.2f);
        }
        Assert.Equal(1f, AudioListener.volume);
        Assert.True(Logged("[focus] window back in front: unmuting"));
    }

    [Fact]
    public void Out_of_focus_audio_spares_players_voices_spectators_voices_for_a_spectator_or_nothing_as_set()
    {
        var round = Round();
        var living = Talker(round, 1, 3f).currentVoiceChatAudioSource;
        var spectator = round.allPlayerScripts[2];
        Die(spectator, true);
        var music = Add<AudioSource>("Music");
        (OutOfFocusAudio Mode, bool Dead, float Music, float Living)[] cases =
        {
            (OutOfFocusAudio.MuteAllButPlayers, false, 0f, 1f),
            (OutOfFocusAudio.MuteAllButSpectators, true, 0f, 0f),
            (OutOfFocusAudio.Off, false, 1f, 1f),
        };
        try
        {
            foreach (var c in cases)
            {
                // MuteAllButPlayers keeps the living voice at 1, MuteAllButSpectators with a dead
                // listener mutes even the living voice and keeps only the spectator's, and Off
                // changes nothing.
                Plugin.OutOfFocusAudioBehavior.Value = c.Mode;
                Die(round.allPlayerScripts[0], c.Dead);
                Application.SetFocus(false);
                Seconds(0.5f);
                // AudioListener.volume stays 1 in every case: here the muting is done per source,
                // as a listener level of 0 would silence the spared voices too.
                Assert.Equal(1f, AudioListener.volume);
                Assert.Equal(c.Music, music.volume, 3);
                Assert.Equal(c.Living, living.volume, 3);
                Assert.Equal(1f, spectator.currentVoiceChatAudioSource.volume);
                Application.SetFocus(true);
                // Each case ends with focus back, the listener alive and 0.5 s of ramping, so the
                // next case starts from full levels.
                Die(round.allPlayerScripts[0], false);
                Seconds(0.5f);
            }
        }
        finally
        {
            Application.SetFocus(true);
            // Restores the default mode that the first focus test relies on.
            Plugin.OutOfFocusAudioBehavior.Value = OutOfFocusAudio.MuteAllButSpectators;
            Die(round.allPlayerScripts[0], false);
            Seconds(0.5f);
        }
    }

    // Talking HUD.

    [Fact]
    public void Talking_hud_lists_who_speaks_at_the_left_edge_and_fades_a_name_out_over_0_4_s()
    {
        var round = Round();
        // The local player carries a powered walkie, so a talker 40 m away is heard over it and
        // listed in green.
        Walkie(round.allPlayerScripts[0], 0f);
        var far = Talker(round, 1, 40f, onWalkie: true);
        Seconds(0.6f);
        var name = Assert.Single(Names());
        Assert.Equal("Player1", name.text);
        Assert.Equal(new Color(0.3f, 1f, 0.4f, 1f), name.color);
        Assert.Equal(24f, name.rect.x);

        far.voicePlayerState.IsSpeaking = false;
        // 0.2 s into the 0.4 s fade the alpha is about half; 0.45 s after the talker stops, the
        // name is gone.
        Seconds(0.2f);
        Assert.InRange(Assert.Single(Names()).color.a, 0.4f, 0.6f);
        Seconds(0.25f);
        Assert.Empty(Names());
    }

    [Fact]
    public void Talking_hud_puts_in_person_names_first_by_id_white_by_audibility_and_someone_elses_set_amber()
    {
        var round = Round(5);
        // A powered walkie on the floor at 5 m, held by nobody, is what Player3's walkie speech
        // reaches the listener through, hence amber.
        Walkie(null, 5f);
        Talker(round, 3, 40f, onWalkie: true);
        Talker(round, 2, 1f);
        var quiet = Talker(round, 1, 4f);
        Seconds(0.6f);

        var names = Names();
        // Player1 and Player2, heard in person, come first by id even though Player2 is louder;
        // Player3, heard over a walkie, comes after them.
        Assert.Equal(new[] { "Player1", "Player2", "Player3" }, names.Select(n => n.text));
        Assert.Equal(new Color(1f, 1f, 1f, 1f), names[1].color);
        Assert.Equal(new Color(1f, 0.85f, 0.2f, 1f), names[2].color);
        // A quarter of the voice gets through at 4 m.
        Assert.InRange(names[0].color.a, 0.05f, 0.3f);
        Assert.Equal(Color.white, names[0].color with { a = 1f });

        // At 30 m Player1 is no longer heard in person and has no walkie, so the list drops the
        // name.
        quiet.transform.position = new Vector3(30f, 0f, 0f);
        Seconds(0.6f);
        Assert.DoesNotContain("Player1", Names().Select(n => n.text));
    }

    [Fact]
    public void Talking_hud_is_shown_always_never_or_with_a_powered_walkie_carried_or_held_as_set()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        // The local player carries a powered walkie in slot 0; each case changes only the mode and
        // whether that walkie is in hand.
        var walkie = Walkie(local, 0f);
        Talker(round, 1, 2f);
        (HudVisibilityMode Mode, bool Held, bool Shown)[] cases =
        {
            (HudVisibilityMode.Never, true, false),
            (HudVisibilityMode.WhenHavingWalkie, false, true),
            (HudVisibilityMode.WhenHoldingWalkie, false, false),
            (HudVisibilityMode.WhenHoldingWalkie, true, true),
        };
        try
        {
            foreach (var c in cases)
            {
                // Never hides the list even with the walkie in hand, WhenHavingWalkie shows it
                // with the walkie just carried, and WhenHoldingWalkie needs it in hand.
                Plugin.HudVisibility.Value = c.Mode;
                local.currentlyHeldObjectServer = c.Held ? walkie : null;
                Seconds(0.3f);
                Assert.Equal(c.Shown, Names().Length == 1);
            }
            Plugin.HudVisibility.Value = HudVisibilityMode.WhenHavingWalkie;
            // A walkie that is off no longer counts as having one, so the list is hidden even in
            // WhenHavingWalkie.
            walkie.isBeingUsed = false;
            Seconds(0.1f);
            Assert.Empty(Names());
        }
        finally
        {
            // Always is the mode the other talking list tests need, since the listener in some of
            // them has no walkie.
            Plugin.HudVisibility.Value = HudVisibilityMode.Always;
        }
    }

    // Walkie sync for late joiners.

    [Fact]
    public void Walkie_sync_switches_a_late_joiners_walkies_to_the_hosts_power_state_6_s_after_the_join()
    {
        Game.Start();
        int port = Game.FreePort();
        // Config text for an instance's WalkieScene: one on/off entry per walkie, in spawn order.
        string Walkies(string states) => "[Scene]\nWalkies = " + states + "\n";
        // The host spawns on, off, on and the joiner's own walkies start off, off, on, so only
        // walkie 0 disagrees.
        using var host = new Example(false, port, (WalkieScene.Guid + ".cfg", Walkies("on,off,on")));
        Game.Until(() => host.Logged("[scene] 3 walkie(s) spawned"), what: "the host's walkies");
        // The host has been in its lobby for a while before anybody joins.
        var clock = Stopwatch.StartNew();
        // The join comes 1.5 s after the host is up, so a delay counted from the host's start
        // rather than from the join would arrive about 4.5 s after the join and fail the 5.5 s
        // check.
        Game.Until(() => clock.Elapsed.TotalSeconds > 1.5);
        using var joiner = new Example(true, port, (WalkieScene.Guid + ".cfg", Walkies("off,off,on")));
        Game.Until(() => host.Logged("[scene] a player joined"), what: "the join");
        // Time runs from when the test sees the host's join line, which lags the join itself, so
        // the bound is 5.5 s rather than 6.
        clock.Restart();
        Game.Until(() => joiner.Logged("[walkies] received"), 20, "the host's walkie state");
        Assert.True(clock.Elapsed.TotalSeconds > 5.5);
        // The two instances' logs are read apart, so the host's line may come in just after the joiner's.
        Game.Until(() => host.Logged("[walkies] sent the power state of 3 walkie(s) to Joiner (#1), send 1 of 4"), 5, "the host's send");
        // Only walkie 0 differed, so the joiner reports one switch, and its WalkieScene then logs
        // walkie 0 going on.
        Assert.True(joiner.Logged("[walkies] received the host's walkie power state (3 walkie(s)); 1 differed and were switched to match"));
        Game.Until(() => joiner.Logged("[scene] walkie 0 is on"), 5, "the switched walkie");
    }

    [Fact]
    public void Walkie_sync_sends_to_a_joiner_6_21_61_and_151_s_after_the_join_and_then_stops()
    {
        var round = Round();
        // One spawned walkie on the host, whose state each send carries.
        Walkie(null, 0f).GetComponent<NetworkObject>().Spawn();
        // A second with the lobby unchanged, so seat 1 taking a player reads as a join rather than
        // as part of the starting lobby.
        Seconds(1f);
        // The joiner's seat, on a client that is connected (the host's own).
        round.allPlayerScripts[1].isPlayerControlled = true;
        float joined = Time.unscaledTime;
        var sent = new List<float>();
        // Time goes forward in 0.25 s frames and only the next numbered send is looked for, so
        // sends must show up in order; step grows only when one is found.
        for (int step = 1; Time.unscaledTime - joined < 200f; )
        {
            Game.Frames(1, 0.25f);
            if (Logged($"send {step} of 4"))
            {
                sent.Add(Time.unscaledTime - joined);
                step++;
            }
        }
        // The sends are 15, 40 and then 90 s apart; the windows widen from 1 to 3 s for the later
        // ones to allow for the frame steps.
        Assert.Equal(4, sent.Count);
        Assert.InRange(sent[0], 6f, 7f);
        Assert.InRange(sent[1], 21f, 22.5f);
        Assert.InRange(sent[2], 61f, 63f);
        Assert.InRange(sent[3], 151f, 154f);
        // Every "[walkies] sent" line after mark is counted, so a fifth send within the 200 s
        // would fail this.
        Assert.Equal(4, Game.Log.Skip(mark).Count(l => l.Contains("[walkies] sent")));
    }

    // Lit walkie icon.

    [Fact]
    public void Lit_walkie_icon_paints_the_lcd_on_the_slot_while_the_walkie_is_on_and_gives_the_games_sprite_back()
    {
        var round = Round();
        var hud = Add<HUDManager>("HUD");
        var texture = new Texture2D(128, 128);
        // A fully transparent icon, so any pixel with alpha above 0 in the lit sprite was painted
        // by the mod.
        texture.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 0), 128 * 128).ToArray());
        var icon = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        hud.itemSlotIcons = new[] { Add<Image>("Slot0"), Add<Image>("Slot1") };
        // Both slots show the same sprite, but only slot 1 holds the walkie; slot 0 keeping the
        // game's sprite shows the swap goes by slot, not by a matching sprite.
        hud.itemSlotIcons[0].sprite = hud.itemSlotIcons[1].sprite = icon;
        var walkie = Walkie(round.allPlayerScripts[0], 0f, slot: 1);
        walkie.itemProperties = ScriptableObject.CreateInstance<Item>();
        walkie.itemProperties.itemIcon = icon;
        Seconds(0.1f);

        var lit = hud.itemSlotIcons[1].sprite;
        Assert.Same(icon, hud.itemSlotIcons[0].sprite);
        Assert.Equal("BetterVC lit walkie icon", lit.name);
        // The screen sits 116-162 of 256 across and 115-147 down: columns 58-80, rows 54-70 here.
        var painted = lit.texture.GetPixels32().Select((c, i) => (c, i)).Where(p => p.c.a > 0).Select(p => p.i).ToArray();
        Assert.NotEmpty(painted);
        Assert.All(painted, i => Assert.InRange(i % 128, 58, 80));
        Assert.All(painted, i => Assert.InRange(i / 128, 54, 70));

        walkie.isBeingUsed = false;
        Seconds(0.1f);
        // Off again, slot 1 gets the very same sprite object back.
        Assert.Same(icon, hud.itemSlotIcons[1].sprite);
    }

    // Voice health.

    [Fact]
    public void Voice_health_finds_a_joiners_broken_voice_asks_for_a_rebuild_checks_again_and_dumps_the_voices()
    {
        var round = Round();
        // 0.6 s with only the local player gives the mod a lobby to compare against before seat 1
        // joins.
        Seconds(0.6f);
        var joiner = round.allPlayerScripts[1];
        joiner.isPlayerControlled = true;
        // A joiner whose voice source is switched off is the broken voice the checks look for.
        joiner.currentVoiceChatAudioSource.enabled = false;
        Seconds(0.6f);
        // The join logs the change, then one line per other player with its state, then a walkie
        // list stamped +0s.
        Assert.True(Logged("[health] lobby membership changed (joined: Player1 (#1)); 1 other player(s) now"));
        Assert.True(Logged("[health]   Player1 (#1) ctrl=True dead=False state[conn=True"));
        Assert.True(Logged("[health] walkies +0s:"));

        // 2.5 s covers the first check 1.5 s after the join plus polling: it finds the voice
        // broken, asks the round once for a playback refresh and an effect update, and checks
        // again, still finding it broken since nothing switched the source back on.
        Seconds(2.5f);
        Assert.True(Logged("[health] +1.5s: 1 voice(s) look broken (Player1 (#1): audio source is switched off)"));
        Assert.Equal(1, round.voicePlaybackRefreshes);
        Assert.Equal(1, round.voiceEffectUpdates);
        Assert.True(Logged("[health] +1.5s: Player1 (#1) is still broken after the rebuild: audio source is switched off"));
    }

    [Fact]
    public void Voice_health_checks_at_1_5_4_and_30_s_and_a_later_change_starts_the_checks_over()
    {
        var round = Round();
        Seconds(0.6f);
        round.allPlayerScripts[1].isPlayerControlled = true;
        // A seat with no in-game voice settings is found broken at every check, so each check
        // shows up as one more playback refresh.
        round.allPlayerScripts[1].currentVoiceChatIngameSettings = null;
        float changed = Time.unscaledTime;
        var checks = new List<float>();
        while (Time.unscaledTime - changed < 40f)
        {
            Game.Frames(1, 0.25f);
            // A rise in the refresh count marks the time of a check.
            if (round.voicePlaybackRefreshes > checks.Count) checks.Add(Time.unscaledTime - changed);
        }
        Assert.Equal(3, checks.Count);
        // The membership poll and the looks run every 0.5 s.
        Assert.InRange(checks[0], 1.5f, 2.75f);
        Assert.InRange(checks[1], 4f, 5.25f);
        Assert.InRange(checks[2], 30f, 31.25f);

        // A leave 1 s after a join: the join's check (by 2.5 s) is dropped for the leave's (from 2.75 s).
        round.allPlayerScripts[2].isPlayerControlled = true;
        Seconds(1f, 0.25f);
        round.allPlayerScripts[2].isPlayerControlled = false;
        Seconds(1.25f, 0.25f);
        Assert.True(Logged("[health] lobby membership changed (left: Player2 (#2))"));
        // Counting from the join, 2.25 s in there are still 3 refreshes and by 3.75 s there are 4,
        // so exactly one check followed the join and leave together.
        Assert.Equal(3, round.voicePlaybackRefreshes);
        Seconds(1.5f, 0.25f);
        Assert.Equal(4, round.voicePlaybackRefreshes);
    }

    // MoreScreams death tone.

    [Fact]
    public void MoreScreams_holds_a_dead_players_death_tone_back_for_as_long_as_it_keeps_their_voice()
    {
        var round = Round();
        // Both walkies are powered, so a sound sent from the dead player's walkie reaches the
        // local one as a one-shot on its target.
        var own = Walkie(round.allPlayerScripts[0], 0f);
        var theirs = Walkie(Talker(round, 1, 30f), 30f);
        var tone = new AudioClip { name = "death" };
        try
        {
            // With MoreScreams keeping a dead voice for 1 s, the tone is held back that long:
            // still nothing at 0.9 s, played by 1.1 s.
            MoreScreams.MoreScreamsPlugin.ShutUpAfter.Value = 1f;
            Die(round.allPlayerScripts[1], true);
            theirs.BroadcastSFXFromWalkieTalkie(tone, 1);
            Assert.Empty(own.target.oneShots);
            Assert.True(Logged("[compat] Player1's death tone held back 1.0s while MoreScreams plays their voice"));
            Seconds(0.9f);
            Assert.Empty(own.target.oneShots);
            Seconds(0.2f);
            Assert.Equal(tone, Assert.Single(own.target.oneShots).Clip);

            // At 0 MoreScreams keeps no voice, so the tone plays at once as the second one-shot.
            MoreScreams.MoreScreamsPlugin.ShutUpAfter.Value = 0f;
            theirs.BroadcastSFXFromWalkieTalkie(tone, 1);
            Assert.Equal(2, own.target.oneShots.Count);
        }
        finally
        {
            // Puts the MoreScreams setting back to 2 for the tests that follow.
            MoreScreams.MoreScreamsPlugin.ShutUpAfter.Value = 2f;
        }
    }

    // Mirage voices.

    [Fact]
    public void Mirage_voices_of_living_players_count_in_person_on_the_list_and_are_not_dimmed_for_a_spectator()
    {
        var round = Round();
        var player = round.allPlayerScripts[1];
        player.isPlayerControlled = true;
        var mimic = Add<Mirage.Unity.MimicVoice>("Masked");
        mimic.transform.position = new Vector3(1f, 0f, 0f);
        // The mimic speaks as living Player1 from 1 m away; 4800 samples at 0.2 give its playing
        // clip a level to be heard by.
        mimic.mimicPlayer = player;
        var voice = mimic.audioSource = mimic.gameObject.AddComponent<AudioSource>();
        voice.clip = new AudioClip { name = "mimic" };
        voice.clip.SetData(Enumerable.Repeat(0.2f, 4800).ToArray(), 0);
        voice.Play();
        Seconds(0.7f);
        var name = Assert.Single(Names());
        // It is listed white, as Player1 heard in person, and not in a walkie colour.
        Assert.Equal(("Player1", Color.white), (name.text, name.color));

        var ambience = Add<AudioSource>("Ambience");
        Die(round.allPlayerScripts[0], true);
        Seconds(0.6f);
        Assert.Equal(0.3f, ambience.volume, 3);
        // Dying dims the ambience to 0.3 but leaves the mimic at 1, as it does a spectator's own
        // voice.
        Assert.Equal(1f, voice.volume);
        Die(round.allPlayerScripts[0], false);
        Seconds(0.5f);
    }

    [Fact]
    public void Without_Mirage_the_mod_starts_and_runs_a_round_with_nothing_changed()
    {
        Game.Start();
        string dir = Path.Combine(Game.Root, "no-mirage");
        Directory.CreateDirectory(dir);
        // Everything in the test's output folder but Mirage.dll goes to a folder of its own, and
        // the instance started there cannot load that library.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "Mirage.dll"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        using var example = new Example(false, Game.FreePort(), dir, (WalkieScene.Guid + ".cfg", "[Scene]\nWalkies = on\n"));
        Game.Until(() => example.Logged("[scene] 1 walkie(s) spawned"), what: "the round");
        var clock = Stopwatch.StartNew();
        Game.Until(() => clock.Elapsed.TotalSeconds > 1.5);
        Assert.True(example.Logged("galvaNo.BetterVC v1.0.2 has loaded!"));
        // No log line mentions Mirage, and none of BetterVC's lines reports a failure.
        Assert.False(example.Logged("Mirage"));
        Assert.DoesNotContain(example.Log, l => l.Contains("BetterVC]") && l.Contains("failed"));
    }

    // Always-hear walkies.

    [Fact]
    public void Always_hear_walkies_has_its_voice_pass_skipped_and_its_audible_distance_bounds_the_speaker()
    {
        var round = Round();
        var floor = Walkie(null, 15f);
        var far = Talker(round, 1, 40f, onWalkie: true);
        Seconds(0.6f);
        var voice = far.currentVoiceChatAudioSource;
        // The talker at 40 m is heard through the floor walkie at 15 m, so the voice source is
        // moved to that walkie's place.
        Assert.Equal(floor.transform.position, voice.transform.position);

        // Running the always-hear mod's voice pass by hand must change nothing: set2D stays false
        // and the player's volume stays 0.25.
        AlwaysHearWalkiePlugin.UpdateVoices(round, round.allPlayerScripts[0]);
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(0.25f, far.voicePlayerState.Volume, 3);

        try
        {
            AlwaysHearWalkiePlugin.AudibleDistance.Value = 10f;
            far.transform.position = voice.transform.position = new Vector3(50f, 0f, 0f);
            Seconds(0.6f);
            // The floor walkie is now more than 10 m from both the listener at the origin and the
            // talker at 50 m, so the voice stays where the talker is.
            Assert.Equal(new Vector3(50f, 0f, 0f), voice.transform.position);

            // The sounds near a talking player's walkie carry as far as a walkie is heard.
            Walkie(round.allPlayerScripts[0], 0f);
            var theirs = Walkie(far, 50f);
            theirs.clientIsHoldingAndSpeakingIntoThis = true;
            var noise = Add<AudioSource>("Noise");
            noise.clip = new AudioClip { name = "noise" };
            noise.Play();
            noise.transform.position = theirs.transform.position;
            theirs.audioSourcesToReplay.Add(noise);
            Seconds(0.6f);
            // The copy of the noise made for the talking player's walkie, a source with the same
            // clip but not the noise itself, gets maxDistance 10, the always-hear setting.
            Assert.Equal(10f, Object.FindObjectsOfType<AudioSource>().Single(s => s.clip == noise.clip && s != noise).maxDistance);
        }
        finally
        {
            // 20 is the always-hear distance the other tests run with.
            AlwaysHearWalkiePlugin.AudibleDistance.Value = 20f;
        }
    }
}

/// <summary>In an example instance, as its config says: walkies spawned with the given power once the
/// lobby is up (each later switch logged), and on the host a round whose second seat goes to the first
/// player who joins.</summary>
[BepInPlugin(Guid, "WalkieScene", "1.0.0")]
public class WalkieScene : BaseUnityPlugin
{
    public const string Guid = "tests.bettervc.scene";
    /// <summary>
    /// Comma list of on/off states; an empty value leaves the scene untouched.
    /// </summary>
    private ConfigEntry<string> walkies = null!;
    /// <summary>
    /// Each spawned walkie with the power last logged for it.
    /// </summary>
    private readonly List<(WalkieTalkie Walkie, bool On)> spawned = new List<(WalkieTalkie, bool)>();
    /// <summary>
    /// Set once the walkies are spawned, so they and the host round are built a single time.
    /// </summary>
    private bool built;

    private void Awake() => walkies = Config.Bind("Scene", "Walkies", "", "Power of each walkie to spawn (on/off, comma-separated).");

    private void Update()
    {
        var net = NetworkManager.Singleton;
        // Nothing happens until the NetworkManager is listening, on host and joiner alike.
        if (walkies.Value == "" || net == null || !net.IsListening) return;
        for (int i = 0; i < spawned.Count; i++)
        {
            // A walkie whose power differs from the noted one is logged as switched, such as the
            // joiner's walkie 0 going on once the host's state arrives; the note is flipped so
            // each switch is logged once.
            if (spawned[i].Walkie.isBeingUsed == spawned[i].On) continue;
            spawned[i] = (spawned[i].Walkie, !spawned[i].On);
            Logger.LogInfo($"[scene] walkie {i} is {(spawned[i].On ? "on" : "off")}");
        }
        if (built) return;
        built = true;
        foreach (var state in walkies.Value.Split(','))
        {
            var walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            walkie.gameObject.AddComponent<NetworkObject>().Spawn();
            // Any entry other than exactly "on" gives a walkie that is off.
            walkie.isBeingUsed = state == "on";
            spawned.Add((walkie, walkie.isBeingUsed));
        }
        Logger.LogInfo($"[scene] {spawned.Count} walkie(s) spawned");
        // Only the host builds a round: seat 0 is the local host and seat 1, with id 1, waits
        // empty for a joiner.
        if (!net.IsServer) return;
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { new GameObject("Host").AddComponent<PlayerControllerB>(), new GameObject("Seat").AddComponent<PlayerControllerB>() };
        round.allPlayerScripts[1].playerClientId = 1;
        round.localPlayerController = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];
        round.localPlayerController.isPlayerControlled = true;
        net.OnClientConnectedCallback += id =>
        {
            // The host's own connection also raises this callback and is skipped, so only a real
            // joiner takes seat 1.
            if (id == NetworkManager.ServerClientId) return;
            var seat = round.allPlayerScripts[1];
            (seat.actualClientId, seat.playerUsername, seat.isPlayerControlled) = (id, "Joiner", true);
            Logger.LogInfo("[scene] a player joined");
        };
    }
}
