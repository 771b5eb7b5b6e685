using System.Collections.Generic;
using System.Linq;
using BetterVC;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>002_BetterVC, started by the loader stand-in; each test builds a round of its own.</summary>
public class BetterVCTests
{
    private static readonly List<GameObject> Scene = new List<GameObject>();
    private static int logMark;

    /// <summary>A new round (the mod clears its lobby state), seat 0 the local player, the other seats empty.</summary>
    private static StartOfRound Round(int seats = 4)
    {
        Game.Start();
        if (!Game.Network.IsListening) Game.Host();
        foreach (var go in Scene) if (go) Object.DestroyImmediate(go);
        Scene.Clear();
        var round = Add<StartOfRound>("StartOfRound");
        round.voiceChatModule = Add<DissonanceComms>("Comms");
        Add<SoundManager>("SoundManager");
        var network = Add<GameNetworkManager>("GameNetworkManager");
        round.allPlayerScripts = Enumerable.Range(0, seats).Select(Seat).ToArray();
        round.localPlayerController = network.localPlayerController = round.allPlayerScripts[0];
        round.allPlayerScripts[0].isPlayerControlled = true;
        Plugin.NearbySoundsVolume.Value = 0.5f;
        Game.Frames(1);
        logMark = Game.Log.Count;
        return round;
    }

    private static bool Logged(string text) => Game.Log.Skip(logMark).Any(l => l.Contains(text));

    private static T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Scene.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>A seat with its voice objects as the game builds them.</summary>
    private static PlayerControllerB Seat(int id)
    {
        var p = Add<PlayerControllerB>("Player" + id);
        p.playerClientId = (ulong)id;
        p.playerUsername = "Player" + id;
        p.voicePlayerState = new VoicePlayerState { Name = p.playerUsername };
        var voice = Add<AudioSource>("Voice" + id);
        voice.spatialBlend = 1f;
        voice.gameObject.AddComponent<AudioLowPassFilter>();
        voice.gameObject.AddComponent<AudioHighPassFilter>().cutoffFrequency = 600f;
        voice.gameObject.AddComponent<OccludeAudio>();
        p.currentVoiceChatAudioSource = voice;
        p.currentVoiceChatIngameSettings = voice.gameObject.AddComponent<PlayerVoiceIngameSettings>();
        p.currentVoiceChatIngameSettings._playerState = p.voicePlayerState;
        return p;
    }

    /// <summary>A player at the given place, talking, transmitting on a walkie.</summary>
    private static PlayerControllerB Talker(StartOfRound round, int id, Vector3 at)
    {
        var p = round.allPlayerScripts[id];
        p.isPlayerControlled = true;
        p.transform.position = at;
        p.speakingToWalkieTalkie = true;
        p.voicePlayerState.IsSpeaking = true;
        p.voicePlayerState.Amplitude = 0.1f;
        p.currentVoiceChatAudioSource.clip = new AudioClip { name = "voice" };
        p.currentVoiceChatAudioSource.Play();
        return p;
    }

    /// <summary>A walkie owned by this machine, carried by the holder (if any) in the first slot.</summary>
    private static WalkieTalkie Walkie(PlayerControllerB holder, Vector3 at, bool on = true)
    {
        var walkie = Add<WalkieTalkie>("Walkie");
        walkie.gameObject.AddComponent<NetworkObject>();
        walkie.transform.position = at;
        walkie.isBeingUsed = on;
        walkie.startTransmissionSFX = new AudioClip { name = "start" };
        walkie.stopTransmissionSFX = new AudioClip { name = "stop" };
        if (holder != null)
        {
            walkie.playerHeldBy = holder;
            holder.ItemSlots[0] = walkie;
        }
        return walkie;
    }

    private static void Seconds(float seconds) => Game.Frames(Mathf.RoundToInt(seconds * 60f));

