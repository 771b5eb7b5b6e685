// Stand-in for Unity Netcode for GameObjects: NetworkManager with a lobby over TCP on this
// machine (127.0.0.1, port from NetworkManager.Port, default the LOBBY_PORT setting or 7777),
// named messages, FastBufferWriter/Reader that really serialize, and network objects whose ids
// are handed out in spawn order, so peers that spawn the same objects in the same order agree.
// Objects the host spawns from a prefab are spawned on every client too (also for one who joins
// later), from the client's object of the prefab's name, under the host's id; the server time
// is the host's clock on every peer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    /// <summary>Writes values into a growing byte buffer. Copies of the struct share the buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            public byte[] Data;
            public int Length;
            public int MaxSize;
        }

        private readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { Data = new byte[Math.Max(size, 16)], MaxSize = maxSize < 0 ? Math.Max(size, 0) : maxSize };
        }

        public int Length => buffer.Length;
        public int Position => buffer.Length;
        public int Capacity => buffer.Data.Length;
        public int MaxCapacity => buffer.MaxSize;
        public bool IsInitialized => buffer != null;

        public bool TryBeginWrite(int bytes) => buffer.Length + bytes <= Math.Max(buffer.MaxSize, buffer.Data.Length) || buffer.MaxSize >= buffer.Length + bytes;

        private void Ensure(int bytes)
        {
            int needed = buffer.Length + bytes;
            if (needed > Math.Max(buffer.MaxSize, Capacity))
            {
                throw new OverflowException($"Writing past the end of the buffer (size {Math.Max(buffer.MaxSize, Capacity)}, needed {needed})");
            }
            if (needed > buffer.Data.Length) Array.Resize(ref buffer.Data, Math.Max(needed, buffer.Data.Length * 2));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            Ensure(size);
            System.Buffer.BlockCopy(value, offset, buffer.Data, buffer.Length, size);
            buffer.Length += size;
        }

        /// <summary>
        /// Bounds are checked here through WriteBytesSafe, while the library's non-safe writes skip
        /// that check and rely on an earlier TryBeginWrite.
        /// </summary>
        public void WriteBytes(byte[] value, int size = -1, int offset = 0) => WriteBytesSafe(value, size, offset);

        public void WriteByteSafe(byte value) => WriteValueSafe(value);

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Ensure(size);
            MemoryMarshal.Write(new Span<byte>(buffer.Data, buffer.Length, size), in value);
            buffer.Length += size;
        }

        public void WriteValue<T>(in T value) where T : unmanaged => WriteValueSafe(in value);

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value.Length);
            foreach (var v in value) WriteValueSafe(in v);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars) WriteValueSafe((byte)c);
                else WriteValueSafe(c);
            }
        }

        public void WriteValueSafe<T>(in T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            var copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public struct ForNetworkSerializable { }

        public byte[] ToArray()
        {
            var result = new byte[buffer.Length];
            System.Buffer.BlockCopy(buffer.Data, 0, result, 0, buffer.Length);
            return result;
        }

        /// <summary>
        /// Frees nothing in this stub, so the writer stays readable after Dispose, while the
        /// library's writer releases its native memory and must not be used afterwards.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Reads values in the order a FastBufferWriter wrote them. Copies of the struct share the position.</summary>
    public struct FastBufferReader : IDisposable
    {
        private sealed class Cursor
        {
            public byte[] Data;
            public int Position;
        }

        private readonly Cursor cursor;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            var data = new byte[length < 0 ? buffer.Length - offset : length];
            System.Buffer.BlockCopy(buffer, offset, data, 0, data.Length);
            cursor = new Cursor { Data = data };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset)
        {
        }

        public int Length => cursor.Data.Length;
        public int Position => cursor.Position;
        public bool IsInitialized => cursor != null;

        public void Seek(int position) => cursor.Position = Math.Clamp(position, 0, Length);

        public bool TryBeginRead(int bytes) => cursor.Position + bytes <= cursor.Data.Length;

        private void Check(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException($"Reading past the end of the buffer (length {Length}, position {Position}, wanted {bytes})");
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Check(size);
            value ??= new byte[size + offset];
            System.Buffer.BlockCopy(cursor.Data, cursor.Position, value, offset, size);
            cursor.Position += size;
        }

        public void ReadBytes(ref byte[] value, int size, int offset = 0) => ReadBytesSafe(ref value, size, offset);

        public void ReadByteSafe(out byte value) => ReadValueSafe(out value);

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Check(size);
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(cursor.Data, cursor.Position, size));
            cursor.Position += size;
        }

        public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int length);
            if (length < 0 || length > Length) throw new OverflowException("Array length out of range");
            value = new T[length];
            for (int i = 0; i < length; i++) ReadValueSafe(out value[i]);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > (uint)(Length - Position)) throw new OverflowException("String length out of range");
            var sb = new StringBuilder((int)length);
            for (uint i = 0; i < length; i++)
            {
                if (oneByteChars)
                {
                    ReadValueSafe(out byte b);
                    sb.Append((char)b);
                }
                else
                {
                    ReadValueSafe(out char c);
                    sb.Append(c);
                }
            }
            s = sb.ToString();
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        /// <summary>
        /// Frees nothing here, unlike the library's reader, which releases its native copy of the
        /// data.
        /// </summary>
        public void Dispose() { }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue<T>(ref T value) where T : unmanaged;
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter writer;

        public BufferSerializerWriter(FastBufferWriter writer) => this.writer = writer;

        public bool IsReader => false;
        public bool IsWriter => true;
        public void SerializeValue<T>(ref T value) where T : unmanaged => writer.WriteValueSafe(in value);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader reader;

        public BufferSerializerReader(FastBufferReader reader) => this.reader = reader;

        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue<T>(ref T value) where T : unmanaged => reader.ReadValueSafe(out value);
    }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter impl;

        public BufferSerializer(TReaderWriter impl) => this.impl = impl;

        public bool IsReader => impl.IsReader;
        public bool IsWriter => impl.IsWriter;
        public void SerializeValue<T>(ref T value) where T : unmanaged => impl.SerializeValue(ref value);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored here: every message goes over the one TCP stream,
        /// reliable and in order, whatever NetworkDelivery is passed.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.SendNamed(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var payload = messageStream.ToArray();
            foreach (var id in clientIds) manager.SendNamed(messageName, id, payload);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can send a named message to all clients");
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        internal void Dispatch(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler))
            {
                using var reader = new FastBufferReader(payload, Allocator.Temp);
                handler(sender, reader);
            }
        }
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
    }

    /// <summary>Owns the lobby: a host listens on 127.0.0.1, clients connect to it; messages are handled on the main thread each frame.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private enum Kind : byte
        {
            Welcome = 1,
            Connected = 2,
            Disconnected = 3,
            Named = 4,
            Spawn = 5,
            Despawn = 6,
        }

        private sealed class Peer
        {
            public ulong Id;
            public TcpClient Tcp;
            public Stream Stream;
            public readonly object WriteLock = new object();
        }

        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        private readonly List<ulong> connected = new List<ulong>();
        private TcpListener listener;
        private Peer server;
        private ulong nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>The lobby's port on this machine.</summary>
        public int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("LOBBY_PORT"), out var p) ? p : 7777;

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        /// <summary>
        /// Every read builds a new NetworkClient for each id with only ClientId set, while the
        /// library keeps one object per client that also holds its player object and owned objects.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connected.ToDictionary(id => id, id => new NetworkClient { ClientId = id });
        public IReadOnlyList<NetworkClient> ConnectedClientsList => connected.Select(id => new NetworkClient { ClientId = id }).ToList();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(Time.timeAsDouble + serverTimeOffset);
        private double serverTimeOffset;
        /// <summary>
        /// Equal to ServerTime in this stub, while in the library the local time runs ahead of the
        /// server time by the expected latency.
        /// </summary>
        public NetworkTime LocalTime => ServerTime;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        /// <summary>Opens the lobby as host on 127.0.0.1:Port.</summary>
        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            connected.Add(ServerClientId);
            new Thread(AcceptLoop) { IsBackground = true, Name = "Lobby accept" }.Start();
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Joins the lobby on 127.0.0.1:Port.</summary>
        public bool StartClient()
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, Port);
            tcp.NoDelay = true;
            server = new Peer { Id = ServerClientId, Tcp = tcp, Stream = tcp.GetStream() };
            IsClient = IsListening = true;
            new Thread(() => ReadLoop(server)) { IsBackground = true, Name = "Lobby client" }.Start();
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            bool wasClientOnly = !IsServer && IsConnectedClient;
            ulong self = LocalClientId;
            listener?.Stop();
            listener = null;
            foreach (var peer in peers.Values.Append(server).Where(x => x != null)) peer.Tcp.Close();
            peers.Clear();
            server = null;
            connected.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            serverTimeOffset = 0;
            while (inbox.TryDequeue(out _)) { }
            if (wasClientOnly)
            {
                foreach (var obj in SpawnManager.SpawnedObjects.Values.Where(o => o != null && o.replicated).ToList()) Destroy(obj.gameObject);
                foreach (var id in SpawnManager.SpawnedObjects.Where(o => o.Value == null || o.Value.replicated).Select(o => o.Key).ToList()) SpawnManager.SpawnedObjects.Remove(id);
            }
            if (wasClientOnly) OnClientDisconnectCallback?.Invoke(self);
            ShutdownInProgress = false;
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnDestroy() => Shutdown();

        private void AcceptLoop()
        {
            var l = listener;
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                tcp.NoDelay = true;
                var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
                inbox.Enqueue(() => Accept(peer));
            }
        }

        private void Accept(Peer peer)
        {
            if (!IsServer)
            {
                peer.Tcp.Close();
                return;
            }
            peer.Id = nextClientId++;
            peers[peer.Id] = peer;
            connected.Add(peer.Id);
            Send(peer, Kind.Welcome, w =>
            {
                w.Write(peer.Id);
                w.Write(connected.Count);
                foreach (var id in connected) w.Write(id);
                w.Write(Time.timeAsDouble);
            });
            foreach (var obj in SpawnManager.SpawnedObjects.OrderBy(o => o.Key).Select(o => o.Value).Where(o => o != null && o.IsSpawned)) SendSpawn(peer, obj);
            foreach (var other in peers.Values.Where(x => x != peer)) Send(other, Kind.Connected, w => w.Write(peer.Id));
            new Thread(() => ReadLoop(peer)) { IsBackground = true, Name = "Lobby peer " + peer.Id }.Start();
            OnClientConnectedCallback?.Invoke(peer.Id);
        }

        private void ReadLoop(Peer peer)
        {
            var reader = new BinaryReader(peer.Stream);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    var frame = reader.ReadBytes(length);
                    if (frame.Length < length) break;
                    inbox.Enqueue(() => Receive(peer, frame));
                }
            }
            catch (Exception)
            {
            }
            inbox.Enqueue(() => Lost(peer));
        }

        private void Lost(Peer peer)
        {
            if (IsServer)
            {
                if (!peers.Remove(peer.Id)) return;
                connected.Remove(peer.Id);
                foreach (var other in peers.Values) Send(other, Kind.Disconnected, w => w.Write(peer.Id));
                OnClientDisconnectCallback?.Invoke(peer.Id);
            }
            else if (peer == server)
            {
                Shutdown();
            }
        }

        private void Receive(Peer peer, byte[] frame)
        {
            if (!IsListening) return;
            var r = new BinaryReader(new MemoryStream(frame));
            switch ((Kind)r.ReadByte())
            {
                case Kind.Welcome:
                    LocalClientId = r.ReadUInt64();
                    connected.Clear();
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++) connected.Add(r.ReadUInt64());
                    serverTimeOffset = r.ReadDouble() - Time.timeAsDouble;
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Kind.Connected:
                    connected.Add(r.ReadUInt64());
                    break;
                case Kind.Disconnected:
                    connected.Remove(r.ReadUInt64());
                    break;
                case Kind.Named:
                    string name = r.ReadString();
                    var payload = r.ReadBytes(r.ReadInt32());
                    CustomMessagingManager.Dispatch(name, IsServer ? peer.Id : ServerClientId, payload);
                    break;
                case Kind.Spawn:
                    SpawnReplica(r.ReadUInt64(), r.ReadString(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    break;
                case Kind.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone) && gone != null) gone.Despawn();
                    break;
            }
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) throw new InvalidOperationException("The network is not started");
            if (clientId == LocalClientId && IsServer)
            {
                inbox.Enqueue(() => CustomMessagingManager.Dispatch(name, LocalClientId, payload));
                return;
            }
            var peer = IsServer ? (peers.TryGetValue(clientId, out var p) ? p : null) : clientId == ServerClientId ? server : null;
            if (peer == null)
            {
                throw new InvalidOperationException($"Client {clientId} is not connected");
            }
            Send(peer, Kind.Named, w =>
            {
                w.Write(name);
                w.Write(payload.Length);
                w.Write(payload);
            });
        }

        /// <summary>Host: tells the clients (or one joining client) that an object was spawned.</summary>
        internal void SendSpawn(NetworkObject obj) => SendSpawn(null, obj);

        private void SendSpawn(Peer only, NetworkObject obj)
        {
            if (!IsServer) return;
            var pos = obj.transform.position;
            var rot = obj.transform.rotation;
            foreach (var peer in only != null ? new[] { only } : peers.Values.ToArray())
            {
                Send(peer, Kind.Spawn, w =>
                {
                    w.Write(obj.NetworkObjectId);
                    w.Write(obj.prefabName ?? obj.gameObject.name);
                    w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
                    w.Write(rot.x); w.Write(rot.y); w.Write(rot.z); w.Write(rot.w);
                });
            }
        }

        internal void SendDespawn(ulong id)
        {
            if (!IsServer) return;
            foreach (var peer in peers.Values.ToArray()) Send(peer, Kind.Despawn, w => w.Write(id));
        }

        /// <summary>Client: instantiates this peer's object of the host's prefab name under the host's id.</summary>
        private void SpawnReplica(ulong id, string prefab, Vector3 position, Quaternion rotation)
        {
            var source = FindObjectsOfType<NetworkObject>(true).FirstOrDefault(o => o.prefabName == null && !o.IsSpawned && o.gameObject.name == prefab);
            if (source == null)
            {
                Debug.LogWarning($"No prefab \"{prefab}\" to spawn network object {id} from");
                return;
            }
            var copy = Instantiate(source.gameObject, position, rotation).GetComponent<NetworkObject>();
            copy.gameObject.SetActive(true);
            copy.replicated = true;
            copy.Register(SpawnManager, id);
        }

        private static void Send(Peer peer, Kind kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)kind);
            body(w);
            var frame = ms.ToArray();
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), frame.Length - 4);
            try
            {
                lock (peer.WriteLock) peer.Stream.Write(frame, 0, frame.Length);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Lost a lobby message to client {peer.Id}: {e.Message}");
            }
        }
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;

        public double Time { get; }
        public float TimeAsFloat => (float)Time;
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal ulong nextId = 1;
    }

    /// <summary>A network-spawned object; ids count up in spawn order on every peer.</summary>
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Anyone can set this here and no peer is told, while the library changes ownership only
        /// through ChangeOwnership on the server.
        /// </summary>
        public ulong OwnerClientId { get; set; }

        /// <summary>The name of the prefab this object was instantiated from (null for the prefab itself).</summary>
        internal string prefabName;
        /// <summary>Spawned on this client because the host spawned it.</summary>
        internal bool replicated;

        /// <summary>
        /// Runs on any peer and ignores destroyWithScene in this stub, while the library throws
        /// when a client calls Spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            Register(manager.SpawnManager, manager.SpawnManager.nextId++);
            manager.SendSpawn(this);
        }

        internal void Register(NetworkSpawnManager spawn, ulong id)
        {
            NetworkObjectId = id;
            spawn.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.CallMessage("OnNetworkSpawn");
        }

        internal override UnityEngine.Object CloneObject()
        {
            var copy = (NetworkObject)base.CloneObject();
            copy.prefabName = prefabName ?? gameObject.name;
            copy.IsSpawned = false;
            copy.NetworkObjectId = 0;
            copy.replicated = false;
            return copy;
        }

        /// <summary>
        /// Also runs on clients here, where it removes the object only on that peer, while the
        /// library lets only the server despawn.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.CallMessage("OnNetworkDespawn");
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            NetworkManager.Singleton?.SendDespawn(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public enum __RpcExecStage { None, Send, Execute }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton?.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        /// <summary>The stage of the RPC being run: Send where it was called, Execute where it arrives.</summary>
        public __RpcExecStage __rpc_exec_stage;
    }

    /// <summary>Names a network behaviour by its object's id and its index among the object's behaviours.</summary>
    public struct NetworkBehaviourReference
    {
        private ulong networkObjectId;
        private ushort behaviourIndex;

        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour)
        {
            if (networkBehaviour == null) throw new ArgumentNullException(nameof(networkBehaviour));
            var obj = networkBehaviour.NetworkObject;
            if (obj == null || !obj.IsSpawned) throw new ArgumentException("The behaviour's object is not spawned", nameof(networkBehaviour));
            networkObjectId = obj.NetworkObjectId;
            behaviourIndex = (ushort)Array.IndexOf(obj.GetComponentsInChildren<NetworkBehaviour>(true), networkBehaviour);
        }

        public bool TryGet<T>(out T networkBehaviour, NetworkManager networkManager = null) where T : NetworkBehaviour
        {
            networkBehaviour = null;
            var manager = networkManager ?? NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var obj) || obj == null) return false;
            var behaviours = obj.GetComponentsInChildren<NetworkBehaviour>(true);
            networkBehaviour = behaviourIndex < behaviours.Length ? behaviours[behaviourIndex] as T : null;
            return networkBehaviour != null;
        }

        public static implicit operator NetworkBehaviourReference(NetworkBehaviour networkBehaviour) => new NetworkBehaviourReference(networkBehaviour);
    }
}
