// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage
        {
            None,
            Server,
            Execute
        }

        protected __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        private bool _initialized;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        protected virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter
        {
        }

        protected virtual void __initializeVariables()
        {
        }

        protected virtual void __initializeRpcs()
        {
        }

        protected internal virtual string __getTypeName()
        {
            return nameof(NetworkBehaviour);
        }

        internal void InternalOnNetworkSpawn()
        {
            if (!_initialized)
            {
                _initialized = true;
                __initializeVariables();
                __initializeRpcs();
            }
            OnNetworkSpawn();
        }

        internal int WriteSynchronize(FastBufferWriter writer)
        {
            int start = writer.Length;
            var serializer = new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer));
            OnSynchronize(ref serializer);
            return writer.Length - start;
        }

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            return new FastBufferWriter(1024, Allocator.Temp);
        }

        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening) return;
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = manager.TakeServerRpcSender() } } };
            manager.Deliver(this, rpcMethodId, bufferWriter, rpcParams);
        }

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            return new FastBufferWriter(1024, Allocator.Temp);
        }

        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening) return;
            IEnumerable<ulong> targets = clientRpcParams.Send.TargetClientIds ?? new List<ulong>(manager.ConnectedClientsIds);
            foreach (ulong clientId in targets)
            {
                // Only the local client runs the RPC here, and every other target just gets a
                // console line giving the size, whereas real Netcode sends the message to each
                // target client.
                if (clientId == manager.LocalClientId)
                    manager.Deliver(this, rpcMethodId, bufferWriter, default);
                else
                    Console.WriteLine($"[net] rpc {rpcMethodId} to client {clientId}: {bufferWriter.Length} bytes");
            }
        }
    }
}
