// Stand-in for Unity Netcode: one network manager in this process, as the host or as a client,
// network objects with ids, RPC stages, and named messages that go over a stand-in wire which the
// host's part reads (Sent) and writes (Deliver).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public readonly struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) { Time = time; }
    }
    public sealed record WireMessage(string Name, ulong Sender, ulong Target, byte[] Payload);

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        readonly List<ulong> connected = new();
        internal readonly Dictionary<ulong, NetworkObject> spawned = new();
        internal ulong nextObjectId = 1;
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        /// <summary>
        /// Always false here; Netcode reports true while a shutdown is under way.
        /// </summary>
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public NetworkTime ServerTime => new(UnityEngine.Time.timeAsDouble);
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public readonly List<GameObject> NetworkPrefabs = new();

        void Awake() => Singleton = this;
        public void AddNetworkPrefab(GameObject prefab) { if (!NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab); }
        public bool StartHost() => Start(true, ServerClientId);
        public bool StartClient(ulong localClientId) => Start(false, localClientId);
        bool Start(bool host, ulong localId)
        {
            IsServer = host; IsClient = IsListening = true; LocalClientId = localId;
            CustomMessagingManager = new CustomMessagingManager(this);
            connected.Clear(); connected.Add(localId);
            return true;
        }
        /// <summary>Host side: another client joins the session.</summary>
        public void ConnectClient(ulong clientId) { if (!connected.Contains(clientId)) connected.Add(clientId); }
        public void Shutdown()
        {
            foreach (var o in spawned.Values.ToArray()) o.Despawn(true);
            IsListening = IsServer = IsClient = false; connected.Clear();
        }
        /// <summary>Client side: the host's spawn of an object arrives, so the local copy gets the host's id.</summary>
        public NetworkObject SpawnFromHost(GameObject prefab, ulong networkObjectId, Vector3 position, Quaternion rotation, ulong owner = ServerClientId)
        {
            var copy = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            copy.Register(this, networkObjectId, owner);
            return copy;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>The wire: every named message this peer sent, in order.</summary>
        public readonly List<WireMessage> Sent = new();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// Only records the message in Sent and ignores the delivery mode; Netcode sends it through
        /// the transport to the target client.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add(new WireMessage(name, manager.LocalClientId, clientId, writer.ToArray()));
        /// <summary>A message from another peer arrives; false when nobody listens on that name.</summary>
        public bool Deliver(ulong sender, string name, byte[] payload)
        {
            if (!manager.IsListening || !handlers.TryGetValue(name, out var handler)) return false;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            handler(sender, reader);
            return true;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position;
        /// <summary>
        /// The allocator and maxSize are ignored, so the buffer never grows past size; in Netcode a
        /// writer may grow up to maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new byte[size]; }
        public int Length => position;
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            var bytes = oneByteChars ? Encoding.Latin1.GetBytes(value) : Encoding.Unicode.GetBytes(value);
            if (position + 4 + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            BitConverter.TryWriteBytes(buffer.AsSpan(position), value.Length);
            bytes.CopyTo(buffer, position + 4);
            position += 4 + bytes.Length;
        }
        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        /// <summary>
        /// Frees nothing here; in Netcode, Dispose releases the writer's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        int position;
        public FastBufferReader(byte[] buffer, Allocator allocator) { this.buffer = buffer; }
        public int Length => buffer.Length;
        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            if (position + 4 > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            int chars = BitConverter.ToInt32(buffer, position), bytes = chars * (oneByteChars ? 1 : 2);
            if (chars < 0 || position + 4 + bytes > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = oneByteChars ? Encoding.Latin1.GetString(buffer, position + 4, bytes) : Encoding.Unicode.GetString(buffer, position + 4, bytes);
            position += 4 + bytes;
        }
        public void Dispose() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        NetworkManager manager;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool AutoObjectParentSync = true;
        internal void Register(NetworkManager network, ulong id, ulong owner)
        {
            manager = network; NetworkObjectId = id; OwnerClientId = owner; IsSpawned = true;
            network.spawned[id] = this;
        }
        public void Spawn(bool destroyWithScene = false)
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            Register(network, network.nextObjectId++, NetworkManager.ServerClientId);
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false; manager.spawned.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        /// <summary>
        /// Any peer may change ownership here, with no check; Netcode throws NotServerException
        /// when a client calls it.
        /// </summary>
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;
        internal override void OnCloned() { IsSpawned = false; NetworkObjectId = 0; manager = null; }
        void OnDestroy() { if (IsSpawned) { IsSpawned = false; manager.spawned.Remove(NetworkObjectId); } }
    }

    public enum __RpcExecStage { None, Send, Execute }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkManager != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnDestroy() { }
        /// <summary>Sends a server RPC: on the host its server body runs at once in the Execute stage.</summary>
        internal void SendServerRpc(Action rpc)
        {
            __rpc_exec_stage = __RpcExecStage.Send;
            // On a client the call is dropped rather than sent to the host, so the server body
            // never runs there.
            if (NetworkManager == null || !NetworkManager.IsServer) { __rpc_exec_stage = __RpcExecStage.None; return; }
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { rpc(); } finally { __rpc_exec_stage = __RpcExecStage.None; }
        }
    }
}
