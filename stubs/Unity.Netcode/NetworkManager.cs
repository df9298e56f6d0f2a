// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkTime
    {
        public NetworkTime(double time)
        {
            Time = time;
        }

        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextNetworkObjectId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

        public static Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new Dictionary<uint, RpcReceiveHandler>();

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        private readonly Dictionary<uint, GameObject> _networkPrefabs = new Dictionary<uint, GameObject>();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null) throw new ArgumentException($"Prefab {prefab.name} has no NetworkObject component");
            if (_networkPrefabs.TryGetValue(networkObject.PrefabHash, out GameObject existing) && existing != prefab)
            {
                Debug.LogWarning($"[net] prefab {prefab.name}: GlobalObjectIdHash {networkObject.PrefabHash} is already registered to {existing.name}");
                return;
            }
            _networkPrefabs[networkObject.PrefabHash] = prefab;
        }

        // host side
        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            SpawnManager = new NetworkSpawnManager();
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = 0;
            _connectedClientsIds.Clear();
            _connectedClientsIds.Add(0);
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        // host side
        public void ConnectClient(ulong id)
        {
            if (!IsServer || _connectedClientsIds.Contains(id)) return;
            _connectedClientsIds.Add(id);
            // A joining client receives nothing here: each behaviour's OnSynchronize output is
            // written only so its bytes can be counted for the log, whereas real Netcode sends the
            // spawned objects and their synchronization data to the new client.
            foreach (NetworkObject networkObject in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                foreach (NetworkBehaviour behaviour in networkObject.ChildNetworkBehaviours())
                {
                    var writer = new FastBufferWriter(1024, Allocator.Temp);
                    int bytes = behaviour.WriteSynchronize(writer);
                    Console.WriteLine($"[net] sync {behaviour.GetType().Name} to client {id}: {bytes} bytes");
                }
            }
            OnClientConnectedCallback?.Invoke(id);
        }

        // host side
        public void DisconnectClient(ulong id)
        {
            if (!IsServer || id == LocalClientId || !_connectedClientsIds.Contains(id)) return;
            OnClientDisconnectCallback?.Invoke(id);
            _connectedClientsIds.Remove(id);
        }

        // host side
        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (NetworkObject networkObject in SpawnManager.SpawnedObjects.Values.ToArray())
            {
                if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(false);
            }
            SpawnManager.SpawnedObjects.Clear();
            IsServer = IsHost = IsClient = IsListening = false;
            _connectedClientsIds.Clear();
            if (Singleton == this) Singleton = null;
        }

        private ulong? _serverRpcSender;

        // host side: the first ServerRpc that send sends arrives as sent by that client, as its own request would
        public void SendAsClient(ulong clientId, Action send)
        {
            if (!_connectedClientsIds.Contains(clientId)) throw new ArgumentException($"client {clientId} is not connected");
            _serverRpcSender = clientId;
            try { send(); }
            finally { _serverRpcSender = null; }
        }

        internal ulong TakeServerRpcSender()
        {
            ulong sender = _serverRpcSender ?? LocalClientId;
            _serverRpcSender = null;
            return sender;
        }

        internal void Deliver(NetworkBehaviour target, uint rpcMethodId, FastBufferWriter writer, __RpcParams rpcParams)
        {
            if (!__rpc_func_table.TryGetValue(rpcMethodId, out RpcReceiveHandler handler) || handler == null)
            {
                Console.WriteLine($"[net] warning: no handler registered for rpc {rpcMethodId} ({target.GetType().Name}), message dropped");
                return;
            }
            try
            {
                handler(target, new FastBufferReader(writer, Allocator.Temp), rpcParams);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
