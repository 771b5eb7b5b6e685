using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BetterVC;

/// <summary>
/// The per-player noise suppression amounts, kept by player name for the session,
/// and the periodic sync that applies them to each remote player's voice.
/// </summary>
internal static class PlayerSettings
{
    private static readonly Dictionary<string, float> NoiseByName = new();
    private static readonly List<Row> Rows = new();

    private const float SyncInterval = 0.25f;
    private static float timer;
    private static float nextStats;
    private static bool failureLogged;

    internal static float GetNoise(string name)
    {
        // Players with no setting get 0, which means no suppression. Amounts are stored by name,
        // so two players with the same name share one amount.
        return NoiseByName.TryGetValue(name, out float v) ? v : 0f;
    }

    internal static void SetNoise(string name, float value)
    {
        NoiseByName[name] = Mathf.Clamp01(value);
        RequestSync();
    }

    /// <summary>Which player (by client id) is being monitored, and whether raw.</summary>
    internal static ulong? MonitorId { get; private set; }
    internal static bool MonitorRaw { get; private set; }

    /// <summary>
    /// Applies soon rather than waiting for the next 0.25s tick. Cheap and idempotent,
    /// so it is fine to call on every change in the UI.
    /// </summary>
    internal static void RequestSync()
    {
        timer = 0f;
    }

    /// <summary>
    /// This clears every denoiser, freeing its native state, and stops the preview, then closes the
    /// panel without restoring the saved amounts.
    /// </summary>
    internal static void Reset()
    {
        timer = 0f;
        TapRegistry.Clear();
        SetMonitor(null, raw: false);
        NoiseSuppressionUi.CloseIfOpen();
    }

    internal static void SetMonitor(ulong? id, bool raw)
    {
        MonitorId = id;
        MonitorRaw = raw;
        string what = !id.HasValue ? "off" : raw ? "raw" : "as configured";
        Plugin.Debug($"[denoise] preview: {what} (player {(id.HasValue ? id.ToString() : "none")})");

        if (!id.HasValue)
        {
            // The mixer is removed and the bus emptied, so nothing queued earlier
            // plays once the preview is turned off.
            MonitorPlayer.Stop();
        }
        else
        {
            MonitorPlayer.Ensure();
        }
        RequestSync();
    }

    /// <summary>
    /// The remote players that are in the lobby right now, for the settings screen. The
    /// local player is left out, and so are slots that are neither controlled nor dead.
    /// </summary>
    internal static void CollectRows(List<Row> into)
    {
        into.Clear();

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = round != null ? round.localPlayerController : null;
        if (round == null || local == null)
        {
            return;
        }

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || player == local)
            {
                continue;
            }
            // Slots that are neither controlled nor dead are skipped. Dead players are kept in the
            // list.
            if (!player.isPlayerControlled && !player.isPlayerDead)
            {
                continue;
            }

            string name = player.playerUsername;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            into.Add(new Row { Id = player.playerClientId, Name = name, Player = player });
        }
    }

    internal static void Tick(float dt)
    {
        // Setting timer to 0 with RequestSync makes the next Tick run a full sync.
        timer -= dt;
        if (timer > 0f)
        {
            return;
        }

        // The output rate is read here, on the game's thread, for the audio thread
        // to check.
        SpeakerDenoiser.OutputRate = AudioSettings.outputSampleRate;

        TapRegistry.Prune();
        timer = SyncInterval;

        if (SpeakerDenoiser.Failure != null && !failureLogged)
        {
            failureLogged = true;
            Plugin.Logger.LogWarning(
                "[denoise] noise suppression is unavailable: " + SpeakerDenoiser.Failure
                + ". Voices are left untouched.");
        }

        // Every two seconds while monitoring, log the preview counters and the
        // monitored player's levels.
        if (MonitorId.HasValue && Time.unscaledTime >= nextStats)
        {
            nextStats = Time.unscaledTime + 2f;
            MonitorBus.Counters(out long pushedTotal, out long playedTotal);
            Plugin.Debug($"[denoise] preview audio so far: {pushedTotal} samples captured, {playedTotal} played");

            // Rows is the list from the previous sync, because CollectRows runs later in this
            // Tick.
            foreach (Row monitored in Rows)
            {
                if (monitored.Id != MonitorId)
                {
                    continue;
                }

                Dissonance.Audio.Playback.SamplePlaybackComponent debugTap =
                    monitored.Player.currentVoiceChatAudioSource != null
                        ? monitored.Player.currentVoiceChatAudioSource
                            .GetComponent<Dissonance.Audio.Playback.SamplePlaybackComponent>()
                        : null;
                SpeakerDenoiser debugDenoiser = debugTap != null ? TapRegistry.Find(debugTap) : null;
                if (debugDenoiser == null)
                {
                    continue;
                }

                debugDenoiser.TakePeaks(out float before, out float after);
                Plugin.Debug($"[denoise] levels: their voice {before:F3} (before distance), what is played in the world {after:F3}");
            }
        }

        // Scene changes replace the listener, so the mixer is re-attached while
        // monitoring.
        if (MonitorId.HasValue)
        {
            MonitorPlayer.Ensure();
        }

        CollectRows(Rows);

        foreach (Row row in Rows)
        {
            AudioSource source = row.Player.currentVoiceChatAudioSource;
            if (source == null)
            {
                continue;
            }

            Dissonance.Audio.Playback.SamplePlaybackComponent component =
                source.GetComponent<Dissonance.Audio.Playback.SamplePlaybackComponent>();
            if (component == null)
            {
                if (MonitorId == row.Id)
                {
                    Plugin.Debug($"{Clock.Stamp()} [denoise] {row.Name}: no Dissonance playback component on " +
                        "their voice source, so there is nothing to tap");
                }
                continue;
            }

            bool monitored = MonitorId == row.Id;
            SpeakerDenoiser denoiser = TapRegistry.Find(component);

            // A player is only given a denoiser while suppression is asked of them,
            // or while you are listening to them.
            if (denoiser == null)
            {
                // Existing denoisers are kept even after the amount drops to 0. Their Wanted check
                // then skips processing.
                if (row.Noise <= 0f && !monitored)
                {
                    continue;
                }

                denoiser = new SpeakerDenoiser();
                TapRegistry.Register(component, denoiser);
                Plugin.Debug($"{Clock.Stamp()} [denoise] {row.Name} (#{row.Id}): suppression hooked into their voice");
            }

            if (!Mathf.Approximately(denoiser.Amount, row.Noise))
            {
                Plugin.Debug($"{Clock.Stamp()} [denoise] {row.Name} (#{row.Id}): amount {denoiser.Amount:F2} -> {row.Noise:F2}");
            }

            denoiser.Amount = row.Noise;
            // Monitor values: 0 means not monitored, 1 means the preview uses the configured
            // amount, and 2 means the preview is raw.
            denoiser.Monitor = monitored ? (MonitorRaw ? 2 : 1) : 0;
        }
    }

    internal sealed class Row
    {
        internal ulong Id;
        internal string Name = "";
        internal PlayerControllerB Player;
        internal float Noise => GetNoise(Name);
    }
}
