/*
 * Keeps poster slots and poster content files in step between the host and remote clients over
 * Netcode named messages, driven by connection callbacks and a per-frame Tick. On connect, a
 * remote client asks for a full sync and gets every published slot plus the content manifest.
 * Downloads run one at a time: the client requests a file by hash, the host replies with a head
 * and then streams chunks under a byte budget and an acknowledgement window. The client writes and
 * hashes a .part file and keeps it only if the digest matches. Host sessions, the client transfer
 * and slot retries are shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    // Named-message networking: poster slot state (host broadcasts, client requests a full sync),
    // the host's content manifest, and a windowed, rate-limited pull transfer of content files
    // from the host that the client verifies against the SHA-256 digest before caching.
    internal static class PosterNet
    {
        /// <summary>
        /// Each name is registered in RegisterHandlers. Sync, Req, Ack and Cancel go from client to
        /// host; Slot, Manifest, Head and Chunk go from host to client.
        /// </summary>
        private const string MsgSync = "MovePosters.Sync";
        private const string MsgSlot = "MovePosters.Slot";
        private const string MsgManifest = "MovePosters.Manifest";
        private const string MsgReq = "MovePosters.Req";
        private const string MsgHead = "MovePosters.Head";
        private const string MsgChunk = "MovePosters.Chunk";
        private const string MsgAck = "MovePosters.Ack";
        private const string MsgCancel = "MovePosters.Cancel";

        /// <summary>
        /// A file of S bytes is split into (S + 4095) / 4096 chunks, so 10000 bytes become chunks
        /// of 4096, 4096 and 1808 bytes.
        /// </summary>
        internal const int ChunkSize = 4096;
        private const int WindowChunks = 32; // chunks in flight before the client must acknowledge
        private const int AckEvery = 8;
        /// <summary>
        /// A client transfer fails after 30 seconds with no head or chunk. A host session is
        /// dropped after 60 seconds with no send or acknowledgement.
        /// </summary>
        private const float ClientTimeoutSeconds = 30f;
        private const float HostSessionTimeoutSeconds = 60f;
        /// <summary>
        /// A slot whose shell has not spawned is retried every half second, giving up once the
        /// attempt count reaches 20.
        /// </summary>
        private const int MaxSlotRetries = 20;

        /// <summary>
        /// Set once the callbacks are attached, so repeated Hook calls do not subscribe twice.
        /// </summary>
        private static bool _hooked;
        private static PosterNetPump _pump;

        private static readonly PosterSlotState[] HostSlots = new PosterSlotState[4]; // authoritative, host only
        private static List<PosterContentEntry> _hostManifest = new List<PosterContentEntry>();
        /// <summary>
        /// Written as the first field of every manifest message and handed to
        /// PosterContent.ClientOnManifest on the client.
        /// </summary>
        private static bool _hostManifestComplete;

        internal static bool IsHost
        {
            // True on a server, including a listen host; false while no NetworkManager exists.
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }

        internal static bool IsRemoteClient
        {
            // True only for a client that is not also the server, which is the side that pulls
            // content.
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer; }
        }

        internal static void EnsurePump()
        {
            // At most one pump exists. It is hidden, unsaved and kept across scene loads, so
            // coroutines started through Run survive level changes.
            if (_pump != null) { return; }
            var go = new GameObject("MovePosters_Pump");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _pump = go.AddComponent<PosterNetPump>();
        }

        internal static void Run(IEnumerator routine)
        {
            EnsurePump();
            _pump.StartCoroutine(routine);
        }

        internal static void Hook()
        {
            // The pump is created even when NetworkManager is not ready; in that case hooking
            // happens only when Hook is called again.
            EnsurePump();
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                Plugin.LogWarning("PosterNet: NetworkManager.Singleton is null; networking not hooked.");
                return;
            }
            if (_hooked) { return; }
            nm.OnClientConnectedCallback += OnClientConnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            _hooked = true;
            Plugin.LogInfo("PosterNet: hooked NetworkManager connection callbacks.");
        }

        private static void OnClientConnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // This callback fires for every client on the host. Only the local client's own
            // connection resets state and registers handlers.
            if (nm == null || clientId != nm.LocalClientId) { return; }
            ResetSession();
            RegisterHandlers(nm);
            Plugin.LogInfo($"PosterNet: local client connected (host={nm.IsServer}). Handlers registered.");
            // The single zero byte is a placeholder; the host reads nothing from it and answers
            // with slot and manifest messages.
            if (!nm.IsServer)
            {
                using var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
                byte payload = 0;
                w.WriteValueSafe(payload);
                SendTo(NetworkManager.ServerClientId, MsgSync, w);
            }
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Runs on every peer, so the host closes any sessions serving the departing client.
            // Only the local client's own disconnect aborts its download without a cancel message
            // and clears all session state.
            DropSessionsFor(clientId);
            if (nm != null && clientId == nm.LocalClientId)
            {
                AbortClientTransfer("disconnected", false);
                ResetSession();
                PosterFeature.ResetSession();
            }
        }

        private static void ResetSession()
        {
            // Cleared entries become default values, so IsPublished is false for every slot
            // afterwards.
            Array.Clear(HostSlots, 0, HostSlots.Length);
            _hostManifest = new List<PosterContentEntry>();
            _hostManifestComplete = false;
            SlotRetries.Clear();
            // Each open host file stream is disposed before the list is emptied.
            foreach (HostSession session in HostSessions)
            {
                DisposeSession(session);
            }
            HostSessions.Clear();
            PosterContent.ResetSession();
        }

        // ===== Handlers and sending =====
        private static void RegisterHandlers(NetworkManager nm)
        {
            var cm = nm.CustomMessagingManager;
            // Without the messaging manager no handler is registered, so nothing is received this
            // session.
            if (cm == null) { Plugin.LogWarning("PosterNet: CustomMessagingManager unavailable; cannot register handlers."); return; }
            cm.RegisterNamedMessageHandler(MsgSync, OnSyncMessage);
            cm.RegisterNamedMessageHandler(MsgSlot, OnSlotMessage);
            cm.RegisterNamedMessageHandler(MsgManifest, OnManifestMessage);
            cm.RegisterNamedMessageHandler(MsgReq, OnReqMessage);
            cm.RegisterNamedMessageHandler(MsgHead, OnHeadMessage);
            cm.RegisterNamedMessageHandler(MsgChunk, OnChunkMessage);
            cm.RegisterNamedMessageHandler(MsgAck, OnAckMessage);
            cm.RegisterNamedMessageHandler(MsgCancel, OnCancelMessage);
        }

        private static void SendTo(ulong clientId, string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            // Sending does nothing once networking is gone. Exceptions are logged rather than
            // thrown, so one failing recipient does not stop a loop over clients.
            var cm = NetworkManager.Singleton?.CustomMessagingManager;
            if (cm == null) { return; }
            try { cm.SendNamedMessage(name, clientId, writer, delivery); }
            catch (Exception ex) { Plugin.LogWarning($"PosterNet: failed to send '{name}' to {clientId}: {ex.Message}"); }
        }

        private static void SendToAllRemote(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) { return; }
            // The host's own client id is skipped, because the host already holds the
            // authoritative state.
            foreach (var clientId in nm.ConnectedClientsIds)
            {
                if (clientId != nm.LocalClientId) { SendTo(clientId, name, writer, delivery); }
            }
        }

        // ===== Slot messages =====
        internal static void HostPublishSlot(int index, PosterSlotState state)
        {
            // Ignored on non-hosts and for indices outside 0..3. The stored copy is what
            // OnSyncMessage replays to late joiners.
            if (!IsHost || index < 0 || index >= HostSlots.Length) { return; }
            HostSlots[index] = state;
            using var writer = BuildSlotMessage(index, state);
            SendToAllRemote(MsgSlot, writer);
        }

        /// <summary>
        /// The field order here must match the reads in OnSlotMessage. The caller owns the returned
        /// writer and disposes it through using.
        /// </summary>
        private static FastBufferWriter BuildSlotMessage(int index, PosterSlotState s)
        {
            var w = new FastBufferWriter(96, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(index);
            w.WriteValueSafe(s.ShellNetworkObjectId);
            w.WriteValueSafe(s.IsPublished);
            w.WriteValueSafe(s.Position);
            w.WriteValueSafe(s.Rotation);
            w.WriteValueSafe(s.Scale);
            w.WriteValueSafe(s.SourceWidth);
            w.WriteValueSafe(s.SourceHeight);
            return w;
        }

        private static void OnSlotMessage(ulong sender, FastBufferReader reader)
        {
            // Fields are read in exactly the order BuildSlotMessage wrote them.
            if (IsHost) { return; }
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out bool isPublished);
            reader.ReadValueSafe(out Vector3 pos);
            reader.ReadValueSafe(out Quaternion rot);
            reader.ReadValueSafe(out float scale);
            reader.ReadValueSafe(out int width);
            reader.ReadValueSafe(out int height);

            // A fresh state replaces any pending retry for the slot, so an older state cannot be
            // re-applied later.
            SlotRetries.Remove(index);
            var state = new PosterSlotState
            {
                ShellNetworkObjectId = netId,
                IsPublished = isPublished,
                Position = pos,
                Rotation = rot,
                Scale = scale,
                SourceWidth = width,
                SourceHeight = height
            };
            // The trailing 0 is the attempt count. PosterFeature may pass the state back to
            // QueueSlotRetry with a higher count.
            PosterFeature.OnSlotStateChanged(index, state, 0);
        }

        internal static void QueueSlotRetry(int index, PosterSlotState state, int attempts)
        {
            // For example, attempts 20 logs and drops the state, while attempts 19 schedules one
            // more try. The log shows the index one-based.
            if (attempts >= MaxSlotRetries)
            {
                Plugin.LogWarning($"Poster {index + 1}: gave up waiting for shell {state.ShellNetworkObjectId} to spawn.");
                return;
            }
            // Overwrites any pending retry for the same slot. TickSlotRetries redelivers it on
            // unscaled time, so the retry still fires while game time is paused.
            SlotRetries[index] = new SlotRetry { State = state, Attempts = attempts, NextTime = Time.unscaledTime + 0.5f };
        }

        private static void OnSyncMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost) { return; }
            Plugin.LogInfo($"PosterNet: client {sender} requested a full sync.");
            for (int i = 0; i < HostSlots.Length; i++)
            {
                // Only published slots are sent.
                if (!HostSlots[i].IsPublished) { continue; }
                using var w = BuildSlotMessage(i, HostSlots[i]);
                SendTo(sender, MsgSlot, w);
            }
            // An empty manifest is not sent. Fragmented delivery lets a large manifest span more
            // than one packet.
            if (_hostManifest.Count > 0)
            {
                using var m = BuildManifestMessage();
                SendTo(sender, MsgManifest, m, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        // ===== Content manifest (host -> client, rides the same named-message channel) =====
        internal static void HostSetManifest(List<PosterContentEntry> entries, bool complete)
        {
            // Stored before the host check, so the fields always reflect the latest call. Only the
            // host broadcasts, to all remote clients at once.
            _hostManifest = entries;
            _hostManifestComplete = complete;
            if (!IsHost) { return; }
            using var m = BuildManifestMessage();
            SendToAllRemote(MsgManifest, m, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static FastBufferWriter BuildManifestMessage()
        {
            // Initial capacity guess: 16 bytes of header plus 64 bytes per entry.
            int estimated = 16 + _hostManifest.Count * 64;
            var w = new FastBufferWriter(estimated, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(_hostManifestComplete);
            int count = _hostManifest.Count;
            w.WriteValueSafe(count);
            foreach (var e in _hostManifest)
            {
                w.WriteValueSafe(e.NameKey);
                // Each hash goes out as a fixed 32-byte SHA-256 digest, and the reader takes the
                // same fixed length.
                w.WriteBytesSafe(e.Hash, WindowChunks);
                w.WriteValueSafe(e.Size);
                w.WriteValueSafe(e.Ext);
                w.WriteValueSafe(e.Width);
                w.WriteValueSafe(e.Height);
            }
            return w;
        }

        private static void OnManifestMessage(ulong sender, FastBufferReader reader)
        {
            if (IsHost) { return; }
            reader.ReadValueSafe(out bool complete);
            reader.ReadValueSafe(out int count);
            // Counts outside 0..32 are rejected before anything is allocated or read, so a bad
            // count cannot size the list or drive the loop.
            if (count < 0 || count > WindowChunks)
            {
                Plugin.LogWarning($"PosterNet: ignoring manifest with implausible entry count {count}.");
                return;
            }
            var entries = new List<PosterContentEntry>(count);
            for (int i = 0; i < count; i++)
            {
                var e = new PosterContentEntry();
                reader.ReadValueSafe(out e.NameKey);
                reader.ReadBytesSafe(ref e.Hash, WindowChunks);
                reader.ReadValueSafe(out e.Size);
                reader.ReadValueSafe(out e.Ext);
                reader.ReadValueSafe(out e.Width);
                reader.ReadValueSafe(out e.Height);
                entries.Add(e);
            }
            PosterContent.ClientOnManifest(entries, complete);
        }

        // ===== Content transfer (client pull, host -> client chunks) =====

        // Client: start downloading a manifest entry. onDone fires on the main thread with (ok, localPath|reason).
        internal static bool ClientBeginDownload(PosterContentEntry entry, Action<PosterContentEntry, bool, string> onDone)
        {
            // Allows one download at a time, and only on a remote client. Returning false tells
            // the caller that nothing was sent.
            if (!IsRemoteClient || _clientTransfer != null) { return false; }
            // Each request gets a new id from a counter seeded with the current tick count. Head
            // and chunk messages left over from an abandoned request fail the id check and are
            // dropped.
            var t = new ClientTransfer { Id = ++_nextTransferId, Entry = entry, OnDone = onDone, LastActivity = Time.unscaledTime };
            _clientTransfer = t;
            using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(t.Id);
            w.WriteBytesSafe(entry.Hash, WindowChunks);
            SendTo(NetworkManager.ServerClientId, MsgReq, w);
            return true;
        }

        private static void OnHeadMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out byte code);
            reader.ReadValueSafe(out long size);
            var t = _clientTransfer;
            if (t == null || t.Id != id) { return; }
            // A nonzero code (1 missing or unreadable, 2 size not allowed, 3 transfers disabled)
            // ends the download without a cancel. The host keeps no session for a refused request.
            if (code != 0) { FailClient(t, $"host refused the request (code {code})", false); return; }
            // Cancels the host's session, because the host opened one when it answered with code
            // 0.
            if (size != t.Entry.Size) { FailClient(t, "host reported a different file size than the manifest", true); return; }
            try
            {
                // FileMode.Create truncates any leftover .part file for the same hash. Other
                // readers may still open it while it is written.
                Directory.CreateDirectory(PosterContent.CacheDir);
                t.PartPath = Path.Combine(PosterContent.CacheDir, t.Entry.HashHex + ".part");
                t.Stream = new FileStream(t.PartPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                t.Hasher = SHA256.Create();
            }
            catch (Exception ex) { FailClient(t, "cannot write cache file: " + ex.Message, true); return; }
            // OnChunkMessage ignores chunks until this flag is set and both the stream and the
            // hasher exist.
            t.HeadReceived = true;
            t.LastActivity = Time.unscaledTime;
        }

        private static void OnChunkMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int length);
            var t = _clientTransfer;
            // Chunks for another transfer, or chunks arriving before the head, are dropped quietly
            // rather than failing the download.
            if (t == null || t.Id != id || !t.HeadReceived || t.Stream == null || t.Hasher == null) { return; }
            // Chunks must arrive strictly in order, hold 1..4096 bytes and never push the total
            // past the manifest size. Any violation fails the download and cancels the host
            // session.
            if (index != t.NextIndex || length <= 0 || length > ChunkSize || t.Received + length > t.Entry.Size)
            {
                FailClient(t, "received an out-of-order or oversized chunk", true);
                return;
            }
            try
            {
                // Reuses the transfer's own buffer, so nothing is allocated per chunk, and the
                // file and the running hash see the same bytes.
                byte[] chunk = t.Buffer;
                reader.ReadBytesSafe(ref chunk, length);
                t.Stream.Write(chunk, 0, length);
                t.Hasher.TransformBlock(chunk, 0, length, null, 0);
            }
            catch (Exception ex) { FailClient(t, "write failed: " + ex.Message, true); return; }
            t.Received += length;
            t.NextIndex++;
            t.LastActivity = Time.unscaledTime;
            bool complete = t.Received == t.Entry.Size;
            // Acknowledges the received chunk count after every 8th chunk and after the last. For
            // example, after chunk index 7 NextIndex is 8; acking 8 lets the host's 32-chunk
            // window send up to index 39.
            if (complete || t.NextIndex % 8 == 0)
            {
                using var w = new FastBufferWriter(WindowChunks, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(t.Id);
                w.WriteValueSafe(t.NextIndex);
                SendTo(NetworkManager.ServerClientId, MsgAck, w);
            }
            if (complete) { FinishClient(t); }
        }

        private static void FinishClient(ClientTransfer t)
        {
            string final;
            try
            {
                // The stream is closed before hashing finishes and the rename happens, so the
                // .part file is complete and not held open.
                t.Stream.Flush();
                t.Stream.Dispose();
                t.Stream = null;
                t.Hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                byte[] hash = t.Hasher.Hash ?? Array.Empty<byte>();
                // On a mismatch the host is not notified. The final acknowledgement has already
                // gone out, so the host closes its session by itself.
                if (!BytesEqual(hash, t.Entry.Hash))
                {
                    FailClient(t, "downloaded file failed hash verification", false);
                    return;
                }
                final = Path.Combine(PosterContent.CacheDir, t.Entry.HashHex + PosterContent.ByteToExt(t.Entry.Ext));
                // Any cached file with the same hash-based name is replaced.
                if (File.Exists(final)) { File.Delete(final); }
                File.Move(t.PartPath, final);
            }
            catch (Exception ex)
            {
                FailClient(t, "could not finalize cache file: " + ex.Message, false);
                return;
            }
            // The transfer slot is cleared before OnDone runs, so the callback can start the next
            // download at once.
            CleanupClient(t);
            _clientTransfer = null;
            t.OnDone(t.Entry, true, final);
        }

        private static void FailClient(ClientTransfer t, string reason, bool notifyHost)
        {
            // Callers pass true when the host still holds a session for this id.
            if (notifyHost)
            {
                using var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(t.Id);
                SendTo(NetworkManager.ServerClientId, MsgCancel, w);
            }
            CleanupClient(t);
            // The partial file is removed on every failure, and deletion errors are ignored.
            try { if (!string.IsNullOrEmpty(t.PartPath) && File.Exists(t.PartPath)) { File.Delete(t.PartPath); } }
            catch { }
            // Clears the current transfer only if it is still this one.
            if (ReferenceEquals(_clientTransfer, t)) { _clientTransfer = null; }
            t.OnDone(t.Entry, false, reason);
        }

        private static void CleanupClient(ClientTransfer t)
        {
            // Errors from Dispose are swallowed so cleanup always finishes. Nulling the fields
            // makes a second call harmless, as after FinishClient has already closed the stream.
            try { t.Stream?.Dispose(); } catch { }
            try { t.Hasher?.Dispose(); } catch { }
            t.Stream = null;
            t.Hasher = null;
        }

        private static void AbortClientTransfer(string reason, bool notifyHost)
        {
            var t = _clientTransfer;
            if (t != null) { FailClient(t, reason, notifyHost); }
        }

        private static void OnReqMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost) { return; }
            reader.ReadValueSafe(out ulong id);
            // The fixed 32-byte hash becomes a lowercase hex key for PosterContent.HostTryGetFile
            // and for the log lines.
            byte[] hash = new byte[WindowChunks];
            reader.ReadBytesSafe(ref hash, WindowChunks);
            string key = ToHex(hash);
            DropSessionsFor(sender); // one transfer per client at a time

            // Reply codes: 0 serve, 1 missing, unreadable or length mismatch, 2 size rejected by
            // PosterContent.IsSizeAllowed, 3 transfers disabled in config.
            byte code = 0;
            long size = 0;
            FileStream stream = null;
            if (!PosterConfig.EnableContentTransfer.Value)
            {
                code = 3;
            }
            else if (!PosterContent.HostTryGetFile(key, out string path, out size, out byte ext))
            {
                code = 1;
            }
            else if (!PosterContent.IsSizeAllowed(ext, size))
            {
                code = 2;
            }
            else
            {
                try
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The open file's length must equal the size PosterContent reported; otherwise
                    // the request is treated as a missing file.
                    if (stream.Length != size) { stream.Dispose(); stream = null; code = 1; }
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning($"PosterNet: cannot open {path} for client {sender}: {ex.Message}");
                    code = 1;
                }
            }

            // A head is sent even for refusals, so the client learns the outcome instead of
            // waiting out its timeout. The size is sent only on success.
            using (var w = new FastBufferWriter(WindowChunks, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(code);
                w.WriteValueSafe(code == 0 ? size : 0);
                SendTo(sender, MsgHead, w);
            }
            if (code != 0 || stream == null)
            {
                Plugin.LogInfo($"PosterNet: refused client {sender}'s request for {key.Substring(0, 8)} (code {code}).");
                return;
            }
            // A new session starts with Next and Acked at 0. TickHost sends its chunks from later
            // frames.
            HostSessions.Add(new HostSession
            {
                ClientId = sender,
                TransferId = id,
                Stream = stream,
                Size = size,
                TotalChunks = (int)((size + ChunkSize - 1) / ChunkSize),
                LastActivity = Time.unscaledTime
            });
            Plugin.LogInfo($"PosterNet: serving {key.Substring(0, 8)} ({size / 1024f / 1024f:0.##} MB) to client {sender}.");
        }

        private static void OnAckMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost) { return; }
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out int acked);
            foreach (var s in HostSessions)
            {
                if (s.ClientId == sender && s.TransferId == id)
                {
                    // Math.Max keeps the count from moving backwards on late or duplicate acks.
                    // Once it reaches TotalChunks the session is marked finished, and TickHost
                    // removes it.
                    s.Acked = Math.Max(s.Acked, acked);
                    s.LastActivity = Time.unscaledTime;
                    if (s.Acked >= s.TotalChunks) { s.Finished = true; }
                    return;
                }
            }
        }

        private static void OnCancelMessage(ulong sender, FastBufferReader reader)
        {
            if (!IsHost) { return; }
            reader.ReadValueSafe(out ulong id);
            foreach (var s in HostSessions)
            {
                // Only marks the session. TickHost disposes and removes it on its next pass.
                if (s.ClientId == sender && s.TransferId == id) { s.Finished = true; }
            }
        }

        /// <summary>
        /// One per client being served. It keeps the open file, the send position and the
        /// acknowledgement count for the transfer id the client chose.
        /// </summary>
        private sealed class HostSession
        {
            public ulong ClientId;
            public ulong TransferId;
            public FileStream Stream;
            public long Size;
            public int TotalChunks;
            public int Next;          // next chunk index to send
            public int Acked;         // highest acknowledged chunk count
            public float LastActivity;
            public bool Finished;
            /// <summary>
            /// Per-session read buffer, reused for every chunk.
            /// </summary>
            public readonly byte[] Buffer = new byte[ChunkSize];
        }

        private static void DropSessionsFor(ulong clientId)
        {
            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = HostSessions.Count - 1; i >= 0; i--)
            {
                if (HostSessions[i].ClientId == clientId)
                {
                    DisposeSession(HostSessions[i]);
                    HostSessions.RemoveAt(i);
                }
            }
        }

        private static void DisposeSession(HostSession s)
        {
            try { s.Stream.Dispose(); } catch { }
        }

        /// <summary>
        /// Reads exactly length bytes at the stream's current position, which relies on chunks
        /// being sent in index order. A short read returns false, and TickHost then ends the
        /// session.
        /// </summary>
        private static bool SendChunk(HostSession s, int length)
        {
            try
            {
                int read = 0;
                while (read < length)
                {
                    int n = s.Stream.Read(s.Buffer, read, length - read);
                    if (n <= 0) { return false; }
                    read += n;
                }
                // Each chunk carries the transfer id, chunk index and length ahead of the data,
                // which OnChunkMessage reads in that order.
                using var w = new FastBufferWriter(16 + length, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(s.TransferId);
                w.WriteValueSafe(s.Next);
                w.WriteValueSafe(length);
                w.WriteBytesSafe(s.Buffer, length);
                SendTo(s.ClientId, MsgChunk, w, NetworkDelivery.ReliableFragmentedSequenced);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"PosterNet: chunk send failed for client {s.ClientId}: {ex.Message}");
                return false;
            }
        }

        internal static void Tick(float dt)
        {
            // The host sends and expires sessions first, then the client checks its timeout, then
            // due slot retries are redelivered.
            TickHost(dt);
            TickClient();
            TickSlotRetries();
        }
        private static void TickHost(float dt)
        {
            if (HostSessions.Count == 0)
            {
                // The budget resets while idle, so a new transfer does not start with a saved-up
                // burst.
                _tokens = 0;
                return;
            }
            // The rate is at least 32 KB/s. The budget is capped at one second of rate or 8 chunks
            // (32768 bytes), whichever is larger. At 256 KB/s that is 262144 bytes per second, and
            // a 16 ms frame adds about 4194 bytes, just over one full chunk.
            double bytesPerSecond = Math.Max(WindowChunks, PosterConfig.TransferKBPerSecond.Value) * 1024.0;
            _tokens = Math.Min(_tokens + bytesPerSecond * dt, Math.Max(bytesPerSecond, ChunkSize * 8));
            float now = Time.unscaledTime;
            SessionScratch.Clear();
            SessionScratch.AddRange(HostSessions);
            int sends = 0;
            bool spent = false;
            bool progressed;
            do // spread a window across sessions round-robin
            {
                // Each pass gives every eligible session at most one chunk, and passes repeat
                // until nothing moves or the budget runs out.
                progressed = false;
                foreach (var s in SessionScratch)
                {
                    // Skips sessions that are finished, fully sent, or already have 32 chunks sent
                    // but not acknowledged.
                    if (s.Finished || s.Next >= s.TotalChunks || s.Next - s.Acked >= WindowChunks) { continue; }
                    // The last chunk is shorter. For a size of 10000 and Next 2, the length is
                    // 10000 - 8192 = 1808.
                    int length = (int)Math.Min(ChunkSize, s.Size - (long)s.Next * ChunkSize);
                    // Too little budget ends sending for this tick; the remaining tokens carry
                    // over to the next one.
                    if (_tokens < length) { spent = true; break; }
                    // A failed read or send ends that session, and the others keep going.
                    if (!SendChunk(s, length)) { s.Finished = true; continue; }
                    _tokens -= length;
                    s.Next++;
                    s.LastActivity = now;
                    progressed = true;
                    // At most 24 chunks are sent per tick across all sessions.
                    if (++sends >= 24) { spent = true; break; }
                }
            } while (progressed && !spent);
            // Removes sessions that finished or had no send or acknowledgement for 60 seconds,
            // disposing their streams.
            for (int i = HostSessions.Count - 1; i >= 0; i--)
            {
                var s = HostSessions[i];
                if (s.Finished || (now - s.LastActivity) > HostSessionTimeoutSeconds)
                {
                    DisposeSession(s);
                    HostSessions.RemoveAt(i);
                }
            }
        }

        private static void TickClient()
        {
            var t = _clientTransfer;
            // A timeout sends a cancel, so the host can drop its session before its own timeout.
            if (t != null && (Time.unscaledTime - t.LastActivity) > ClientTimeoutSeconds)
            {
                FailClient(t, "timed out waiting for the host", true);
            }
        }

        private static void TickSlotRetries()
        {
            if (SlotRetries.Count == 0) { return; }
            float now = Time.unscaledTime;
            List<int> due = null;
            foreach (var kv in SlotRetries)
            {
                // Due indices are collected first, because the dictionary cannot change while it
                // is being enumerated.
                if (now >= kv.Value.NextTime) { (due ??= new List<int>()).Add(kv.Key); }
            }
            if (due == null) { return; }
            foreach (int index in due)
            {
                var r = SlotRetries[index];
                // Removed before redelivery, so PosterFeature can queue the slot again with a
                // higher attempt count.
                SlotRetries.Remove(index);
                PosterFeature.OnSlotStateChanged(index, r.State, r.Attempts + 1);
            }
        }

        // ===== client-side transfer state =====
        private sealed class ClientTransfer
        {
            /// <summary>
            /// Id must match incoming head and chunk messages, or they are ignored.
            /// </summary>
            public ulong Id;
            public PosterContentEntry Entry;
            public Action<PosterContentEntry, bool, string> OnDone;
            public bool HeadReceived;
            public FileStream Stream;
            public SHA256 Hasher;
            /// <summary>
            /// Stays empty until the head arrives; FailClient deletes the file only when a path is
            /// set.
            /// </summary>
            public string PartPath = "";
            /// <summary>
            /// Count of chunks written so far; it is both the expected next index and the value
            /// acknowledged.
            /// </summary>
            public int NextIndex;
            public long Received;
            public float LastActivity;
            public readonly byte[] Buffer = new byte[ChunkSize];
        }
        /// <summary>
        /// Open host sessions, at most one per client, because OnReqMessage drops older ones first.
        /// </summary>
        private static readonly List<HostSession> HostSessions = new List<HostSession>();
        /// <summary>
        /// Snapshot of HostSessions used by TickHost's send loop, reused across ticks to avoid
        /// allocating.
        /// </summary>
        private static readonly List<HostSession> SessionScratch = new List<HostSession>();
        private static ulong _nextTransferId = (ulong)DateTime.UtcNow.Ticks;
        /// <summary>
        /// Byte budget for chunk sends; it grows with frame time and is capped in TickHost.
        /// </summary>
        private static double _tokens;
        /// <summary>
        /// The single in-progress download on this client, or null when idle.
        /// </summary>
        private static ClientTransfer _clientTransfer;
        private sealed class SlotRetry
        {
            public PosterSlotState State;
            public int Attempts;
            public float NextTime;
        }
        /// <summary>
        /// Keyed by slot index, so each slot has at most one pending retry.
        /// </summary>
        private static readonly Dictionary<int, SlotRetry> SlotRetries = new Dictionary<int, SlotRetry>();

        // ===== small utilities =====
        internal static string ToHex(byte[] bytes)
        {
            // Lowercase hex with separators removed; for example bytes AB 01 become "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            // Arrays of different lengths compare unequal, so an empty digest never matches a
            // 32-byte manifest hash.
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }
    }
}
