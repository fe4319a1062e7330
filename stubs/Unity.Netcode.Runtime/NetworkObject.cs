// Stand-in for Unity Netcode for GameObjects 1.x (Unity.Netcode.Runtime): NetworkObject and
// NetworkBehaviour with NGO's internal RPC stage field, which the game's RPC bodies read.
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }

        public ulong OwnerClientId { get; internal set; }

        public bool IsSpawned { get; private set; }

        /// <summary>When set, the object is written as a root, whatever its transform parent.</summary>
        public bool AlwaysReplicateAsRoot { get; set; }

        public void Spawn()
        {
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObjectId = manager.NextNetworkObjectId++;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn()
        {
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }

        /// <summary>
        /// Writes this object for a client's scene synchronization: the id of the parent's
        /// NetworkObject is carried unless the object replicates as a root.
        /// </summary>
        internal SceneObject GetMessageSceneObject(ulong targetClientId)
        {
            var sceneObject = new SceneObject { NetworkObjectId = NetworkObjectId };
            NetworkObject parent = AlwaysReplicateAsRoot || transform.parent is null
                ? null
                : transform.parent.GetComponent<NetworkObject>();
            if (parent != null)
            {
                sceneObject.HasParent = true;
                sceneObject.ParentObjectId = parent.NetworkObjectId;
            }
            return sceneObject;
        }

        public struct SceneObject
        {
            public ulong NetworkObjectId;
            public bool HasParent;
            public ulong ParentObjectId;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>None while an RPC call only sends; Server or Client while its body runs on the receiving peer.</summary>
        internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public bool IsOwner => NetworkObject != null && NetworkManager != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        internal enum __RpcExecStage
        {
            None = 0,
            Server = 1,
            Client = 2
        }
    }
}
