// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>
        /// Nothing in this stub sets the hash, so every prefab keeps 0, and each further prefab
        /// added to NetworkManager only draws a warning; in Unity the editor gives each prefab its
        /// own value.
        /// </summary>
        private uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool SceneMigrationSynchronization = true;
        public bool DestroyWithScene;

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        internal uint PrefabHash => GlobalObjectIdHash;

        internal List<NetworkBehaviour> ChildNetworkBehaviours()
        {
            var result = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject == this) result.Add(behaviour);
            }
            return result;
        }

        public void Spawn() => SpawnWithOwnership(0);

        public void SpawnWithOwnership(ulong clientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("no session runs: start the host first");
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned");
            OwnerClientId = clientId;
            NetworkObjectId = manager.SpawnManager.NextNetworkObjectId++;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            // Spawning runs each behaviour's spawn setup locally and sends nothing to clients,
            // unlike real Netcode, which announces the new object to connected clients.
            foreach (NetworkBehaviour behaviour in ChildNetworkBehaviours()) behaviour.InternalOnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned");
            InternalDespawn();
            if (destroy) Destroy(gameObject);
        }

        private void InternalDespawn()
        {
            foreach (NetworkBehaviour behaviour in ChildNetworkBehaviours()) behaviour.OnNetworkDespawn();
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject registered) && ReferenceEquals(registered, this))
                manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }

        /// <summary>
        /// Any caller may change the owner here, with no ownership callbacks, while real Netcode
        /// lets only the server do it.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned");
            OwnerClientId = newOwnerClientId;
        }

        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            if (!IsSpawned) return false;
            transform.SetParent(parent, worldPositionStays);
            return true;
        }

        private void OnDestroy()
        {
            if (IsSpawned) InternalDespawn();
        }
    }

    public struct NetworkObjectReference : INetworkSerializable
    {
        private ulong _networkObjectId;

        public ulong NetworkObjectId => _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException($"{networkObject.name} is not spawned");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager manager = networkManager ?? NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(_networkObjectId, out NetworkObject found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref _networkObjectId);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