    private static AudioSource[] Copies(string name) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.gameObject.name == name).ToArray();

    // Job 1: walkie routing.

    [Fact]
    public void Routing_hears_a_far_transmitting_player_through_the_walkie_and_a_near_one_in_person()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        var far = Talker(round, 1, new Vector3(30f, 0f, 0f));
        Seconds(0.6f);

        var voice = far.currentVoiceChatAudioSource;
        var occlude = voice.GetComponent<OccludeAudio>();
        Assert.True(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(0f, voice.spatialBlend);
        Assert.Equal(0.5f, far.voicePlayerState.Volume, 3);
        Assert.True(voice.GetComponent<AudioHighPassFilter>().enabled);
        Assert.InRange(voice.GetComponent<AudioHighPassFilter>().cutoffFrequency, 10.1f, 600f);
        Assert.True(occlude.overridingLowPass);
        Assert.Equal(22000f * Mathf.Pow(4000f / 22000f, 0.65f), occlude.lowPassOverride, 0);
        Assert.True(voice.GetComponent<AudioLowPassFilter>().lowpassResonanceQ > 1f);
        Assert.True(Logged("[route] Player1 (#1): linked, starting on the radio"));

        far.transform.position = new Vector3(10f, 0f, 0f);
        Seconds(0.6f);
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(1f, voice.spatialBlend);
        Assert.Equal(1f, far.voicePlayerState.Volume);
        Assert.False(voice.GetComponent<AudioHighPassFilter>().enabled);
        Assert.False(occlude.overridingLowPass);
        Assert.Equal(1f, voice.GetComponent<AudioLowPassFilter>().lowpassResonanceQ);
        Assert.True(Logged("[route] Player1 (#1): now in person"));
    }

    [Fact]
    public void Routing_without_a_walkie_plays_the_voice_from_the_nearest_powered_walkie_with_the_speaker_settings()
    {
        var round = Round();
        var holder = round.allPlayerScripts[2];
        holder.isPlayerControlled = true;
        Walkie(holder, new Vector3(12f, 0f, 0f));
        var near = Walkie(holder, new Vector3(5f, 0f, 0f));
        var far = Talker(round, 1, new Vector3(40f, 0f, 0f));
        Seconds(0.6f);

        var voice = far.currentVoiceChatAudioSource;
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(1f, voice.spatialBlend);
        Assert.Equal(near.transform.position, voice.transform.position);
        Assert.Equal(0.25f, far.voicePlayerState.Volume, 3);
        Assert.Equal(4000f, voice.GetComponent<OccludeAudio>().lowPassOverride, 0);
    }

    [Fact]
    public void Routing_holds_its_choice_within_half_a_metre_of_the_minimum_distance()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        var p = Talker(round, 1, new Vector3(20.4f, 0f, 0f));
        var settings = p.currentVoiceChatIngameSettings;
        Seconds(0.6f);
        Assert.False(settings.set2D);
        p.transform.position = new Vector3(20.6f, 0f, 0f);
        Seconds(0.6f);
        Assert.True(settings.set2D);
        p.transform.position = new Vector3(19.6f, 0f, 0f);
        Seconds(0.6f);
        Assert.True(settings.set2D);
        p.transform.position = new Vector3(19.4f, 0f, 0f);
        Seconds(0.6f);
        Assert.False(settings.set2D);
    }

    [Fact]
    public void Routing_keeps_a_far_player_who_is_not_transmitting_in_person()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        var p = Talker(round, 1, new Vector3(30f, 0f, 0f));
        p.speakingToWalkieTalkie = false;
        Seconds(0.6f);
        Assert.False(p.currentVoiceChatIngameSettings.set2D);
        Assert.True(Logged("[route] Player1 (#1): linked, starting in person"));
    }

    // Job 2: voice repair.

    [Fact]
    public void Voice_repair_asks_the_game_to_rebuild_stale_voice_objects_and_clears_empty_seats()
    {
        var round = Round();
        var stale = round.allPlayerScripts[1];
        stale.isPlayerControlled = true;
        stale.currentVoiceChatIngameSettings._playerState = new VoicePlayerState();
        var empty = round.allPlayerScripts[2];
        empty.holdingWalkieTalkie = empty.speakingToWalkieTalkie = true;
        Seconds(0.5f);

        Assert.Equal(1, round.voicePlaybackRefreshes);
        Assert.True(Logged("[voice] Player1 (#1): voice state did not match the audio source"));
        Assert.False(empty.holdingWalkieTalkie);
        Assert.False(empty.speakingToWalkieTalkie);
    }

    [Fact]
    public void Voice_repair_backs_off_3_then_6_then_12_seconds_and_starts_again_once_repaired()
    {
        var round = Round();
        var stale = round.allPlayerScripts[1];
        stale.isPlayerControlled = true;
        var settings = stale.currentVoiceChatIngameSettings;
        settings._playerState = new VoicePlayerState();
        Game.Until(() => round.voicePlaybackRefreshes == 1);
        // Checked with the 0.25 s poll in mind: due at 3, 3 + 6 and 9 + 12 s.
        Seconds(2.8f);
        Assert.Equal(1, round.voicePlaybackRefreshes);
        Seconds(0.7f);
        Assert.Equal(2, round.voicePlaybackRefreshes);
        Seconds(5.3f);
        Assert.Equal(2, round.voicePlaybackRefreshes);
        Seconds(1.2f);
        Assert.Equal(3, round.voicePlaybackRefreshes);
        Seconds(10.8f);
        Assert.Equal(3, round.voicePlaybackRefreshes);
        Seconds(1.2f);
        Assert.Equal(4, round.voicePlaybackRefreshes);

        // Repaired: the next mismatch waits only the 3 s every rebuild blocks.
        settings._playerState = stale.voicePlayerState;
        Seconds(3.5f);
        settings._playerState = new VoicePlayerState();
        Seconds(0.5f);
        Assert.Equal(5, round.voicePlaybackRefreshes);
        Seconds(3.5f);
        Assert.Equal(6, round.voicePlaybackRefreshes);
    }

    // Job 3: auto-transmit.

    [Fact]
    public void Auto_transmit_transmits_while_a_powered_walkie_is_carried_and_stops_when_it_is_not()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        var walkie = Walkie(local, Vector3.zero);
        Seconds(1f);
        Assert.True(local.speakingToWalkieTalkie);
        Assert.True(local.holdingWalkieTalkie);
        Assert.True(Logged("[auto] now transmitting"));

        walkie.SetLocalClientSpeaking(false);
        Assert.True(local.speakingToWalkieTalkie);
        walkie.previousPlayerHeldBy = null;
        walkie.ItemActivate(true, false);
        Assert.Null(walkie.previousPlayerHeldBy);

        local.ItemSlots[0] = null;
        walkie.playerHeldBy = null;
        Seconds(1f);
        Assert.False(local.speakingToWalkieTalkie);
        Assert.True(Logged("[auto] stopped transmitting"));
    }

    [Fact]
    public void Auto_transmit_waits_for_the_state_to_settle_and_not_for_a_dead_player()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        Walkie(local, Vector3.zero);
        Seconds(0.4f);
        Assert.False(local.speakingToWalkieTalkie);
        Seconds(0.5f);
        Assert.True(local.speakingToWalkieTalkie);

        var dead = Round();
        dead.allPlayerScripts[0].isPlayerDead = true;
        Walkie(dead.allPlayerScripts[0], Vector3.zero);
        Seconds(1.5f);
        Assert.False(dead.allPlayerScripts[0].speakingToWalkieTalkie);
    }

    [Fact]
    public void Auto_transmit_resends_a_cleared_flag_four_times_freely_then_after_growing_gaps()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        Walkie(local, Vector3.zero);
        Seconds(1f);
        float Restore()
        {
            local.speakingToWalkieTalkie = false;
            float cleared = Time.unscaledTime;
            while (!local.speakingToWalkieTalkie) Game.Frames(1);
            return Time.unscaledTime - cleared;
        }
        for (int i = 0; i < 5; i++) Assert.InRange(Restore(), 0f, 2f);
        Assert.InRange(Restore(), 0.9f, 2.5f);
        Assert.InRange(Restore(), 1.9f, 3.5f);
        Assert.InRange(Restore(), 3.9f, 5.5f);

        // Once the state has sat still, a cleared flag is sent again at once.
        Seconds(10f);
        Assert.InRange(Restore(), 0f, 2f);
    }

    // Job 4: chirp de-duplication.

    [Fact]
    public void Chirps_that_repeat_the_last_one_and_a_dead_players_end_chirp_are_skipped()
    {
        var round = Round();
        round.allPlayerScripts[1].isPlayerControlled = true;
        var walkie = Walkie(null, Vector3.zero);
        walkie.SendWalkieTalkieStartTransmissionSFX(1);
        walkie.SendWalkieTalkieStartTransmissionSFX(1);
        walkie.SendWalkieTalkieEndTransmissionSFX(1);
        walkie.SendWalkieTalkieEndTransmissionSFX(1);
        walkie.SendWalkieTalkieStartTransmissionSFX(2);
        Assert.Equal(new[] { "start", "stop", "start" }, walkie.thisAudio.oneShots.Select(s => s.Clip.name));

        round.allPlayerScripts[1].isPlayerDead = true;
        walkie.SendWalkieTalkieStartTransmissionSFX(1);
        walkie.SendWalkieTalkieEndTransmissionSFX(1);
        Assert.Equal(4, walkie.thisAudio.oneShots.Count);
    }

    // Job 5: nearby sounds.

    /// <summary>A far player on the radio talking into their walkie, and a sound playing the given distance from it.</summary>
    private static (WalkieTalkie Own, WalkieTalkie Far, AudioSource Noise) NearbyScene(StartOfRound round, float noiseDistance)
    {
        var own = Walkie(round.allPlayerScripts[0], Vector3.zero);
        var talker = Talker(round, 1, new Vector3(40f, 0f, 0f));
        var far = Walkie(talker, talker.transform.position);
        far.clientIsHoldingAndSpeakingIntoThis = true;
        var noise = Add<AudioSource>("Noise");
        noise.transform.position = new Vector3(40f + noiseDistance, 0f, 0f);
        noise.clip = new AudioClip { name = "noise" };
        noise.Play();
        far.audioSourcesToReplay.Add(noise);
        return (own, far, noise);
    }

    [Fact]
    public void Nearby_sounds_come_through_on_the_mods_own_sources_in_place_of_the_games_relay()
    {
        var round = Round();
        var (own, far, noise) = NearbyScene(round, 3f);
        Seconds(0.6f);

        // 0.6 (the walkie's max volume) falling off over 3 of 9 m, times the setting 0.5.
        float expected = 0.6f * (1f - 3f / 9f) * 0.5f;
        var copy = Assert.Single(Copies("copy"));
        Assert.Same(noise.clip, copy.clip);
        Assert.True(copy.isPlaying);
        Assert.Equal(0f, copy.spatialBlend);
        Assert.Equal(expected, copy.volume, 3);
        Assert.Null(own.target.clip);

        var shot = new AudioClip { name = "shot" };
        WalkieTalkie.TransmitOneShotAudio(noise, shot, 1f);
        Assert.Empty(own.target.oneShots);
        var relay = Assert.Single(Copies("one-shot (centered)"));
        Assert.Equal(expected, relay.oneShots.Single(s => s.Clip == shot).Volume, 3);

        noise.Stop();
        Seconds(0.1f);
        Assert.False(copy.isPlaying);
    }

    [Fact]
    public void Nearby_sounds_follow_the_falloff_the_voice_slider_and_the_setting()
    {
        var round = Round();
        var (_, far, noise) = NearbyScene(round, 0f);
        SoundManager.Instance.playerVoiceVolumes[1] = 0.5f;
        Seconds(0.6f);
        Assert.Equal(0.6f * 0.5f * Mathf.Pow(10f, -0.4f), Assert.Single(Copies("copy")).volume, 3);

        SoundManager.Instance.playerVoiceVolumes[1] = -60f;
        Seconds(0.1f);
        Assert.Empty(Copies("copy"));

        SoundManager.Instance.playerVoiceVolumes[1] = 1f;
        Plugin.NearbySoundsVolume.Value = 0f;
        Seconds(0.1f);
        Assert.Empty(Copies("copy"));

        Plugin.NearbySoundsVolume.Value = 0.5f;
        noise.transform.position = far.transform.position + new Vector3(8f, 0f, 0f);
        Seconds(0.1f);
        Assert.Equal(0.6f * (1f / 9f) * 0.5f, Assert.Single(Copies("copy")).volume, 3);
        noise.transform.position = far.transform.position + new Vector3(14f, 0f, 0f);
        Seconds(0.1f);
        Assert.Empty(Copies("copy"));
        Assert.DoesNotContain(noise, far.audioSourcesToReplay);
    }

    // Job 6: spectator dimming.

    [Fact]
    public void Spectator_dims_the_scene_while_dead_but_not_dead_players_voices_and_hands_levels_back_for_the_games_update()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        var living = Talker(round, 1, new Vector3(3f, 0f, 0f));
        var dead = round.allPlayerScripts[2];
        dead.isPlayerDead = true;
        var music = Add<AudioSource>("Music");
        var writer = music.gameObject.AddComponent<VolumeWriter>();
        writer.level = 0.8f;
        var ambience = Add<AudioSource>("Ambience");
        local.isPlayerDead = true;
        Seconds(0.2f);
        // The ramp moves a full 1 in 0.4 s.
        Assert.Equal(0.5f, ambience.volume, 2);
        Seconds(0.4f);

        Assert.Equal(0.3f, ambience.volume, 3);
        Assert.Equal(0.8f * 0.3f, music.volume, 3);
        Assert.Equal(0.8f, writer.seen, 3);
        Assert.Equal(0.3f, living.currentVoiceChatAudioSource.volume, 3);
        Assert.Equal(1f, dead.currentVoiceChatAudioSource.volume);

        local.isPlayerDead = false;
        Seconds(0.5f);
        Assert.Equal(1f, ambience.volume, 3);
        Assert.Equal(0.8f, music.volume, 3);
    }

    /// <summary>A game object that sets its source's level in every Update, and notes the level it found there.</summary>
    public class VolumeWriter : MonoBehaviour
    {
        public float level;
        public float seen;

        private void Update()
        {
            var source = GetComponent<AudioSource>();
            seen = source.volume;
            source.volume = level;
        }
    }

    // Job 7: out-of-focus audio.

    [Fact]
    public void Out_of_focus_audio_fades_to_silence_as_set_and_back_on_focus()
    {
        var round = Round();
        var voice = Talker(round, 1, new Vector3(3f, 0f, 0f)).currentVoiceChatAudioSource;
        var music = Add<AudioSource>("Music");
        try
        {
            Plugin.OutOfFocusAudioBehavior.Value = OutOfFocusAudio.MuteAll;
            Application.SetFocus(false);
            Seconds(0.3f);
            Assert.Equal(0f, AudioListener.volume, 3);
            Assert.True(Logged("[focus] window lost focus: muting (MuteAll, whole mix)"));
            Application.SetFocus(true);
            Seconds(0.3f);
            Assert.Equal(1f, AudioListener.volume);
            Assert.True(Logged("[focus] window back in front: unmuting"));

            Plugin.OutOfFocusAudioBehavior.Value = OutOfFocusAudio.MuteAllButPlayers;
            Application.SetFocus(false);
            Seconds(0.3f);
            Assert.Equal(1f, AudioListener.volume);
            Assert.Equal(0f, music.volume, 3);
            Assert.Equal(1f, voice.volume);
            Application.SetFocus(true);
            Seconds(0.3f);
            Assert.Equal(1f, music.volume);
        }
        finally
        {
            Application.SetFocus(true);
            Plugin.OutOfFocusAudioBehavior.Value = OutOfFocusAudio.MuteAllButSpectators;
            Seconds(0.3f);
        }
    }

    [Fact]
    public void Out_of_focus_audio_keeps_only_spectators_voices_for_a_dead_listener_and_nothing_for_a_living_one()
    {
        var round = Round();
        var spectator = round.allPlayerScripts[2];
        spectator.isPlayerDead = true;
        var living = Talker(round, 1, new Vector3(3f, 0f, 0f)).currentVoiceChatAudioSource;
        try
        {
            Application.SetFocus(false);
            Seconds(0.3f);
            Assert.Equal(0f, AudioListener.volume, 3);

            round.allPlayerScripts[0].isPlayerDead = true;
            Seconds(0.5f);
            Assert.Equal(1f, AudioListener.volume);
            Assert.Equal(1f, spectator.currentVoiceChatAudioSource.volume);
            Assert.Equal(0f, living.volume, 3);
        }
        finally
        {
            Application.SetFocus(true);
            round.allPlayerScripts[0].isPlayerDead = false;
            Seconds(0.5f);
        }
    }

    // Job 8: talking HUD.

    private static (string Name, Color Color)[] HudNames() =>
        GUI.drawn.Where(d => d.color.r + d.color.g + d.color.b > 0f).Select(d => (d.text, d.color)).ToArray();

    [Fact]
    public void Talking_hud_lists_speakers_white_in_person_then_green_on_the_walkie_and_fades_them_out()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        var far = Talker(round, 1, new Vector3(40f, 0f, 0f));
        var near = Talker(round, 2, new Vector3(1f, 0f, 0f));
        near.speakingToWalkieTalkie = false;
        Seconds(0.6f);

        var names = HudNames();
        Assert.Equal(new[] { "Player2", "Player1" }, names.Select(n => n.Name));
        Assert.Equal(new Color(1f, 1f, 1f, 1f), names[0].Color);
        Assert.Equal(new Color(0.3f, 1f, 0.4f, 1f), names[1].Color);
        Assert.True(GUI.drawn.First().rect.x < 50f);

        far.voicePlayerState.IsSpeaking = near.voicePlayerState.IsSpeaking = false;
        Seconds(0.2f);
        Assert.InRange(HudNames()[1].Color.a, 0.3f, 0.7f);
        Seconds(0.3f);
        Assert.Empty(HudNames());
    }

    [Fact]
    public void Talking_hud_shows_a_voice_from_someone_elses_walkie_in_amber_and_honours_the_visibility_setting()
    {
        var round = Round();
        var holder = round.allPlayerScripts[2];
        holder.isPlayerControlled = true;
        Walkie(holder, new Vector3(5f, 0f, 0f));
        Talker(round, 1, new Vector3(40f, 0f, 0f));
        Seconds(0.6f);
        Assert.Equal(new Color(1f, 0.85f, 0.2f, 1f), Assert.Single(HudNames()).Color);

        try
        {
            Plugin.HudVisibility.Value = HudVisibilityMode.WhenHavingWalkie;
            Seconds(0.1f);
            Assert.Empty(HudNames());
        }
        finally
        {
            Plugin.HudVisibility.Value = HudVisibilityMode.Always;
        }
    }

    // Job 9: walkie sync for late joiners.

    [Fact]
    public void Walkie_sync_sends_every_walkies_power_state_to_a_joiner_6_21_61_and_151_s_after_the_join()
    {
        var round = Round();
        Walkie(null, Vector3.zero).GetComponent<NetworkObject>().Spawn();
        Walkie(null, Vector3.one, on: false).GetComponent<NetworkObject>().Spawn();
        Seconds(1f);
        using var joiner = new Example(true, Game.Network.Port);
        Game.Until(() => Game.Network.ConnectedClientsIds.Count == 2, what: "the joiner");
        // The game gives the joiner a seat.
        var seat = round.allPlayerScripts[1];
        seat.actualClientId = Game.Network.ConnectedClientsIds[1];
        seat.isPlayerControlled = true;
        float joined = Time.unscaledTime;

        var sent = new List<float>();
        while (sent.Count < 4 && Time.unscaledTime - joined < 160f)
        {
            Game.Frames(1, 0.25f);
            if (Logged($"send {sent.Count + 1} of 4")) sent.Add(Time.unscaledTime - joined);
        }
        Assert.Equal(4, sent.Count);
        Assert.InRange(sent[0], 6f, 7f);
        Assert.InRange(sent[1], 21f, 22.5f);
        Assert.InRange(sent[2], 61f, 63f);
        Assert.InRange(sent[3], 151f, 154f);
        Assert.True(Logged("[walkies] sent the power state of 2 walkie(s) to Player1 (#" + seat.actualClientId + ")"));
        for (int i = 0; i < 300; i++) { Game.Frames(1); System.Threading.Thread.Sleep(10); }
        foreach (var l in joiner.Log) System.Console.WriteLine("DBG " + l);
        foreach (var l in Game.Log.Skip(logMark)) System.Console.WriteLine("DBH " + l);
        Game.Until(() => joiner.Log.Count(l => l.Contains("[walkies] received the host's walkie power state (2 walkie(s))")) == 4, what: "the joiner's four receipts");
    }

    // Job 10: lit walkie icon.

    [Fact]
    public void Lit_walkie_icon_paints_the_screen_on_while_the_walkie_is_on_and_gives_the_games_sprite_back()
    {
        var round = Round();
        var hud = Add<HUDManager>("HUD");
        var texture = new Texture2D(64, 64);
        texture.SetPixels32(Enumerable.Repeat(new Color32(40, 40, 40, 255), 64 * 64).ToArray());
        var icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        var slot = Add<Image>("Slot");
        slot.sprite = icon;
        hud.itemSlotIcons = new[] { slot };
        var walkie = Walkie(round.allPlayerScripts[0], Vector3.zero);
        walkie.itemProperties = ScriptableObject.CreateInstance<Item>();
        walkie.itemProperties.itemIcon = icon;
        Seconds(0.1f);

        Assert.NotSame(icon, slot.sprite);
        Assert.Equal("BetterVC lit walkie icon", slot.sprite.name);
        var lit = slot.sprite.texture.GetPixels32();
        var changed = Enumerable.Range(0, lit.Length).Where(i => !lit[i].Equals(new Color32(40, 40, 40, 255))).ToArray();
        Assert.NotEmpty(changed);
        Assert.All(changed, i => Assert.InRange(i % 64, 28, 41));

        walkie.isBeingUsed = false;
        Seconds(0.1f);
        Assert.Same(icon, slot.sprite);
    }

    // Job 11: voice health.

    [Fact]
    public void Voice_health_checks_a_joining_players_voice_asks_for_a_rebuild_and_checks_again()
    {
        var round = Round();
        Seconds(0.6f);
        var joiner = round.allPlayerScripts[1];
        joiner.isPlayerControlled = true;
        joiner.currentVoiceChatIngameSettings._playerState = null;
        Seconds(0.6f);
        Assert.True(Logged("[health] lobby membership changed (joined: Player1 (#1)); 1 other player(s) now"));
        Assert.True(Logged("[health] voices +0s"));
        int refreshes = round.voicePlaybackRefreshes, effects = round.voiceEffectUpdates;

        // Polled every 0.5 s.
        Seconds(2.1f);
        Assert.True(Logged("[health] +1.5s: 1 voice(s) look broken (Player1 (#1): voice settings object has no state"));
        Assert.True(Logged("[health] +1.5s: Player1 (#1) is still broken after the rebuild"));
        Assert.True(round.voicePlaybackRefreshes > refreshes);
        Assert.True(round.voiceEffectUpdates > effects);

        joiner.currentVoiceChatIngameSettings._playerState = joiner.voicePlayerState;
        Seconds(2.5f);
        Assert.False(Logged("[health] +4.0s"));
        Assert.True(Logged("[health] voices +4s"));
    }

    // Job 12: MoreScreams death tone.

    [Fact]
    public void MoreScreams_holds_a_dead_players_death_tone_back_until_their_scream_is_over()
    {
        var round = Round();
        var dying = round.allPlayerScripts[1];
        dying.isPlayerControlled = true;
        var own = Walkie(round.allPlayerScripts[0], Vector3.zero);
        var theirs = Walkie(dying, new Vector3(30f, 0f, 0f));
        var tone = new AudioClip { name = "death" };
        theirs.BroadcastSFXFromWalkieTalkie(tone, 1);
        Assert.Single(own.target.oneShots);

        dying.isPlayerDead = true;
        theirs.BroadcastSFXFromWalkieTalkie(tone, 1);
        Assert.Single(own.target.oneShots);
        Assert.True(Logged("[compat] Player1's death tone held back 2.0s while MoreScreams plays their voice"));
        Seconds(1.8f);
        Assert.Single(own.target.oneShots);
        Seconds(0.4f);
        Assert.Equal(2, own.target.oneShots.Count);
    }

    // Job 13: Mirage voices.

    private static AudioSource MimicVoice(PlayerControllerB player, Vector3 at)
    {
        var mimic = Add<Mirage.Unity.MimicVoice>("Masked");
        mimic.transform.position = at;
        mimic.mimicPlayer = player;
        mimic.audioSource = mimic.gameObject.AddComponent<AudioSource>();
        var clip = new AudioClip { name = "mimic" };
        clip.SetData(Enumerable.Repeat(0.2f, 4800).ToArray(), 0);
        mimic.audioSource.clip = clip;
        mimic.audioSource.Play();
        return mimic.audioSource;
    }

    [Fact]
    public void Mirage_voices_count_in_person_on_the_hud_and_are_spared_by_spectator_dimming()
    {
        var round = Round();
        var player = round.allPlayerScripts[1];
        player.isPlayerControlled = true;
        var voice = MimicVoice(player, new Vector3(1f, 0f, 0f));
        Seconds(0.7f);
        var name = Assert.Single(HudNames());
        Assert.Equal("Player1", name.Name);
        Assert.Equal(Color.white, name.Color);

        round.allPlayerScripts[0].isPlayerDead = true;
        var ambience = Add<AudioSource>("Ambience");
        Seconds(0.6f);
        Assert.Equal(0.3f, ambience.volume, 3);
        Assert.Equal(1f, voice.volume);
        round.allPlayerScripts[0].isPlayerDead = false;
        Seconds(0.5f);
    }

    // Job 14: always-hear walkies.

    [Fact]
    public void Always_hear_walkies_bounds_the_speaker_and_the_copies_and_its_own_voice_pass_is_skipped()
    {
        var round = Round();
        var holder = round.allPlayerScripts[2];
        holder.isPlayerControlled = true;
        var beyond = Walkie(holder, new Vector3(25f, 0f, 0f));
        var far = Talker(round, 1, new Vector3(40f, 0f, 0f));
        round.allPlayerScripts[0].holdingWalkieTalkie = true;
        Seconds(0.6f);
        Assert.True(far.currentVoiceChatIngameSettings.set2D);

        beyond.transform.position = new Vector3(15f, 0f, 0f);
        Seconds(0.6f);
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        LCAlwaysHearActiveWalkie.AlwaysHearWalkiePlugin.UpdateVoices(round, round.allPlayerScripts[0]);
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(0.25f, far.voicePlayerState.Volume, 3);

        var (_, _, _) = NearbyScene(Round(), 1f);
        Seconds(0.6f);
        Assert.Equal(20f, Assert.Single(Copies("copy")).maxDistance);
    }
}
