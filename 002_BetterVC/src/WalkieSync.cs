using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BetterVC;

// Brings players who join mid-session in line with the host's walkie-talkie power switches. The
// host notices new players from its own player list. It then sends each of them the on/off state
// of every spawned walkie as a custom message, several times over. Clients accept the message
// only from the host, and they switch any walkie whose state differs.
internal static class WalkieSync
{
    private const string MessageName = "BetterVC.WalkieSync";

    // Join detection runs on the host at this cadence.
    private const float PollInterval = 0.5f;

    // Seconds before the first send after a join, then before each further send.
    private static readonly float[] SendDelays = { 6f, 15f, 40f, 90f };

    // Player ids seen on the previous poll.
    private static readonly HashSet<ulong> KnownSlots = new();
    /// <summary>
    /// Each entry gets one send per SendDelays step. It leaves the list after its last send, or
    /// once its client is gone.
    /// </summary>
    private static readonly List<Newcomer> Newcomers = new();
    private static NetworkManager registeredOn;
    private static bool haveBaseline;
    private static float timer;

    /// <summary>
    /// Step counts the sends already made and indexes SendDelays. NextAt is in unscaled seconds.
    /// </summary>
    private sealed class Newcomer
    {
        public ulong ClientId;
        public string Name = "";
        public int Step;
        public float NextAt;
    }

    /// <summary>
    /// Clearing registeredOn makes the next Tick register the handler again. Clearing haveBaseline
    /// makes the next poll take a fresh baseline, so nobody already present is treated as a join.
    /// </summary>
    internal static void Reset()
    {
        KnownSlots.Clear();
        Newcomers.Clear();
        registeredOn = null;
        haveBaseline = false;
        timer = 0f;
    }

    internal static void Tick(float dt)
    {
        timer += dt;
        if (timer < PollInterval) return;
        // The timer is zeroed rather than reduced by PollInterval, so leftover time is dropped and
        // polls are at least 0.5 s apart.
        timer = 0f;

        var net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || net.CustomMessagingManager == null) return;

        // Register once per network manager, on both ends: a handler must exist wherever the
        // message lands.
        if (!ReferenceEquals(registeredOn, net))
        {
            net.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            registeredOn = net;
        }

        if (!net.IsServer) return;
        var round = StartOfRound.Instance;
        var local = Routing.GetLocal();
        if (round == null || local == null) return;

        WatchJoins(round, local, net);
        SendDue(net);
    }

    // A player who was not here on the previous poll and who has an entry now has just connected.
    // The first poll only records who is already present.
    private static void WatchJoins(StartOfRound round, PlayerControllerB local, NetworkManager nm)
    {
        // Presence is keyed by playerClientId, but sends go to actualClientId.
        var seen = new HashSet<ulong>();
        foreach (var p in round.allPlayerScripts)
        {
            if (p == null || ReferenceEquals(p, local)) continue;
            // Dead players still count as present, so dying and staying in the session is not
            // taken for a join.
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;

            seen.Add(p.playerClientId);
            if (!haveBaseline || KnownSlots.Contains(p.playerClientId)) continue;

            ulong clientId = p.actualClientId;
            // A client that is queued again restarts its schedule instead of getting a second one.
            Newcomers.RemoveAll(n => n.ClientId == clientId);
            Newcomers.Add(new Newcomer
            {
                ClientId = clientId,
                Name = string.IsNullOrEmpty(p.playerUsername) ? $"Player {p.playerClientId}" : p.playerUsername,
                NextAt = Time.unscaledTime + SendDelays[0],
            });
        }

        // Only this poll's players are kept, so a player who leaves and returns counts as new
        // again.
        KnownSlots.Clear();
        foreach (var s in seen) KnownSlots.Add(s);

        haveBaseline = true;
    }

    private static void SendDue(NetworkManager nm)
    {
        float now = Time.unscaledTime;

        for (int i = 0; i < Newcomers.Count; i++)
        {
            var n = Newcomers[i];
            if (now < n.NextAt) continue;

            // Gone again, or the lobby is closing: nobody is left to send to.
            if (!nm.ConnectedClients.ContainsKey(n.ClientId) || Routing.LobbyClosing())
            {
                Newcomers.RemoveAt(i--);
                continue;
            }

            SendState(nm, n);
            n.Step++;
            // With SendDelays 6, 15, 40 and 90, sends go out about 6, 21, 61 and 151 s after the
            // join. The entry is dropped after the fourth.
            if (n.Step >= SendDelays.Length) Newcomers.RemoveAt(i--);
            else n.NextAt = now + SendDelays[n.Step];
        }
    }

    private static void SendState(NetworkManager nm, Newcomer n)
    {
        var walkies = WalkieTalkie.allWalkieTalkies;
        // With no spawned walkies nothing is sent, but the caller still counts the step.
        if (walkies == null || walkies.Count == 0) return;

        var ids = new List<ulong>();
        var states = new List<bool>();
        for (int i = 0; i < walkies.Count; i++)
        {
            var w = walkies[i];
            if (w == null || !w.IsSpawned) continue;
            ids.Add(w.NetworkObjectId);
            states.Add(w.isBeingUsed);
        }
        if (ids.Count == 0) return;

        try
        {
            // A count, then ulong + bool, unaligned, per entry.
            using var writer = new FastBufferWriter(8 + (ids.Count * 9), Allocator.Temp);
            // The count is a 4-byte int. For 3 walkies the buffer has room for 8 + 27 = 35 bytes
            // and uses 4 + 27 = 31.
            int count = ids.Count;
            writer.WriteValueSafe(in count);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];
                bool on = states[i];
                writer.WriteValueSafe(in id);
                writer.WriteValueSafe(in on);
            }

            nm.CustomMessagingManager.SendNamedMessage(MessageName, n.ClientId, writer,
                NetworkDelivery.ReliableSequenced);
            Plugin.Logger.LogInfo($"{Clock.Stamp()} [walkies] sent the power state of " +
                $"{ids.Count} walkie(s) to {n.Name} (#{n.ClientId}), send {n.Step + 1} of {SendDelays.Length}");
        }
        catch (Exception e)
        {
            Plugin.ReportFailure("Walkie power sync (send)", e);
        }
    }

    private static void OnMessage(ulong senderClientId, FastBufferReader reader)
    {
        try
        {
            var net = NetworkManager.Singleton;
            // The host's own walkies are the reference, so the host never applies this message.
            if (net == null || net.IsServer) return;
            // Only the host's message is trusted: a client must never be able to switch walkies
            // through this.
            if (senderClientId != NetworkManager.ServerClientId) return;

            // A buffer shorter than the count claims makes ReadValueSafe throw, and the catch
            // below reports it.
            reader.ReadValueSafe(out int count);
            int differed = 0;

            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out bool on);

                // Ids not spawned on this client are skipped. The reads above still consume their
                // bytes, which keeps later entries aligned.
                if (!net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null) continue;

                var walkie = obj.GetComponent<WalkieTalkie>();
                if (walkie == null) continue;

                // Switch each walkie whose state differs from the host's.
                if (walkie.isBeingUsed != on)
                {
                    walkie.SwitchWalkieTalkieOn(on);
                    differed++;
                }
            }

            Plugin.Logger.LogInfo($"{Clock.Stamp()} [walkies] received the host's walkie power state " +
                $"({count} walkie(s)); {differed} differed and were switched to match");
        }
        catch (Exception e)
        {
            Plugin.ReportFailure("Walkie power sync (receive)", e);
        }
    }
}
