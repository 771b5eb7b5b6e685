using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Host-authoritative network layer built on Netcode custom messages ("named messages").
    /// Handlers validate their input and ignore invalid data without mutating state.
    /// </summary>
    internal static class PosterNet
    {
        // ---- message names ----
        //   Netcode message      | direction      | payload
        //   MovePosters.Sync     | client->host   | fresh join, asks to be served
        //   MovePosters.Slot     | host->clients  | one slot's state (broadcast + late joins)
        //   MovePosters.Manifest | host->clients  | the host's shared-content manifest
        //   MovePosters.Req      | client->host   | "send me the file with this hash"
        //   MovePosters.Head     | host->client   | file size + chunk size (0 = not available)
        //   MovePosters.Chunk    | host->client   | one raw chunk (Chunk delivery)
        //   MovePosters.Ack      | client->host   | receipt up to a chunk index
        //   MovePosters.Cancel   | client->host   | give up

        private const string MsgSync = "MovePosters.Sync";
        private const string MsgSlot = "MovePosters.Slot";
        private const string MsgManifest = "MovePosters.Manifest";
        private const string MsgReq = "MovePosters.Req";
        private const string MsgHead = "MovePosters.Head";
        private const string MsgChunk = "MovePosters.Chunk";
        private const string MsgAck = "MovePosters.Ack";
        private const string MsgCancel = "MovePosters.Cancel";
        private const string MsgSetTransform = "MovePosters.SetTransform";
        private const string MsgHello = "MovePosters.Hello";
        private const string MsgVideo = "MovePosters.Video";
        private const string MsgStandinReport = "MovePosters.StandinReport";
        private const string MsgStandin = "MovePosters.Standin";

        // Protocol version, sent with the sync request and the host's answer. A mismatch is
        // logged so the cause of posters not syncing is readable rather than silent.
        private const byte ProtocolVersion = 3;

        private const int DefaultChunkSize = 4 * 1024;
        private const int DefaultAckEvery = 8;

        private const int MinChunkBytes = 4 * 1024;
        private const int MaxChunkBytes = 256 * 1024;
        // Host-side limits for the number of unacknowledged bytes in flight per download.
        private const double MinWindowBytes = 256.0 * 1024.0;
        private const double MaxWindowBytes = 8.0 * 1024.0 * 1024.0;

        // Host-side chunk size. It is advertised in the Head message, so the client accepts
        // any size within range.
        private const int HostChunkBytes = 32 * 1024;
        private const int AckBytes = 64 * 1024;
        // Buffer size for the file streams on both sides.
        private const int FileBufferBytes = 64 * 1024;

        private static bool _hooked;

        private static float _hostCheckAt;
        /// <summary>The host has sent something - proof the host side is installed.</summary>
        private static bool _heardFromHost;
        /// <summary>The host announced its protocol version.</summary>
        private static bool _heardHostHello;

        private static PosterNetPump _pump;

        // ---- host state ----

        /// <summary>Last published state of each slot, replayed to late joiners.</summary>
        private static readonly PosterSlotState[] HostSlots = new PosterSlotState[4];
        private static List<PosterContentEntry> _hostManifest = new List<PosterContentEntry>();
        private static bool _hostManifestComplete;

        private sealed class HostSession
        {
            public ulong ClientId;
            public ulong TransferId;
            public FileStream Stream;
            public byte[] Buffer = Array.Empty<byte>();
            public long Size;
            public int ChunkBytes = DefaultChunkSize;
            public int AckEvery = DefaultAckEvery;
            public int TotalChunks;
            public int Next;  // next chunk to send
            public int Acked; // receiver's confirmation
            public float LastActivity;
            public bool Finished;
            public string Hex = "";
            // A receiver acknowledgement names the chunk boundary it reached; matching it
            // to the host-side send time yields the round trip.
            public float StartedAt;
            public int StartChunk;
            public readonly Queue<(int Chunk, float SentAt)> Probes = new Queue<(int, float)>();
        }

        private static readonly List<HostSession> HostSessions = new List<HostSession>();
        // Send budget in bytes, refilled every tick.
        private static double _tokens;
        // Reused snapshot of HostSessions for the round-robin loop.
        private static readonly List<HostSession> SessionScratch = new List<HostSession>();
        private static float _nextRateLog;
        private static long _bytesSent;
        private static float _rateWindowStart;

        /// <summary>Seeded from the clock so transfer ids differ between sessions.</summary>
        private static ulong _nextTransferId = (ulong)DateTime.UtcNow.Ticks;

        // ---- client state ----

        private sealed class ClientTransfer
        {
            public ulong Id;
            public PosterContentEntry Entry;
            public Action<PosterContentEntry, bool, string> OnDone;
            public bool HeadReceived;
            public byte[] Buffer = Array.Empty<byte>();
            public FileStream Stream;
            public string PartPath = "";
            public int ChunkBytes = DefaultChunkSize;
            public int AckEvery = DefaultAckEvery;
            public int NextIndex;      // index expected next
            public long Received;      // total bytes written to the .part file
            /// <summary>File offset where this attempt starts; 0 for a fresh download.</summary>
            public long StartOffset;
            public float LastActivity;
            public float StartedAt;
            public Task<byte[]> VerifyTask;

            /// <summary>Smoothed receive rate in bytes per second.</summary>
            public long SpeedBytes;
            public float SpeedSince;
            public float SmoothedBps;
        }

        private static ClientTransfer _clientTransfer;

        // ---- lifecycle ----

        internal const ulong AllClients = ulong.MaxValue;

        internal static bool IsHost
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsServer;
            }
        }

        /// <summary>A client that is actually connected to someone else's host.</summary>
        internal static bool IsRemoteClient
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsClient && !nm.IsServer;
            }
        }

        /// <summary>
        /// Gives 64 lowercase characters for a 32-byte hash, used in cache file names.
        /// </summary>
        internal static string ToHex(byte[] bytes) =>
            BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// Hidden GameObject that survives scene loads and drives the frame pump.
        /// </summary>
        internal static void EnsurePump()
        {
            if (_pump != null)
            {
                return;
            }
            GameObject go = new GameObject("MovePosters_Pump");
            // Hidden, never saved, and kept across scene loads, so the pump and its coroutines
            // outlive any one scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _pump = go.AddComponent<PosterNetPump>();
        }

        /// <summary>Starts a coroutine on the pump.</summary>
        internal static void Run(IEnumerator routine)
        {
            EnsurePump();
            _pump.StartCoroutine(routine);
        }


        /// <summary>
        /// Subscribes to NetworkManager's connect/disconnect callbacks.
        /// </summary>
        internal static void Hook()
        {
            EnsurePump();
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null)
            {
                Plugin.LogWarning("PosterNet: NetworkManager.Singleton is null; networking not hooked.");
                return;
            }
            // The null check comes first so a call made before the NetworkManager exists can still
            // hook later. The flag then prevents a second subscription.
            if (_hooked)
            {
                return;
            }
            nm.OnClientConnectedCallback += OnClientConnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            _hooked = true;
        }

        private static void OnClientConnected(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // The callback also fires on the host for every joining client. Only this process's
            // own connection resets state and registers handlers.
            if (nm == null || clientId != nm.LocalClientId)
            {
                return;
            }

            // Clear any stale slot state from a previous session before the host's snapshot
            // arrives - a reconnect must not show the old lobby's posters.
            ResetSession();

            // Handlers are registered after the reset, so messages from the new host land on
            // cleared state.
            RegisterHandlers(nm);

            if (!nm.IsServer)
            {
                using (FastBufferWriter w = new FastBufferWriter(4, Allocator.Temp))
                {
                    byte hello = ProtocolVersion;
                    w.WriteValueSafe(in hello);
                    SendTo(NetworkManager.ServerClientId, MsgSync, w, NetworkDelivery.ReliableSequenced);
                    _heardFromHost = false;
                    _heardHostHello = false;
                    // Armed only on remote clients. TickHostCheck reports the result once, 20 s
                    // from now.
                    _hostCheckAt = Time.unscaledTime + 20.0f;
                }
            }
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Runs for every disconnect, so the host closes any download that was serving the
            // departed client.
            DropSessionsFor(clientId);
            // Forget this client's missing-poster reports.
            PosterStandinSync.OnClientLeft(clientId);
            if (nm != null && clientId == nm.LocalClientId)
            {
                // No cancel is sent because the connection is already gone. The partial file is
                // kept for a later resume.
                AbortClientTransfer("disconnected", notifyHost: false);
                ResetSession();
                PosterFeature.ResetSession();
            }
        }

        private static void ResetSession()
        {
            _hostCheckAt = 0.0f;
            // Cleared slots read as unpublished, so a late-join replay skips them.
            Array.Clear(HostSlots, 0, HostSlots.Length);
            _hostManifest = new List<PosterContentEntry>();
            _hostManifestComplete = false;
            SlotRetries.Clear();
            foreach (HostSession s in HostSessions)
            {
                DisposeSession(s);
            }
            HostSessions.Clear();
            PosterContent.ResetSession();
            PosterVideoSync.Reset();
            PosterStandinSync.Reset();
        }

        // ---- named message registration ----

        private static void RegisterHandlers(NetworkManager nm)
        {
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            if (cmm == null)
            {
                Plugin.LogWarning("PosterNet: CustomMessagingManager unavailable; cannot register handlers.");
                return;
            }

            Register(cmm, MsgSync, OnSyncMessage);
            Register(cmm, MsgSlot, OnSlotMessage);
            Register(cmm, MsgManifest, OnManifestMessage);
            Register(cmm, MsgReq, OnReqMessage);
            Register(cmm, MsgHead, OnHeadMessage);
            Register(cmm, MsgChunk, OnChunkMessage);
            Register(cmm, MsgAck, OnAckMessage);
            Register(cmm, MsgCancel, OnCancelMessage);
            Register(cmm, MsgSetTransform, OnSetTransformMessage);
            Register(cmm, MsgHello, OnHelloMessage);
            Register(cmm, MsgVideo, OnVideoMessage);
            Register(cmm, MsgStandinReport, OnStandinReportMessage);
            Register(cmm, MsgStandin, OnStandinMessage);
        }

        private static void Register(CustomMessagingManager cmm, string name,
            CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            // Every handler goes through this wrapper, so any received message sets the flag.
            cmm.RegisterNamedMessageHandler(name, (sender, reader) =>
            {
                // Any recognised message proves the other side has this mod installed.
                _heardFromHost = true;
                handler(sender, reader);
            });
        }

        // ---- client -> host: my player moved/resized a poster ----

        /// <summary>Sends one poster's scale and rotation to the host.</summary>
        internal static void ClientSendTransform(int index, float scale, Vector3 rotation)
        {
            // The index travels as one byte, so only 0..255 can be sent.
            if (!IsRemoteClient || index < 0 || index > byte.MaxValue)
            {
                return;
            }
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                byte i = (byte)index;
                w.WriteValueSafe(in i);
                w.WriteValueSafe(in scale);
                w.WriteValueSafe(in rotation.x);
                w.WriteValueSafe(in rotation.y);
                w.WriteValueSafe(in rotation.z);
                SendTo(NetworkManager.ServerClientId, MsgSetTransform, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Host side of the above: applies a client's move to the slot.
        /// </summary>
        private static void OnSetTransformMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out byte index);
            reader.ReadValueSafe(out float scale);
            reader.ReadValueSafe(out float rx);
            reader.ReadValueSafe(out float ry);
            reader.ReadValueSafe(out float rz);
            // Indexes outside the four host slots are dropped after the full payload is read.
            if (index >= 4)
            {
                return;
            }
            PosterConfig.ApplyTransformFromPlayer(index, scale,
                new Vector3(rx, ry, rz));
        }

        private static void SendTo(ulong clientId, string name, FastBufferWriter writer,
            NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            CustomMessagingManager cmm = NetworkManager.Singleton?.CustomMessagingManager;
            if (cmm == null)
            {
                return;
            }
            try
            {
                cmm.SendNamedMessage(name, clientId, writer, delivery);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"PosterNet: failed to send '{name}' to {clientId}: {ex.Message}");
            }
        }

        // ---- video playback sync (host -> clients, latest state wins) ----

        /// <summary>Sends a play/pause snapshot. <paramref name="clientId"/> may be
        /// <see cref="AllClients"/> for the periodic drift-correction broadcast.</summary>
        internal static void HostSendVideoState(ulong clientId, int index,
            bool paused, double mediaTime, double serverTime)
        {
            if (!IsHost || index < 0 || index > byte.MaxValue)
            {
                return;
            }
            using (FastBufferWriter w = new FastBufferWriter(24, Allocator.Temp))
            {
                byte i = (byte)index;
                w.WriteValueSafe(in i);
                w.WriteValueSafe(in paused);
                w.WriteValueSafe(in mediaTime);
                w.WriteValueSafe(in serverTime);
                if (clientId == AllClients)
                {
                    SendToAllRemote(MsgVideo, w);
                }
                else
                {
                    SendTo(clientId, MsgVideo, w, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnVideoMessage(ulong sender, FastBufferReader reader)
        {
            // Only the host's own messages are accepted, and they are ignored on the host itself.
            if (IsHost || sender != NetworkManager.ServerClientId)
            {
                return;
            }
            reader.ReadValueSafe(out byte index);
            reader.ReadValueSafe(out bool paused);
            reader.ReadValueSafe(out double mediaTime);
            reader.ReadValueSafe(out double serverTime);
            PosterVideoSync.OnStateReceived(index, paused, mediaTime, serverTime);
        }

        // ---- missing-poster reports (client -> host -> clients) ----

        /// <summary>A client tells the host how much of a poster it is missing.</summary>
        internal static void SendStandinReport(int index, StandinKind kind, byte percent)
        {
            if (IsHost || NetworkManager.Singleton == null)
            {
                return;
            }
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                byte i = (byte)index, k = (byte)kind;
                w.WriteValueSafe(in i);
                w.WriteValueSafe(in k);
                w.WriteValueSafe(in percent);
                SendTo(NetworkManager.ServerClientId, MsgStandinReport, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnStandinReportMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out byte index);
            reader.ReadValueSafe(out byte k);
            reader.ReadValueSafe(out byte percent);
            PosterStandinSync.OnReport(sender, index, k, percent);
        }

        /// <summary>Host -> clients: who hasn't seen which poster (empty list = nobody).</summary>
        internal static void HostSendStandin(ulong clientId, int index,
            List<StandinEntry> entries)
        {
            if (!IsHost || index < 0 || index > byte.MaxValue)
            {
                return;
            }
            // At most 32 entries are sent. The payload is 2 header bytes plus 10 per entry (8 id,
            // 1 kind, 1 percent), so 32 entries take 322 bytes of the 328 reserved.
            int count = Math.Min(entries.Count, 32);
            int bytes = 8 + count * 10;
            using (FastBufferWriter w = new FastBufferWriter(bytes, Allocator.Temp))
            {
                byte i = (byte)index, n = (byte)count;
                w.WriteValueSafe(in i);
                w.WriteValueSafe(in n);
                for (int m = 0; m < count; m++)
                {
                    ulong c = entries[m].ClientId;
                    byte k = (byte)entries[m].Kind, p = entries[m].Percent;
                    w.WriteValueSafe(in c);
                    w.WriteValueSafe(in k);
                    w.WriteValueSafe(in p);
                }
                if (clientId == AllClients)
                {
                    SendToAllRemote(MsgStandin, w);
                }
                else
                {
                    SendTo(clientId, MsgStandin, w, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnStandinMessage(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId)
            {
                return;
            }
            reader.ReadValueSafe(out byte index);
            reader.ReadValueSafe(out byte count);
            List<StandinEntry> entries = new List<StandinEntry>(count);
            for (int n = 0; n < count; n++)
            {
                reader.ReadValueSafe(out ulong c);
                reader.ReadValueSafe(out byte k);
                reader.ReadValueSafe(out byte p);
                // Entries with an unknown kind byte are skipped, and percent is clamped to 100.
                if (k <= 4)
                {
                    entries.Add(new StandinEntry
                    {
                        ClientId = c,
                        Kind = (StandinKind)k,
                        Percent = Math.Min(p, (byte)100),
                    });
                }
            }
            PosterStandinSync.OnAggregate(index, entries);
        }

        private static void SendToAllRemote(string name, FastBufferWriter writer,
            NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
            {
                return;
            }
            // The host's own id is skipped because the host already holds this state.
            foreach (ulong id in nm.ConnectedClientsIds)
            {
                if (id != nm.LocalClientId)
                {
                    SendTo(id, name, writer, delivery);
                }
            }
        }

        // ---- slot state: host -> clients ----

        internal static void HostPublishSlot(int index, PosterSlotState state)
        {
            if (!IsHost || index < 0 || index >= HostSlots.Length)
            {
                return;
            }
            HostSlots[index] = state;
            using (FastBufferWriter w = BuildSlotMessage(index, state))
            {
                SendToAllRemote(MsgSlot, w);
            }
        }

        private static FastBufferWriter BuildSlotMessage(int index, PosterSlotState s)
        {
            // The fields total 62 bytes (4+8+1+12+16+4+4+4+4+4+1), which fits within 96.
            FastBufferWriter w = new FastBufferWriter(96, Allocator.Temp);
            w.WriteValueSafe(in index);
            w.WriteValueSafe(in s.ShellNetworkObjectId);
            w.WriteValueSafe(in s.IsPublished);
            w.WriteValueSafe(in s.Position);
            w.WriteValueSafe(in s.Rotation);
            w.WriteValueSafe(in s.Scale);
            w.WriteValueSafe(in s.SourceWidth);
            w.WriteValueSafe(in s.SourceHeight);
            w.WriteValueSafe(in s.TiltX);
            w.WriteValueSafe(in s.TiltZ);
            w.WriteValueSafe(in s.IsStored);
            return w;
        }

        private static void OnSlotMessage(ulong sender, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }
            // The read order must match BuildSlotMessage field for field.
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out ulong shellId);
            reader.ReadValueSafe(out bool published);
            reader.ReadValueSafe(out Vector3 pos);
            reader.ReadValueSafe(out Quaternion rot);
            reader.ReadValueSafe(out float scale);
            reader.ReadValueSafe(out int srcW);
            reader.ReadValueSafe(out int srcH);
            reader.ReadValueSafe(out float tiltX);
            reader.ReadValueSafe(out float tiltZ);
            reader.ReadValueSafe(out bool stored);

            // A fresh state for this slot replaces any pending retry of an older one.
            SlotRetries.Remove(index);
            PosterFeature.OnSlotStateChanged(index, new PosterSlotState
            {
                ShellNetworkObjectId = shellId,
                IsPublished = published,
                Position = pos,
                Rotation = rot,
                Scale = scale,
                SourceWidth = srcW,
                SourceHeight = srcH,
                TiltX = tiltX,
                TiltZ = tiltZ,
                IsStored = stored,
            }, 0);
        }

        /// <summary>
        /// The late-join case: a slot arrives before its shell has spawned on this client.
        /// Retry every 0.5s on pump ticks, up to <see cref="MaxSlotRetries"/> attempts.
        /// </summary>
        internal static void QueueSlotRetry(int index, PosterSlotState state, int attempts)
        {
            // 20 attempts at 0.5 s intervals wait about 10 s for the shell to spawn.
            if (attempts >= MaxSlotRetries)
            {
                Plugin.LogWarning(
                    $"Poster {index + 1}: gave up waiting for shell {state.ShellNetworkObjectId} to spawn.");
                return;
            }
            SlotRetries[index] = new SlotRetry
            {
                State = state,
                Attempts = attempts,
                NextTime = Time.unscaledTime + 0.5f,
            };
        }

        // ---- sync request: client (re)joins ----

        private static void OnSyncMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            byte clientVersion = 0;
            // A sync without a version byte reads as version 0 and triggers the mismatch warning.
            if (reader.TryBeginRead(sizeof(byte)))
            {
                reader.ReadValueSafe(out clientVersion);
            }
            if (clientVersion != ProtocolVersion)
            {
                // Not fatal - say so, because the symptom otherwise is just "posters
                // are gone" with nothing in anyone's log.
                Plugin.LogWarning($"PosterNet: client {sender} runs a different version of MovePosters (messages version {clientVersion}, the host's is {ProtocolVersion}); their posters may not sync correctly.");
            }
            // Tell the client what we are, so it can tell a host without the mod from one
            // that merely hasn't answered yet.
            using (FastBufferWriter hello = new FastBufferWriter(4, Allocator.Temp))
            {
                byte v = ProtocolVersion;
                hello.WriteValueSafe(in v);
                SendTo(sender, MsgHello, hello);
            }

            // Only published slots are replayed to a joining client.
            for (int i = 0; i < HostSlots.Length; i++)
            {
                if (!HostSlots[i].IsPublished)
                {
                    continue;
                }
                using (FastBufferWriter w = BuildSlotMessage(i, HostSlots[i]))
                {
                    SendTo(sender, MsgSlot, w);
                }
            }
            // An empty manifest is not sent to a joining client.
            if (_hostManifest.Count > 0)
            {
                using (FastBufferWriter w = BuildManifestMessage())
                {
                    SendTo(sender, MsgManifest, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            // Every video slot's current play state, so the new client doesn't wait for
            // the next drift-correction broadcast.
            PosterVideoSync.SendSnapshotsTo(sender);
            // And the current missing-poster reports.
            PosterStandinSync.SendAllTo(sender);
        }

        // ---- protocol version announcement: host -> client ----

        /// <summary>The host's answer to a sync request. Arriving at all tells the client that
        /// the host has the mod too.</summary>
        private static void OnHelloMessage(ulong sender, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }
            _heardHostHello = true;
            reader.ReadValueSafe(out byte hostVersion);
            if (hostVersion != ProtocolVersion)
            {
                Plugin.LogWarning($"PosterNet: the host runs a different version of MovePosters (messages version {hostVersion}, yours is {ProtocolVersion}); posters may not sync correctly.");
            }
        }

        internal static void HostSetManifest(List<PosterContentEntry> entries, bool complete)
        {
            // The manifest is stored even when this process is not the host. It is only broadcast,
            // and later replayed to joiners, while hosting.
            _hostManifest = entries;
            _hostManifestComplete = complete;
            if (!IsHost)
            {
                return;
            }
            using (FastBufferWriter w = BuildManifestMessage())
            {
                SendToAllRemote(MsgManifest, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private static FastBufferWriter BuildManifestMessage()
        {
            const int HeaderEstimate = 16;
            int capacity = HeaderEstimate + _hostManifest.Count * 64;
            FastBufferWriter w = new FastBufferWriter(capacity, Allocator.Temp);
            w.WriteValueSafe(in _hostManifestComplete);
            int count = _hostManifest.Count;
            w.WriteValueSafe(in count);
            foreach (PosterContentEntry e in _hostManifest)
            {
                w.WriteValueSafe(in e.NameKey);
                w.WriteBytesSafe(e.Hash, 32);
                w.WriteValueSafe(in e.Size);
                w.WriteValueSafe(in e.Ext);
                w.WriteValueSafe(in e.Width);
                w.WriteValueSafe(in e.Height);
            }
            return w;
        }

        private static void OnManifestMessage(ulong sender, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out bool complete);
            reader.ReadValueSafe(out int count);
            // Counts outside 0..32 are rejected before any entries are allocated.
            if (count < 0 || count > 32)
            {
                Plugin.LogWarning($"PosterNet: ignoring manifest with implausible entry count {count}.");
                return;
            }
            List<PosterContentEntry> entries = new List<PosterContentEntry>(count);
            for (int i = 0; i < count; i++)
            {
                PosterContentEntry e = new PosterContentEntry();
                reader.ReadValueSafe(out e.NameKey);
                reader.ReadBytesSafe(ref e.Hash, 32);
                reader.ReadValueSafe(out e.Size);
                reader.ReadValueSafe(out e.Ext);
                reader.ReadValueSafe(out e.Width);
                reader.ReadValueSafe(out e.Height);
                entries.Add(e);
            }
            PosterContent.ClientOnManifest(entries, complete);
        }

        // ---- client side: request the file for an entry ----

        /// <summary>Starts downloading the host's copy of a poster. Only one transfer is
        /// active at a time. The callback runs on the main thread.</summary>
        internal static bool ClientBeginDownload(PosterContentEntry entry,
            Action<PosterContentEntry, bool, string> onDone)
        {
            if (!IsRemoteClient || _clientTransfer != null)
            {
                return false;
            }
            long resume;
            GetResumePoint(entry, out resume);
            // Room for the remaining bytes, not the whole file: the finished file is the
            // partial (already counted) plus what is left to fetch.
            string roomReason;
            // Checks room for the remaining bytes only.
            if (!PosterContent.HasRoomFor(entry.Size - resume, out roomReason))
            {
                Plugin.LogError($"Cannot download host poster {entry.HashHex.Substring(0, 8)}: {roomReason}.");
                onDone(entry, false, roomReason);
                return false;
            }
            ClientTransfer transfer = new ClientTransfer
            {
                Id = ++_nextTransferId,
                Entry = entry,
                OnDone = onDone,
                LastActivity = Time.unscaledTime,
                StartedAt = Time.realtimeSinceStartup,
            };
            _clientTransfer = transfer;
            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp))
            {
                w.WriteValueSafe(in transfer.Id);
                w.WriteBytesSafe(entry.Hash, 32);
                // The host may round this offset down and reports the offset it actually uses in
                // its head.
                w.WriteValueSafe(in resume);
                SendTo(NetworkManager.ServerClientId, MsgReq, w, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        /// <summary>
        /// How many leading bytes of an interrupted download can be reused, rounded down to a
        /// 4 KiB grid. The host rounds further down to its own chunk grid.
        /// </summary>
        private static void GetResumePoint(PosterContentEntry entry, out long startByte)
        {
            startByte = 0;
            try
            {
                string partPath = Path.Combine(PosterContent.CacheDir,
                    entry.HashHex + ".part");
                if (!File.Exists(partPath))
                {
                    return;
                }
                FileInfo fi = new FileInfo(partPath);
                // Example: a 10000-byte partial file keeps 10000 - 10000 % 4096 = 8192 bytes.
                long gridded = fi.Length - fi.Length % DefaultChunkSize;
                // Always leave at least the last chunk to be downloaded again, so the
                // transfer ends with a real chunk from the host.
                long cap = Math.Max(0, entry.Size - 1) / DefaultChunkSize * DefaultChunkSize;
                // This value is only a hint. With 32 KiB host chunks, an 8192-byte resume point
                // becomes 0 on the host.
                startByte = Math.Max(0, Math.Min(gridded, cap));
            }
            catch (Exception)
            {
                startByte = 0;
            }
        }

        // The head's byte offset and chunk-size fields are optional, for compatibility with hosts
        // that predate them (a resume offset of 0 then simply means "start at the beginning").
        private static void OnHeadMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong transferId);
            reader.ReadValueSafe(out byte status);
            reader.ReadValueSafe(out long size);
            long startByte = 0;
            int chunkBytes = DefaultChunkSize;
            int ackEvery = DefaultAckEvery;
            // The 16 trailing bytes are read only when present. Otherwise the defaults stand and
            // the resume offset stays 0.
            if (reader.TryBeginRead(sizeof(long) + sizeof(int) + sizeof(int)))
            {
                reader.ReadValueSafe(out startByte);
                reader.ReadValueSafe(out chunkBytes);
                reader.ReadValueSafe(out ackEvery);
            }

            ClientTransfer t = _clientTransfer;
            if (t == null || t.Id != transferId)
            {
                return;
            }
            if (status != 0)
            {
                // A refusal keeps the partial file so a later request can resume it.
                FailClient(t, $"host refused the request (code {status})", notifyHost: false,
                    keepPartial: true);
                return;
            }
            if (size != t.Entry.Size)
            {
                FailClient(t, "host reported a different file size than the manifest",
                    notifyHost: true);
                return;
            }
            // Accepts chunk sizes from 1 KiB to 1 MiB and any ack cadence of at least 1.
            if (chunkBytes < 1024 || chunkBytes > 1 << 20 || ackEvery < 1)
            {
                FailClient(t, $"the host sent an unusable chunk size ({chunkBytes})",
                    notifyHost: true);
                return;
            }
            // Resume offset from the host, validated: chunk-aligned and inside the file.
            long resume = startByte;
            // An offset that is negative, at or past the end, or not on the host's chunk grid
            // falls back to a full fetch.
            if (resume < 0 || resume >= size || resume % chunkBytes != 0)
            {
                resume = 0; // fall back to a full fetch
            }
            // Room check for the bytes still to be written; the partial is already counted
            // in the cache total.
            string roomReason;
            // Checked again with the offset the host actually chose, which may be lower than the
            // one requested.
            if (!PosterContent.HasRoomFor(size - resume, out roomReason))
            {
                Plugin.LogError($"Stopping the download of host poster {t.Entry.HashHex.Substring(0, 8)}: {roomReason}.");
                FailClient(t, roomReason, notifyHost: true, keepPartial: true);
                return;
            }
            try
            {
                Directory.CreateDirectory(PosterContent.CacheDir);
                t.PartPath = Path.Combine(PosterContent.CacheDir, t.Entry.HashHex + ".part");
                bool resuming = resume > 0;
                t.Stream = new FileStream(t.PartPath,
                    resuming ? FileMode.OpenOrCreate : FileMode.Create,
                    FileAccess.Write, FileShare.Read, FileBufferBytes);
                if (resuming)
                {
                    // Keep exactly the bytes before the resume offset and position at
                    // their end.
                    if (t.Stream.Length < resume)
                    {
                        throw new IOException("the partly downloaded file is shorter than the host expects");
                    }
                    // Bytes past the resume offset are dropped because the host resends them.
                    // Position then matches the first chunk's file offset.
                    t.Stream.SetLength(resume);
                    t.Stream.Seek(resume, SeekOrigin.Begin);
                }
            }
            catch (Exception ex)
            {
                FailClient(t, $"cannot write cache file: {ex.Message}", notifyHost: true);
                return;
            }
            t.ChunkBytes = chunkBytes;
            t.AckEvery = ackEvery;
            t.Buffer = new byte[chunkBytes];
            // Chunk indices are absolute file positions and the host starts numbering at its
            // resume chunk. Expecting resume / chunkBytes therefore makes the first resumed chunk
            // line up.
            t.NextIndex = (int)(resume / chunkBytes);
            t.StartOffset = resume;
            // Received counts the kept prefix, so progress and the final size check both measure
            // the whole file.
            t.Received = resume;
            t.HeadReceived = true;
            t.LastActivity = Time.unscaledTime;
            if (resume > 0)
            {
                // Show the resumed progress right away.
                PosterContent.ClientOnProgress(t.Entry, t.Received);
            }
        }

        private static void OnChunkMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong transferId);
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int length);

            ClientTransfer t = _clientTransfer;
            if (t == null || t.Id != transferId || !t.HeadReceived || t.Stream == null)
            {
                return;
            }
            // Rejects any gap, repeat, empty chunk, chunk larger than the buffer, or chunk that
            // would run past the manifest size. Any of these fails the transfer.
            if (index != t.NextIndex || length <= 0 || length > t.ChunkBytes
                || t.Received + length > t.Entry.Size)
            {
                // The host numbers chunks from wherever it started (a resumed download
                // starts mid-file), so the first expected index is the resume point.
                FailClient(t, "received an out-of-order or oversized chunk", notifyHost: true);
                return;
            }

            // No allocation per chunk: chunk data lands in this transfer's reusable buffer.
            try
            {
                // Safe to read into the buffer because the check above limits length to
                // ChunkBytes, which is the buffer's size.
                reader.ReadBytesSafe(ref t.Buffer, length);
                t.Stream.Write(t.Buffer, 0, length);
            }
            catch (Exception ex)
            {
                FailClient(t, $"write failed: {ex.Message}", notifyHost: true);
                return;
            }
            t.Received += length;
            t.NextIndex++;
            t.LastActivity = Time.unscaledTime;

            t.SpeedBytes += length;
            float now = Time.unscaledTime;
            if (t.SpeedSince <= 0f)
            {
                t.SpeedSince = now;
            }
            else if (now - t.SpeedSince >= 0.5f)
            {
                // Example: 600 KB in 0.5 s is 1.2 MB/s. Starting from a smoothed 1.0 MB/s, Lerp
                // with 0.4 gives 1.08 MB/s.
                float rate = t.SpeedBytes / (now - t.SpeedSince);
                // A light low-pass keeps the readout legible.
                t.SmoothedBps = t.SmoothedBps <= 0f ? rate : Mathf.Lerp(t.SmoothedBps, rate, 0.4f);
                t.SpeedBytes = 0;
                t.SpeedSince = now;
                PosterContent.ClientOnSpeed(t.Entry, t.SmoothedBps);
            }
            PosterContent.ClientOnProgress(t.Entry, t.Received);
            // Exact equality is enough because the chunk check keeps Received from ever exceeding
            // Size.
            bool finalChunk = t.Received == t.Entry.Size;
            // Acks carry NextIndex, which is the number of chunks held through this one. The host
            // compares it to TotalChunks to mark the session finished.
            if (finalChunk || t.NextIndex % t.AckEvery == 0)
            {
                using (FastBufferWriter ack = new FastBufferWriter(32, Allocator.Temp))
                {
                    ack.WriteValueSafe(in t.Id);
                    ack.WriteValueSafe(in t.NextIndex);
                    SendTo(NetworkManager.ServerClientId, MsgAck, ack, NetworkDelivery.ReliableSequenced);
                }
            }
            if (finalChunk)
            {
                // The final ack goes out before hashing, so the host can close its session
                // whatever the verification result.
                FinishClient(t);
            }
        }

        // Hashing a multi-megabyte file is slow enough to freeze the game on the main thread,
        // so it goes to a background task that TickClient polls.
        private static void FinishClient(ClientTransfer t)
        {

            try
            {
                t.Stream.Flush();
                t.Stream.Dispose();
                t.Stream = null;
            }
            catch (Exception ex)
            {
                FailClient(t, $"could not finalize cache file: {ex.Message}", notifyHost: false);
                return;
            }

            string path = t.PartPath;
            // The stream is already closed, so everything is flushed and the file is no longer
            // open for writing. The task only reads the file at path and never touches the
            // transfer object.
            t.VerifyTask = Task.Run(() => HashFile(path));
            t.LastActivity = Time.unscaledTime;
            // Clear the speed readout.
            PosterContent.ClientOnSpeed(t.Entry, 0f);
        }

        private static byte[] HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1048576))
            {
                byte[] buf = new byte[1048576];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // A null hash becomes an empty array, which never matches a 32-byte manifest hash.
                return sha.Hash ?? Array.Empty<byte>();
            }
        }

        private static void CompleteVerification(ClientTransfer t)
        {
            Task<byte[]> task = t.VerifyTask;
            t.VerifyTask = null;
            string okPath;
            try
            {
                // Result rethrows a hashing failure, which the catch below turns into a failed
                // transfer.
                if (!BytesEqual(task.Result, t.Entry.Hash))
                {
                    FailClient(t, "downloaded file failed hash verification",
                        notifyHost: false);
                    return;
                }
                okPath = Path.Combine(PosterContent.CacheDir,
                    t.Entry.HashHex + PosterContent.ByteToExt(t.Entry.Ext));
                // File.Move will not overwrite an existing file, so an earlier copy at the final
                // name is removed first.
                if (File.Exists(okPath))
                {
                    File.Delete(okPath);
                }
                File.Move(t.PartPath, okPath);
            }
            catch (Exception ex)
            {
                FailClient(t, $"could not verify or finalize the downloaded file: {ex.Message}",
                    notifyHost: false);
                return;
            }
            // _clientTransfer is cleared before the callback runs, because ClientBeginDownload
            // refuses while a transfer is set. This lets the callback start the next download.
            CleanupClient(t);
            _clientTransfer = null;
            t.OnDone(t.Entry, true, okPath);

        }

        private static void FailClient(ClientTransfer t, string reason, bool notifyHost,
            bool keepPartial = false)
        {
            if (notifyHost)
            {
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(in t.Id);
                    SendTo(NetworkManager.ServerClientId, MsgCancel, w);
                }
            }
            // Clearing the task stops TickClient from polling it, and any pending hash result is
            // discarded.
            t.VerifyTask = null;
            CleanupClient(t);
            // Partial files are kept for refusals, lack of space, timeouts and disconnects so they
            // can resume. They are deleted for size mismatches, write errors and hash failures so
            // the next attempt starts fresh.
            if (!keepPartial)
            {
                try
                {
                    if (!string.IsNullOrEmpty(t.PartPath) && File.Exists(t.PartPath))
                    {
                        File.Delete(t.PartPath);
                    }
                }
                catch { /* cache cleanup only */ }
            }
            // Only clears the slot if this transfer is still the current one, so a newer transfer
            // is never dropped.
            if (ReferenceEquals(_clientTransfer, t))
            {
                _clientTransfer = null;
            }
            // The callback decides what a failure means for the entry it was handed.
            t.OnDone(t.Entry, false, reason);
        }

        private static void CleanupClient(ClientTransfer t)
        {
            try
            {
                t.Stream?.Dispose();
            }
            catch { }
            t.Stream = null;
        }

        private static void AbortClientTransfer(string reason, bool notifyHost)
        {
            ClientTransfer t = _clientTransfer;
            if (t != null)
            {
                FailClient(t, reason, notifyHost, keepPartial: true);
            }
        }

        // ---- host side: serve file requests ----

        private static void OnReqMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out ulong transferId);

            // The hash is always exactly 32 bytes, which matches the manifest entry's hash.
            byte[] hash = new byte[32];
            reader.ReadBytesSafe(ref hash, 32);
            // Optional byte offset to resume from (0, or absent, = from the beginning).
            long startByte = 0;
            if (reader.TryBeginRead(sizeof(long)))
            {
                reader.ReadValueSafe(out startByte);
            }
            string hex = ToHex(hash);

            // One transfer at a time per client: a fresh request supersedes an old one rather
            // than stacking two file streams to the same place.
            DropSessionsFor(sender);

            // Resolve the requested hash against the host's own content.
            byte status = 0;
            long size = 0;
            FileStream fs = null;
            if (!PosterContent.HostTryGetFile(hex, out string path, out size, out byte ext))
            {
                // Status 1 means the file is missing, unreadable or changed since the manifest was
                // built. Status 2 means its size is not allowed. Any non-zero status ends the
                // request after the head.
                status = 1;
            }
            else if (!PosterContent.IsSizeAllowed(ext, size))
            {
                // Kept as a cheap guard rather than assumed away.
                status = 2;
            }
            else
            {
                try
                {
                    fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileBufferBytes);
                    // The length must still match the size the manifest advertised, because the
                    // client rejects a head with any other size.
                    if (fs.Length != size) // changed on disk since the manifest was built
                    {
                        fs.Dispose();
                        fs = null;
                        status = 1;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning($"PosterNet: cannot open {path} for client {sender}: {ex.Message}");
                    status = 1;
                }
            }

            int chunkBytes = HostChunkBytes;
            // Example: 64 KiB / 32 KiB gives an ack every 2 chunks.
            int ackEvery = Math.Max(1, AckBytes / chunkBytes);
            // Ceiling division. Example: 100000 bytes give 4 chunks of 32 KiB, and the last one
            // holds 1696 bytes. A size of 0 gives 0 chunks.
            int total = (int)((size + chunkBytes - 1) / chunkBytes);

            // Resume offset: rounded down to the chunk grid and kept inside the file.
            long resumeAt = 0;
            if (status == 0 && total > 0 && startByte > 0)
            {
                // Rounds the client's requested offset down to this host's chunk grid and never
                // past the last chunk, so at least one chunk is always sent. Example: 32 KiB
                // chunks and a request for byte 100000 give 100000 / 32768 = 3, so sending resumes
                // at 98304.
                resumeAt = Math.Min(startByte / chunkBytes, total - 1) * chunkBytes;
            }

            // The client expects its first chunk at exactly resumeAt / ChunkBytes, so the head and
            // the first chunk must agree on this value.
            int startChunk = (int)(resumeAt / chunkBytes);
            try
            {
                if (status == 0 && fs != null && startChunk > 0)
                {
                    fs.Seek(resumeAt, SeekOrigin.Begin);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"PosterNet: cannot seek in {hex.Substring(0, 8)} for client {sender}: {ex.Message}");
                // The seek runs before the head is written, so a failed seek can still fall back
                // to a full send. The head then reports offset 0 and the client truncates its
                // partial file.
                startChunk = 0;
                resumeAt = 0;
                try
                {
                    if (fs != null)
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                    }
                }
                catch { }
            }

            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                w.WriteValueSafe(in transferId);
                w.WriteValueSafe(in status);
                // A refused request reports size 0, as in the message table above.
                long headerSize = (status == 0) ? size : 0;
                w.WriteValueSafe(in headerSize);
                w.WriteValueSafe(in resumeAt); // where the sent bytes start (0 = whole file)
                // Advertised so the client uses the host's chunk size and ack cadence.
                w.WriteValueSafe(in chunkBytes);
                w.WriteValueSafe(in ackEvery);
                SendTo(sender, MsgHead, w, NetworkDelivery.ReliableSequenced);
            }

            if (status != 0 || fs == null)
            {
                return;
            }

            // Next and Acked both start at the resume chunk, so only chunks actually sent count
            // against the window.
            HostSessions.Add(new HostSession
            {
                ClientId = sender,
                TransferId = transferId,
                Stream = fs,
                Buffer = new byte[chunkBytes],
                Size = size,
                ChunkBytes = chunkBytes,
                AckEvery = ackEvery,
                TotalChunks = total,
                Next = startChunk,
                Acked = startChunk,
                StartChunk = startChunk,
                LastActivity = Time.unscaledTime,
                Hex = hex.Substring(0, 8),
                StartedAt = Time.realtimeSinceStartup,
            });
        }

        private static void OnAckMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out ulong transferId);
            reader.ReadValueSafe(out int ackIndex);

            foreach (HostSession s in HostSessions)
            {
                if (s.ClientId != sender || s.TransferId != transferId)
                {
                    continue;
                }
                // A stale or duplicated ack may only advance the high-water mark.
                int before = s.Acked;
                // A stale or duplicated ack can only move the count forward.
                s.Acked = Math.Max(s.Acked, ackIndex);
                s.LastActivity = Time.unscaledTime;
                // Credit the newly acknowledged bytes to the governor.
                if (s.Acked > before)
                {
                    // Credit is a whole number of chunks. A short final chunk is counted at full
                    // ChunkBytes.
                    PosterTransferGovernor.NoteDelivered(
                        (long)(s.Acked - before) * s.ChunkBytes);
                }
                // Drops every probe the ack has passed. Only a probe whose chunk equals the ack
                // index gives a round-trip sample; probes whose acks were merged into a later one
                // are discarded unmeasured.
                while (s.Probes.Count > 0 && s.Probes.Peek().Chunk <= ackIndex)
                {
                    (int chunk, float sentAt) probe = s.Probes.Dequeue();
                    if (probe.chunk == ackIndex)
                    {
                        PosterTransferGovernor.NoteRoundTrip(
                            Time.realtimeSinceStartup - probe.sentAt);
                    }
                }
                // A finished session is removed by the sweep on the next host tick.
                if (s.Acked >= s.TotalChunks)
                {
                    s.Finished = true;
                }
                return;
            }
        }

        private static void OnCancelMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }
            reader.ReadValueSafe(out ulong transferId);
            foreach (HostSession s in HostSessions)
            {
                if (s.ClientId == sender && s.TransferId == transferId)
                {
                    // Only flags the session. The sweep in TickHost closes its stream.
                    s.Finished = true;
                }
            }
        }

        private static void DropSessionsFor(ulong clientId)
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = HostSessions.Count - 1; i >= 0; i--)
            {
                if (HostSessions[i].ClientId != clientId)
                {
                    continue;
                }
                DisposeSession(HostSessions[i]);
                HostSessions.RemoveAt(i);
            }
        }

        private static void DisposeSession(HostSession s)
        {
            try
            {
                s.Stream.Dispose();
            }
            catch { }
        }

        private static bool SendChunk(HostSession s, int length)
        {
            try
            {
                // FileStream.Read may return fewer bytes than asked, so fill the whole chunk.
                int filled = 0;
                // Read may return fewer bytes than asked, so it loops until the chunk is full. A
                // zero read means the file got shorter.
                while (filled < length)
                {
                    int r = s.Stream.Read(s.Buffer, filled, length - filled);
                    if (r <= 0)
                    {
                        return false; // truncated under us: end the session
                    }
                    filled += r;
                }
                // Larger chunks use the TempJob allocator.
                Allocator payloadAllocator = length > 8192
                    ? Allocator.TempJob
                    : Allocator.Temp;
                // The 16 extra bytes hold the transfer id (8), the chunk index (4) and the length
                // (4).
                using (FastBufferWriter w = new FastBufferWriter(16 + length, payloadAllocator))
                {
                    w.WriteValueSafe(in s.TransferId);
                    w.WriteValueSafe(in s.Next);
                    w.WriteValueSafe(in length);
                    w.WriteBytesSafe(s.Buffer, length, 0);
                    // Fragmented delivery carries payloads larger than one packet, and sequencing
                    // delivers chunks in order, which the client's index check requires.
                    SendTo(s.ClientId, MsgChunk, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"PosterNet: chunk send failed for client {s.ClientId}: {ex.Message}");
                return false;
            }
        }

        // ---- frame pump: the only place any transfer work happens ----

        internal static void Tick(float dt)
        {
            TickHost(dt);
            TickClient();
            TickHostCheck();
            TickSlotRetries();
            PosterVideoSync.Tick(dt);
            PosterStandinSync.Tick();
        }

        // ---- host heartbeat ----
        // A host without this mod never answers the sync request; warn about it once.
        private static void TickHostCheck()
        {
            // A zero value means the check is not armed, which is always the case on the host.
            if (_hostCheckAt <= 0f || Time.unscaledTime < _hostCheckAt)
            {
                return;
            }
            // Disarmed before any warning, so the check reports at most once per connection.
            _hostCheckAt = 0f;
            if (_heardHostHello)
            {
                return; // it answered and announced its version - all checked in OnHelloMessage
            }
            // Some message arrived but no Hello did, so the host has the mod without the version
            // announcement.
            if (_heardFromHost)
            {
                // The host sent messages but no version, so it has an older version of the mod.
                Plugin.LogWarning("PosterNet: the host runs an older version of MovePosters that does not report its version; posters may not sync correctly.");
                return;
            }
            Plugin.LogWarning("PosterNet: the host has not answered, so it probably does not have MovePosters. Posters are only moved and synced for you when the host has this mod too.");
        }

        // ---- slot retry cadence ----

        private static readonly Dictionary<int, SlotRetry> SlotRetries = new Dictionary<int, SlotRetry>();

        private static void TickSlotRetries()
        {
            if (SlotRetries.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            List<int> due = null;
            foreach (KeyValuePair<int, SlotRetry> kv in SlotRetries)
            {
                // Due keys are collected first because the dictionary cannot change while it is
                // being enumerated.
                if (now >= kv.Value.NextTime)
                {
                    (due ?? (due = new List<int>())).Add(kv.Key);
                }
            }
            if (due == null)
            {
                return;
            }
            foreach (int index in due)
            {
                SlotRetry r = SlotRetries[index];
                SlotRetries.Remove(index);
                // OnSlotStateChanged may queue the slot again through QueueSlotRetry with the
                // raised attempt count.
                PosterFeature.OnSlotStateChanged(index, r.State, r.Attempts + 1);
            }
        }

        private const float HostSessionTimeoutSeconds = 60.0f;
        private const float ClientTimeoutSeconds = 30.0f;
        private const int MaxSlotRetries = 20;

        private sealed class SlotRetry
        {
            public PosterSlotState State;
            public int Attempts;
            public float NextTime;
        }

        /// <summary>Byte-for-byte comparison.</summary>
        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void TickHost(float dt)
        {
            if (HostSessions.Count == 0)
            {
                // With no downloads, the budget, rate log and governor reset, so the next download
                // starts from a clean state rather than from saved tokens.
                _tokens = 0;
                _bytesSent = 0;
                _rateWindowStart = Time.unscaledTime;
                PosterTransferGovernor.Reset();
                return;
            }

            // Refill the send budget from the governor's rate (KB/s, at least 32).
            double bps = Math.Max(32f, PosterTransferGovernor.Rate(dt)) * 1024.0;
            // The budget accumulates across ticks but is capped at one second of rate or 512 KiB,
            // whichever is larger, so an idle stretch cannot release a burst.
            _tokens = Math.Min(_tokens + bps * dt, Math.Max(bps, 512.0 * 1024.0));
            double deliveredBytesPerSecond = PosterTransferGovernor.DeliveredKBps * 1024.0;
            // Before any delivery is measured, the window is based on the allowed rate capped at 1
            // MiB/s. Example: 4 MiB/s acknowledged gives 4 * 1.3 * 0.25 = 1.3 MiB in flight, and
            // that is then clamped to 256 KiB..8 MiB.
            double windowTarget = deliveredBytesPerSecond > 0
                ? deliveredBytesPerSecond * 1.3
                : Math.Min(bps, 1024.0 * 1024.0);
            double windowBytes = Math.Max(MinWindowBytes,
                Math.Min(MaxWindowBytes, windowTarget * 0.25));
            // Cap one tick's sending at about two ticks' worth plus the minimum window.
            double twoTickExtra = bps * Math.Max(dt, 1f / 120f) * 2.0 + MinWindowBytes;
            LogSendRate((float)(bps / 1024.0), (int)(windowBytes / 1024.0), Time.unscaledTime);
            float now = Time.unscaledTime;

            // Round-robin: one chunk per download per round, instead of one download draining
            // the entire budget. SessionScratch is reused every tick to avoid allocations.
            SessionScratch.Clear();
            // The loop iterates this copy, so removing sessions during the tick cannot disturb the
            // iteration.
            SessionScratch.AddRange(HostSessions);
            double sentThisTick = 0;
            bool budgetExhausted = false;
            bool sentInRound;
            do
            {
                sentInRound = false;
                foreach (HostSession s in SessionScratch)
                {
                    // Sessions send until this many chunks are unacknowledged, with at least 2.
                    // Example: a 256 KiB window over 32 KiB chunks gives 8.
                    int windowChunks = Math.Max(2, (int)(windowBytes / s.ChunkBytes));
                    if (s.Finished || s.Next >= s.TotalChunks || s.Next - s.Acked >= windowChunks)
                    {
                        continue;
                    }
                    // Example: the last chunk of a 100000-byte file at index 3 is 100000 - 98304 =
                    // 1696 bytes.
                    int length = (int)Math.Min(s.ChunkBytes, s.Size - (long)s.Next * s.ChunkBytes);
                    // An unaffordable chunk ends the whole tick, not just this session. The next
                    // tick starts again from the first session.
                    if (_tokens < length)
                    {
                        budgetExhausted = true;
                        break;
                    }
                    // A failed read or send ends this session. Other sessions continue.
                    if (!SendChunk(s, length))
                    {
                        s.Finished = true;
                        continue;
                    }
                    _tokens -= length;
                    _bytesSent += length;
                    // Probes are keyed by the same chunk counts at which the client acks, which is
                    // every AckEvery-th chunk or the final one. That lets an ack index be matched
                    // exactly to the time its chunk left.
                    if ((s.Next + 1) % s.AckEvery == 0 || s.Next + 1 == s.TotalChunks)
                    {
                        s.Probes.Enqueue((s.Next + 1, Time.realtimeSinceStartup));
                    }
                    s.Next++;
                    s.LastActivity = now;
                    sentInRound = true;
                    sentThisTick += length;
                    if (sentThisTick >= twoTickExtra)
                    {
                        budgetExhausted = true;
                        break;
                    }
                }
            } while (sentInRound && !budgetExhausted);

            // Sweep finished and timed-out sessions after the round-robin.
            for (int i = HostSessions.Count - 1; i >= 0; i--)
            {
                HostSession s = HostSessions[i];
                if (!s.Finished && now - s.LastActivity <= HostSessionTimeoutSeconds)
                {
                    continue;
                }
                DisposeSession(s);
                HostSessions.RemoveAt(i);
            }
        }

        private static void LogSendRate(float kbps, int windowKB, float now)
        {
            if (now < _nextRateLog)
            {
                return;
            }
            float elapsed = Math.Max(0.001f, now - _rateWindowStart);
            float actualMBps = _bytesSent / 1024f / 1024f / elapsed;
            _bytesSent = 0;
            _rateWindowStart = now;
            _nextRateLog = now + 5f;
            Plugin.LogDebug($"PosterNet: allowed {kbps / 1024f:0.0} MB/s, actually sent {actualMBps:0.0} MB/s " +
                $"(acknowledged {PosterTransferGovernor.DeliveredKBps / 1024f:0.0} MB/s) over the last " +
                $"{elapsed:0.0} s to {HostSessions.Count} download(s); " +
                $"window {windowKB} KB, host frame {PosterTransferGovernor.FrameMilliseconds:0.#} ms, " +
                $"ack round trip {PosterTransferGovernor.RoundTripMilliseconds:0} ms.");
        }

        private static void TickClient()
        {
            ClientTransfer t = _clientTransfer;
            if (t == null)
            {
                return;
            }

            // While hashing runs, the inactivity timeout below does not apply.
            if (t.VerifyTask != null)
            {
                // Hashing finished on its background thread: back on the main thread to decide.
                if (t.VerifyTask.IsCompleted)
                {
                    CompleteVerification(t);
                }
                return;
            }

            // 30 s without a chunk fails the download but keeps the partial file for a resume. The
            // cancel sent to the host ends that side of the transfer.
            if (Time.unscaledTime - t.LastActivity > ClientTimeoutSeconds)
            {
                FailClient(t, "timed out waiting for the host", notifyHost: true,
                    keepPartial: true);
            }
        }
    }
}
