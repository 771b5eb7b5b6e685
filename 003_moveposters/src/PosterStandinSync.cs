using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// What stands in for a poster on one player's screen. Sent as a byte; Ready means the player
    /// sees the real poster.
    /// </summary>
    internal enum StandinKind : byte
    {
        Ready = 0,
        Downloading = 1,
        Waiting = 2,
        Failed = 3,
        VideoOff = 4,
    }

    /// <summary>
    /// One player who is missing a poster, and how far along they are.
    /// </summary>
    internal struct StandinEntry
    {
        public ulong ClientId;
        public StandinKind Kind;
        public byte Percent;
    }

    /// <summary>
    /// Who is missing which poster. Each client reports its own state per poster to the host; the
    /// host gathers the reports and sends every player the list, which the board in front of the
    /// poster shows.
    /// </summary>
    internal static class PosterStandinSync
    {
        private const int PosterCount = 4;
        /// <summary>
        /// Reports and aggregates are sent at most this often per poster.
        /// </summary>
        private const float SendInterval = 0.5f;

        // ---- host state ----

        /// <summary>Per poster: each reporting client's state, Ready entries removed.</summary>
        private static readonly Dictionary<ulong, StandinEntry>[] Reports =
        {
            new Dictionary<ulong, StandinEntry>(),
            new Dictionary<ulong, StandinEntry>(),
            new Dictionary<ulong, StandinEntry>(),
            new Dictionary<ulong, StandinEntry>(),
        };
        private static readonly bool[] _dirty = new bool[PosterCount];
        private static float _nextAggregate;

        // ---- client state ----

        /// <summary>The last state this client reported per poster; -1 means nothing sent yet.</summary>
        private static readonly int[] _sentKind = { -1, -1, -1, -1 };
        private static readonly int[] _sentPercent = new int[PosterCount];
        private static float _nextReport;

        internal static void Reset()
        {
            for (int i = 0; i < PosterCount; i++)
            {
                Reports[i].Clear();
                _dirty[i] = false;
                _sentKind[i] = -1;
                _sentPercent[i] = 0;
            }
            _nextAggregate = 0f;
            _nextReport = 0f;
            PosterStandinOverlay.Clear();
        }

        /// <summary>Host: a client left, so its reports go.</summary>
        internal static void OnClientLeft(ulong clientId)
        {
            for (int i = 0; i < PosterCount; i++)
            {
                if (Reports[i].Remove(clientId))
                {
                    _dirty[i] = true;
                }
            }
        }

        /// <summary>Host: one client's state for one poster.</summary>
        internal static void OnReport(ulong sender, byte index, byte kind, byte percent)
        {
            if (index >= PosterCount || kind > (byte)StandinKind.VideoOff)
            {
                return;
            }
            if (kind == (byte)StandinKind.Ready)
            {
                _dirty[index] |= Reports[index].Remove(sender);
                return;
            }
            Reports[index][sender] = new StandinEntry
            {
                ClientId = sender,
                Kind = (StandinKind)kind,
                Percent = System.Math.Min(percent, (byte)100),
            };
            _dirty[index] = true;
        }

        /// <summary>Client: the host's list for one poster.</summary>
        internal static void OnAggregate(byte index, List<StandinEntry> entries)
        {
            PosterStandinOverlay.Set(index, entries);
        }

        /// <summary>Host: the current lists for a player who just joined.</summary>
        internal static void SendAllTo(ulong clientId)
        {
            for (int i = 0; i < PosterCount; i++)
            {
                if (Reports[i].Count > 0)
                {
                    PosterNet.HostSendStandin(clientId, i, Aggregate(i));
                }
            }
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (PosterNet.IsRemoteClient && now >= _nextReport)
            {
                _nextReport = now + SendInterval;
                for (int i = 0; i < PosterCount; i++)
                {
                    StandinKind kind = PosterContent.GetLocalStandin(i, out byte percent);
                    if ((int)kind == _sentKind[i] && percent == _sentPercent[i])
                    {
                        continue;
                    }
                    _sentKind[i] = (int)kind;
                    _sentPercent[i] = percent;
                    PosterNet.SendStandinReport(i, kind, percent);
                }
            }
            else if (PosterNet.IsHost && now >= _nextAggregate)
            {
                _nextAggregate = now + SendInterval;
                for (int i = 0; i < PosterCount; i++)
                {
                    if (!_dirty[i])
                    {
                        continue;
                    }
                    _dirty[i] = false;
                    List<StandinEntry> entries = Aggregate(i);
                    PosterNet.HostSendStandin(PosterNet.AllClients, i, entries);
                    PosterStandinOverlay.Set(i, entries);
                }
            }
            PosterStandinOverlay.Tick();
        }

        private static List<StandinEntry> Aggregate(int index)
        {
            return new List<StandinEntry>(Reports[index].Values);
        }

        /// <summary>The player's in-game name, or "Player id" when none is known (the board has no "#").</summary>
        internal static string PlayerName(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
            {
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player != null && player.actualClientId == clientId && !string.IsNullOrEmpty(player.playerUsername))
                    {
                        return player.playerUsername;
                    }
                }
            }
            return "Player " + clientId;
        }
    }
}
