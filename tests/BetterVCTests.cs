/*
 * Tests the voice-chat mod's walkie routing, voice repair, auto-transmit, chirp de-duplication and
 * nearby-sound relay by driving a simulated round frame by frame. Round() clears whatever the last
 * round left, builds the StartOfRound, DissonanceComms, SoundManager and GameNetworkManager
 * objects plus a row of seats, runs one frame and then marks the log, so Logged only sees lines
 * written after that point. Seat, Talker and Walkie dress the seats up, Seconds advances time at
 * 60 frames a second, and each test asserts on audio components, player flags and log lines. Every
 * object goes through Add into the static Scene list, which both Round and Dispose empty.
 */
using System.Collections.Generic;
using System.Linq;
using BetterVC;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>002_BetterVC, started by the loader stand-in; each test builds a round of its own.</summary>
public class BetterVCTests : System.IDisposable
{
    /// <summary>
    /// Static because the static helpers Round and Add must reach it; it holds every root created
    /// through Add until the next Round or Dispose destroys them.
    /// </summary>
    private static readonly List<GameObject> Scene = new List<GameObject>();
    /// <summary>
    /// Log count taken at the end of Round, so lines from earlier rounds or tests can never satisfy
    /// Logged.
    /// </summary>
    private static int logMark;

    /// <summary>A new round (the mod clears its lobby state), seat 0 the local player, the other seats empty.</summary>
    private static StartOfRound Round(int seats = 4)
    {
        Game.Start();
        // Hosts only when no network is listening, so a second Round in the same test (as in the
        // auto-transmit settle test) reuses the running host.
        if (!Game.Network.IsListening) Game.Host();
        // The bool test uses Unity's destroyed-object check, so objects already destroyed by
        // Dispose are skipped.
        foreach (var go in Scene) if (go) Object.DestroyImmediate(go);
        Scene.Clear();
        // Walkies left by other tests would be heard in this one.
        foreach (var w in WalkieTalkie.allWalkieTalkies.ToArray()) Object.DestroyImmediate(w.gameObject);
        var round = Add<StartOfRound>("StartOfRound");
        round.voiceChatModule = Add<DissonanceComms>("Comms");
        Add<SoundManager>("SoundManager");
        var network = Add<GameNetworkManager>("GameNetworkManager");
        round.allPlayerScripts = Enumerable.Range(0, seats).Select(Seat).ToArray();
        // Seat 0 is the local player for both managers; the other seats stay uncontrolled until a
        // test sets isPlayerControlled.
        round.localPlayerController = network.localPlayerController = round.allPlayerScripts[0];
        round.allPlayerScripts[0].isPlayerControlled = true;
        // Reset every round because the nearby-sound tests change it; their expected volumes all
        // include this factor of 0.5.
        Plugin.NearbySoundsVolume.Value = 0.5f;
        // The frame lets the mod see the new round before logMark is taken, so messages from that
        // first frame are not counted.
        Game.Frames(1);
        logMark = Game.Log.Count;
        return round;
    }

    /// <summary>The round goes with its test, so none of its players or walkies is left for other tests.</summary>
    public void Dispose()
    {
        foreach (var go in Scene) if (go) Object.DestroyImmediate(go);
        Scene.Clear();
    }

    /// <summary>
    /// Substring match on any line after the mark, so a test can check just the start of a longer
    /// message.
    /// </summary>
    private static bool Logged(string text) => Game.Log.Skip(logMark).Any(l => l.Contains(text));

