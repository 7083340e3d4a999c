// Stand-in for Netcode for GameObjects (Unity.Netcode): host and client sessions, spawning, ownership, RPCs and named messages between peers in one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        internal NetworkTime(double time)
        {
            Time = time;
        }

        public double Time { get; }
    }

    public sealed class NetworkClient { }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport = new NetworkTransport();
    }

    public sealed class NetworkTransport
    {
        // Peers here hear each other one frame later each way; the local client has no trip at all.
        public ulong GetCurrentRtt(ulong clientId) => clientId == NetworkManager.ServerClientId ? 0UL : (ulong)Math.Round(2000 * Engine.FrameSeconds);
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // Network prefabs by name, so every peer can make the object a spawn names.
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        const byte Connected = 1, Named = 2, Spawned = 3, Despawned = 4, Owner = 5, Rpc = 6, Disconnected = 7;
        readonly Dictionary<ulong, Action<byte[]>> links = new Dictionary<ulong, Action<byte[]>>();
        readonly Queue<KeyValuePair<ulong, byte[]>> inbox = new Queue<KeyValuePair<ulong, byte[]>>();
        readonly List<ulong> clientIds = new List<ulong>();
        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        ulong nextObjectId = 1, nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkTime ServerTime => new NetworkTime(Engine.Now);
        public NetworkSpawnManager SpawnManager { get; private set; }
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;

        void Awake()
        {
            Singleton = this;
            Engine.EarlyUpdate += Receive;
        }

        void OnDestroy()
        {
            Engine.EarlyUpdate -= Receive;
            if (Singleton == this) Singleton = null;
        }

        internal static void Register(GameObject prefab) => prefabs[prefab.name] = prefab;

        /// <summary>Host side: starts a session as server with the local client 0.</summary>
        public bool StartHost()
        {
            Begin(true);
            AddClient(ServerClientId);
            IsConnectedClient = true;
            return true;
        }

        /// <summary>
        /// Host side: starts a session as a client of a host reached through connect, which takes
        /// this peer's receiver and gives back the host's.
        /// </summary>
        public bool StartClient(Func<Action<byte[]>, Action<byte[]>> connect)
        {
            Begin(false);
            links[ServerClientId] = connect(packet => inbox.Enqueue(new KeyValuePair<ulong, byte[]>(ServerClientId, packet)));
            return true;
        }

        /// <summary>Host side: the server takes a joining client's receiver and gives back its own for that client.</summary>
        public Action<byte[]> AcceptClient(Action<byte[]> toClient)
        {
            ulong id = nextClientId++;
            links[id] = toClient;
            AddClient(id);
            Send(id, Packet(Connected, w => w.Write(id)));
            foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values) SendSpawn(id, spawned);
            return packet => inbox.Enqueue(new KeyValuePair<ulong, byte[]>(id, packet));
        }

        void Begin(bool server)
        {
            IsServer = server;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = ServerClientId;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void AddClient(ulong id)
        {
            clientIds.Add(id);
            clients[id] = new NetworkClient();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            foreach (ulong peer in links.Keys.ToList()) Send(peer, Packet(Disconnected, w => { }));
            Stop();
        }

        void Stop()
        {
            bool wasServer = IsServer;
            // Spawned objects go with the session, as they do when the engine's session ends.
            foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.ToList())
            {
                spawned.Unspawn();
                Destroy(spawned.gameObject);
            }
            SpawnManager.SpawnedObjects.Clear();
            links.Clear();
            inbox.Clear();
            clientIds.Clear();
            clients.Clear();
            IsListening = IsServer = IsConnectedClient = ShutdownInProgress = false;
            OnClientStopped?.Invoke(wasServer);
            if (wasServer) OnServerStopped?.Invoke(true);
        }

        internal void Spawn(NetworkObject target)
        {
            if (!IsServer || !IsListening) throw new InvalidOperationException("Only a listening server can spawn network objects.");
            target.Spawned(this, nextObjectId++, ServerClientId);
            SpawnManager.SpawnedObjects[target.NetworkObjectId] = target;
            foreach (ulong client in links.Keys) SendSpawn(client, target);
        }

        internal void Despawn(NetworkObject target, bool destroy)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can despawn network objects.");
            SpawnManager.SpawnedObjects.Remove(target.NetworkObjectId);
            foreach (ulong client in links.Keys) Send(client, Packet(Despawned, w => w.Write(target.NetworkObjectId)));
            target.Unspawn();
            if (destroy) Destroy(target.gameObject);
        }

        internal void ChangeOwner(NetworkObject target)
        {
            if (!IsServer || !target.IsSpawned) return;
            foreach (ulong client in links.Keys) Send(client, Packet(Owner, w => { w.Write(target.NetworkObjectId); w.Write(target.OwnerClientId); }));
        }

        internal void SendNamed(ulong to, string name, byte[] payload)
        {
            Send(to, Packet(Named, w => { w.Write(name); w.Write(payload.Length); w.Write(payload); }));
        }

        internal void SendRpc(string type, string method, object[] args)
        {
            foreach (ulong client in links.Keys)
            {
                Send(client, Packet(Rpc, w =>
                {
                    w.Write(type);
                    w.Write(method);
                    w.Write(args.Length);
                    foreach (object arg in args)
                    {
                        // ClientRpc arguments here are ints and int arrays.
                        int[] values = arg as int[] ?? new[] { (int)arg };
                        w.Write(arg is int[]);
                        w.Write(values.Length);
                        foreach (int value in values) w.Write(value);
                    }
                }));
            }
        }

        void SendSpawn(ulong client, NetworkObject target)
        {
            if (target.prefabName == null) return;
            Vector3 p = target.transform.position;
            Quaternion r = target.transform.rotation;
            Send(client, Packet(Spawned, w =>
            {
                w.Write(target.NetworkObjectId);
                w.Write(target.prefabName);
                w.Write(target.OwnerClientId);
                foreach (float f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w }) w.Write(f);
            }));
        }

        void Send(ulong to, byte[] packet)
        {
            if (links.TryGetValue(to, out Action<byte[]> link)) link(packet);
        }

        static byte[] Packet(byte kind, Action<BinaryWriter> body)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(kind);
                body(writer);
            }
            return stream.ToArray();
        }

        // The frame's network receive: everything peers sent since the last frame, in order.
        void Receive()
        {
            while (IsListening && inbox.Count > 0)
            {
                KeyValuePair<ulong, byte[]> packet = inbox.Dequeue();
                BinaryReader r = new BinaryReader(new MemoryStream(packet.Value));
                byte kind = r.ReadByte();
                if (kind == Connected)
                {
                    LocalClientId = r.ReadUInt64();
                    IsConnectedClient = true;
                }
                else if (kind == Named) CustomMessagingManager.ReceiveNamedMessage(r.ReadString(), packet.Key, r.ReadBytes(r.ReadInt32()));
                else if (kind == Spawned) Materialize(r);
                else if (kind == Despawned && SpawnManager.SpawnedObjects.Remove(r.ReadUInt64(), out NetworkObject gone))
                {
                    gone.Unspawn();
                    Destroy(gone.gameObject);
                }
                else if (kind == Owner && SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject owned)) owned.Spawned(this, owned.NetworkObjectId, r.ReadUInt64());
                else if (kind == Rpc) Invoke(r);
                else if (kind == Disconnected) Disconnect(packet.Key);
            }
        }

        void Materialize(BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            GameObject prefab = prefabs[r.ReadString()];
            ulong owner = r.ReadUInt64();
            float[] f = Enumerable.Range(0, 7).Select(_ => r.ReadSingle()).ToArray();
            GameObject copy = Instantiate(prefab, new Vector3(f[0], f[1], f[2]), new Quaternion { x = f[3], y = f[4], z = f[5], w = f[6] });
            copy.SetActive(true);
            NetworkObject target = copy.GetComponent<NetworkObject>();
            target.Spawned(this, id, owner);
            SpawnManager.SpawnedObjects[id] = target;
        }

        void Invoke(BinaryReader r)
        {
            string type = r.ReadString(), method = r.ReadString();
            object[] args = new object[r.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
            {
                bool array = r.ReadBoolean();
                int[] values = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
                args[i] = array ? values : values[0];
            }
            NetworkBehaviour target = FindObjectsOfType<NetworkBehaviour>().FirstOrDefault(b => b.GetType().FullName == type);
            if (target != null) target.Execute(method, args);
        }

        void Disconnect(ulong peer)
        {
            if (IsServer)
            {
                links.Remove(peer);
                clientIds.Remove(peer);
                clients.Remove(peer);
                OnClientDisconnectCallback?.Invoke(peer);
                return;
            }
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            Stop();
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        // Serialized, so instances made from a registered prefab know which prefab peers must make.
        internal string prefabName;
        [NonSerialized] ulong objectId, ownerId;
        [NonSerialized] bool spawned;
        [NonSerialized] NetworkManager manager;

        public ulong NetworkObjectId => objectId;
        public bool IsSpawned => spawned;
        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public ulong OwnerClientId => ownerId;
        /// <summary>
        /// Only stored in this stub. When a client disconnects, the server here despawns none of
        /// that client's objects. Netcode destroys the objects a leaving client owns unless this
        /// flag is set.
        /// </summary>
        public bool DontDestroyWithOwner { get; set; }
        /// <summary>
        /// Only stored in this stub: nothing here sends parent changes to peers, unlike Netcode,
        /// which syncs parenting while this is true.
        /// </summary>
        public bool AutoObjectParentSync { get; set; } = true;

        /// <summary>
        /// destroyWithScene is ignored in this stub, and the spawn always goes through
        /// NetworkManager.Singleton.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);
        public void Despawn(bool destroy = true) => NetworkManager.Despawn(this, destroy);

        /// <summary>Host side: the server hands the object to a client; a scene object not spawned takes it locally.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            ownerId = newOwnerClientId;
            NetworkManager?.ChangeOwner(this);
        }

        internal void Spawned(NetworkManager by, ulong id, ulong ownerId)
        {
            manager = by;
            objectId = id;
            this.ownerId = ownerId;
            spawned = true;
        }

        internal void Unspawn() => spawned = false;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal enum __RpcExecStage { None = 0, Server = 1, Client = 2 }
        [NonSerialized] internal __RpcExecStage __rpc_exec_stage;

        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// A ClientRpc called on the server goes to every client, the host's own included, and runs
        /// there in the receive stage; true tells the caller to return without running the body.
        /// </summary>
        internal bool SendClientRpc(string method, params object[] args)
        {
            if (__rpc_exec_stage == __RpcExecStage.Client) return false;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || !manager.IsListening) return true;
            manager.SendRpc(GetType().FullName, method, args);
            Execute(method, args);
            return true;
        }

        internal void Execute(string method, object[] args)
        {
            __rpc_exec_stage = __RpcExecStage.Client;
            try
            {
                GetType().GetMethod(method).Invoke(this, args);
            }
            finally
            {
                __rpc_exec_stage = __RpcExecStage.None;
            }
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        /// <summary>Host side: every named message this peer receives, with its sender and exact bytes.</summary>
        public event Action<string, ulong, byte[]> NamedMessageReceived;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// networkDelivery is ignored in this stub: every message reaches the peer's inbox in send
        /// order and is read on its next receive, whatever delivery is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.SendNamed(clientId, messageName, messageStream.ToArray());
        }

        /// <summary>Host side: hands a message to its handler as if it had arrived from sender.</summary>
        public void ReceiveNamedMessage(string name, ulong sender, byte[] payload)
        {
            NamedMessageReceived?.Invoke(name, sender, payload);
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        // A class, so a copy of the writer writes into the same bytes.
        readonly Buffer buffer;

        /// <summary>
        /// The allocator is ignored in this stub, which writes into a managed array. A maxSize
        /// below size, such as the default -1, leaves the capacity at size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { data = new byte[size], capacity = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (buffer.length + size > buffer.capacity) throw new OverflowException("Writing past the end of the buffer.");
            if (buffer.length + size > buffer.data.Length) Array.Resize(ref buffer.data, buffer.capacity);
            MemoryMarshal.Write(buffer.data.AsSpan(buffer.length), in value);
            buffer.length += size;
        }

        /// <summary>
        /// Does nothing in this stub, since the bytes are managed. The Netcode writer frees its
        /// native memory here.
        /// </summary>
        public void Dispose() { }

        internal byte[] ToArray() => buffer.data.AsSpan(0, buffer.length).ToArray();

        sealed class Buffer
        {
            internal byte[] data;
            internal int length, capacity;
        }
    }

    public struct FastBufferReader
    {
        readonly byte[] data;
        int position;

        internal FastBufferReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        public int Length => data.Length;
        public int Position => position;

        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += size;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