    /// <summary>
    /// Registering each root in Scene is what lets the next Round or Dispose remove it.
    /// </summary>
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
        // Settings and player share this same VoicePlayerState instance; the voice-repair tests
        // break that link by assigning a new one.
        p.voicePlayerState = new VoicePlayerState { Name = p.playerUsername };
        var voice = Add<AudioSource>("Voice" + id);
        // Fully 3D is the in-person state that the routing tests expect to get back.
        voice.spatialBlend = 1f;
        voice.gameObject.AddComponent<AudioLowPassFilter>();
        // 600 Hz is the upper bound the first routing test allows for the cutoff while the voice
        // plays on the radio.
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
        // Routing only moves a far voice to the radio while this flag is set; clearing it keeps
        // the player in person.
        p.speakingToWalkieTalkie = true;
        p.voicePlayerState.IsSpeaking = true;
        p.voicePlayerState.Amplitude = 0.1f;
        // A named clip that is playing gives the voice source live audio, together with the
        // speaking flag and amplitude set above.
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
        // isBeingUsed is the walkie's power; passing on as false leaves it switched off.
        walkie.isBeingUsed = on;
        // Named clips let the chirp test tell start and stop sounds apart by name.
        walkie.startTransmissionSFX = new AudioClip { name = "start" };
        walkie.stopTransmissionSFX = new AudioClip { name = "stop" };
        if (holder != null)
        {
            walkie.playerHeldBy = holder;
            // Slot 0 plus playerHeldBy is what counts as carrying; the auto-transmit test clears
            // both to drop it.
            holder.ItemSlots[0] = walkie;
        }
        return walkie;
    }

    /// <summary>
    /// 60 frames a second, so 0.6 s is 36 frames and 0.25 s is 15.
    /// </summary>
    private static void Seconds(float seconds) => Game.Frames(Mathf.RoundToInt(seconds * 60f));

    /// <summary>
    /// Finds the mod's own sources by GameObject name, such as "copy" and "one-shot (centered)".
    /// </summary>
    private static AudioSource[] Copies(string name) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.gameObject.name == name).ToArray();

    // Walkie routing.

    [Fact]
    public void Routing_hears_a_far_transmitting_player_through_the_walkie_and_a_near_one_in_person()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        // 30 m away and transmitting, while the local player holds a powered walkie at the origin.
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
        // 22000 × (4000/22000)^0.65 ≈ 22000 × 0.330 ≈ 7260 Hz, between the 4000 Hz walkie value
        // and the 22000 Hz open value.
        Assert.Equal(22000f * Mathf.Pow(4000f / 22000f, 0.65f), occlude.lowPassOverride, 0);
        Assert.True(voice.GetComponent<AudioLowPassFilter>().lowpassResonanceQ > 1f);
        Assert.True(Logged("[route] Player1 (#1): linked, starting on the radio"));

        // At 10 m every change is undone: 3D again, volume 1, high-pass off, low-pass override
        // off, resonance Q back to 1.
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
        // The local player has no walkie here; seat 2 carries two powered walkies, at 12 m and at
        // 5 m from the origin.
        var holder = round.allPlayerScripts[2];
        holder.isPlayerControlled = true;
        Walkie(holder, new Vector3(12f, 0f, 0f));
        var near = Walkie(holder, new Vector3(5f, 0f, 0f));
        var far = Talker(round, 1, new Vector3(40f, 0f, 0f));
        Seconds(0.6f);

        var voice = far.currentVoiceChatAudioSource;
        Assert.False(far.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(1f, voice.spatialBlend);
        // The voice is placed on the 5 m walkie, the nearer of the two, rather than on the one at
        // 12 m.
        Assert.Equal(near.transform.position, voice.transform.position);
        Assert.Equal(0.25f, far.voicePlayerState.Volume, 3);
        Assert.Equal(4000f, voice.GetComponent<OccludeAudio>().lowPassOverride, 0);
    }

    [Fact]
    public void Routing_holds_its_choice_within_half_a_metre_of_the_minimum_distance()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        // Trace: 20.4 stays in person, 20.6 switches to radio, 19.6 stays on radio and 19.4
        // returns, so between 19.5 and 20.5 m the previous choice is kept.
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
        // Even at 30 m a player who is not transmitting stays in person.
        p.speakingToWalkieTalkie = false;
        Seconds(0.6f);
        Assert.False(p.currentVoiceChatIngameSettings.set2D);
        Assert.True(Logged("[route] Player1 (#1): linked, starting in person"));
    }

    // Voice repair.

    [Fact]
    public void Voice_repair_asks_the_game_to_rebuild_stale_voice_objects_and_clears_empty_seats()
    {
        var round = Round();
        var stale = round.allPlayerScripts[1];
        stale.isPlayerControlled = true;
        // A fresh VoicePlayerState no longer matches the player's own, which is what counts as a
        // stale voice object.
        stale.currentVoiceChatIngameSettings._playerState = new VoicePlayerState();
        var empty = round.allPlayerScripts[2];
        // Seat 2 is not controlled, so its walkie flags are cleared rather than left over.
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
        // Waits for the first rebuild so the later timings count from it.
        Game.Until(() => round.voicePlaybackRefreshes == 1);
        // Checked with the 0.25 s poll in mind: due at 3, 3 + 6 and 9 + 12 s.
        Seconds(2.8f);
        Assert.Equal(1, round.voicePlaybackRefreshes);
        // Trace: 2.8 s still 1, 3.5 s gives 2; 8.8 s still 2, 10.0 s gives 3 (due at 9); 20.8 s
        // still 3, 22.0 s gives 4 (due at 21).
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
        // About 4 s after the fourth rebuild, which is past the 3 s block, so the fifth comes at
        // once; the sixth follows 3 s later because the backoff started over.
        Seconds(0.5f);
        Assert.Equal(5, round.voicePlaybackRefreshes);
        Seconds(3.5f);
        Assert.Equal(6, round.voicePlaybackRefreshes);
    }

    // Auto-transmit.

    [Fact]
    public void Auto_transmit_transmits_while_a_powered_walkie_is_carried_and_stops_when_it_is_not()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        var walkie = Walkie(local, Vector3.zero);
        Seconds(1f);
        // Carrying a powered walkie is enough; both the holding and the speaking flags are set
        // within one second.
        Assert.True(local.speakingToWalkieTalkie);
        Assert.True(local.holdingWalkieTalkie);
        Assert.True(Logged("[auto] now transmitting"));

        // While auto-transmit is on, the walkie's own call to stop speaking leaves the flag set.
        walkie.SetLocalClientSpeaking(false);
        Assert.True(local.speakingToWalkieTalkie);
        walkie.previousPlayerHeldBy = null;
        // Activating the walkie leaves previousPlayerHeldBy null, as asserted.
        walkie.ItemActivate(true, false);
        Assert.Null(walkie.previousPlayerHeldBy);

        // Clearing both the slot and the holder counts as no longer carrying, so transmitting
        // stops within a second.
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
        // Not yet at 0.4 s but done by 0.9 s, so the switch waits for the state to hold still for
        // a while in between.
        Assert.False(local.speakingToWalkieTalkie);
        Seconds(0.5f);
        Assert.True(local.speakingToWalkieTalkie);

        // A second Round in the same test reuses the host and destroys the first round's objects.
        var dead = Round();
        dead.allPlayerScripts[0].isPlayerDead = true;
        Walkie(dead.allPlayerScripts[0], Vector3.zero);
        Seconds(1.5f);
        Assert.False(dead.allPlayerScripts[0].speakingToWalkieTalkie);
    }

    [Fact]
    public void Auto_transmit_resends_a_cleared_flag_four_times_freely_then_after_gaps_growing_to_10_s()
    {
        var round = Round();
        var local = round.allPlayerScripts[0];
        Walkie(local, Vector3.zero);
        Seconds(1f);
        // Clears the flag and counts unscaled seconds until the mod sets it again.
        float Restore()
        {
            local.speakingToWalkieTalkie = false;
            float cleared = Time.unscaledTime;
            while (!local.speakingToWalkieTalkie) Game.Frames(1);
            return Time.unscaledTime - cleared;
        }
        for (int i = 0; i < 5; i++) Assert.InRange(Restore(), 0f, 2f);
        // After the free resends the gaps roughly double, about 1, 2, 4 and 8 s, then stay at the
        // 10 s cap, which is when the warning is logged.
        Assert.InRange(Restore(), 0.9f, 2.5f);
        Assert.InRange(Restore(), 1.9f, 3.5f);
        Assert.InRange(Restore(), 3.9f, 5.5f);
        Assert.InRange(Restore(), 7.9f, 9.5f);
        Assert.InRange(Restore(), 9.9f, 11.5f);
        Assert.True(Logged("[auto] the transmit state keeps changing"));
        Assert.InRange(Restore(), 9.9f, 11.5f);

        // Once the state has sat still past the gap, a cleared flag is sent again at once.
        Seconds(16f);
        Assert.InRange(Restore(), 0f, 2f);
    }

    [Fact]
    public void Auto_transmit_plans_resends_after_a_join_a_landing_and_a_leave_but_not_a_death()
    {
        var round = Round();
        Walkie(round.allPlayerScripts[0], Vector3.zero);
        Seconds(1f);
        var joiner = round.allPlayerScripts[1];
        joiner.isPlayerControlled = true;
        // One new controlled seat takes the count from 1 to 2.
        Seconds(0.3f);
        Assert.True(Logged("[auto] player count changed (1 -> 2); transmit state will be re-sent over the next 72s"));
        round.shipHasLanded = true;
        Seconds(0.3f);
        Assert.True(Logged("[auto] ship landed; transmit state will be re-sent over the next 22s"));
        round.shipHasLanded = false;
        Seconds(0.3f);
        Assert.True(Logged("[auto] ship left"));

        // A dead player still counts, so the next join is counted from 2.
        joiner.isPlayerControlled = false;
        joiner.isPlayerDead = true;
        Seconds(0.3f);
        round.allPlayerScripts[2].isPlayerControlled = true;
        Seconds(0.3f);
        Assert.True(Logged("[auto] player count changed (2 -> 3)"));
    }

    // Chirp de-duplication.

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
        // Trace: the second start from 1 repeats the last chirp and is skipped, likewise the
        // second end; the start from 2 differs and plays.
        Assert.Equal(new[] { "start", "stop", "start" }, walkie.thisAudio.oneShots.Select(s => s.Clip.name));

        round.allPlayerScripts[1].isPlayerDead = true;
        // Player 1 is now dead: the start still plays (fourth), but the end chirp is skipped.
        walkie.SendWalkieTalkieStartTransmissionSFX(1);
        walkie.SendWalkieTalkieEndTransmissionSFX(1);
        Assert.Equal(4, walkie.thisAudio.oneShots.Count);
    }

    // Nearby sounds.

    /// <summary>A far player on the radio talking into their walkie, and a sound playing the given distance from it.</summary>
    private static (WalkieTalkie Own, WalkieTalkie Far, AudioSource Noise) NearbyScene(StartOfRound round, float noiseDistance)
    {
        var own = Walkie(round.allPlayerScripts[0], Vector3.zero);
        var talker = Talker(round, 1, new Vector3(40f, 0f, 0f));
        var far = Walkie(talker, talker.transform.position);
        // The far talker holds the far walkie at 40 m and speaks into it; the noise sits
        // noiseDistance beyond it and is listed for replay.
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
        // The game's own relay source on the local walkie gets no clip; the sound reaches the
        // listener only through the copy.
        Assert.Null(own.target.clip);

        var shot = new AudioClip { name = "shot" };
        // A one-shot from a replayed source goes to the centred relay at the same volume and never
        // to own.target.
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
        // Worked at 0 m: 0.6 × 0.5 × 10^-0.4 ≈ 0.6 × 0.5 × 0.398 ≈ 0.119.
        Assert.Equal(0.6f * 0.5f * Mathf.Pow(10f, -0.4f), Assert.Single(Copies("copy")).volume, 3);

        // At -60 the copy is removed, just as it is with the setting at 0 below.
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
        // Worked at 8 m: 0.6 × (1 − 8/9) × 0.5 ≈ 0.033.
        Assert.Equal(0.6f * (1f / 9f) * 0.5f, Assert.Single(Copies("copy")).volume, 3);
        // At 14 m, beyond the 9 m falloff, the copy is removed and the noise is dropped from the
        // walkie's replay list.
        noise.transform.position = far.transform.position + new Vector3(14f, 0f, 0f);
        Seconds(0.1f);
        Assert.Empty(Copies("copy"));
        Assert.DoesNotContain(noise, far.audioSourcesToReplay);
    }
}
