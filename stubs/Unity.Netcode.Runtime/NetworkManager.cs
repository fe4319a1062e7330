// Stand-in for Unity Netcode for GameObjects 1.x (Unity.Netcode.Runtime): one peer per process, the
// host or a client, with spawned objects, connected client ids, named messages carried by
// StandInTransport, and the host's scene synchronization of a joining client.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        internal ulong NextNetworkObjectId = 1;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }

        /// <summary>On a client, the id the server gave it; a stand-in scene sets it before StartClient.</summary>
        public ulong LocalClientId { get; set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; private set; }

        public NetworkSceneManager SceneManager { get; private set; }

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            SceneManager = new NetworkSceneManager(this);
        }

        public bool StartHost()
        {
            IsServer = true;
            LocalClientId = ServerClientId;
            _connectedClientsIds.Add(ServerClientId);
            return true;
        }

        public bool StartClient() => true;

        internal void OnClientConnected(ulong clientId) => _connectedClientsIds.Add(clientId);

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkSceneManager
    {
        private readonly NetworkManager _networkManager;

        internal NetworkSceneManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// The host's scene synchronization of a joining client: every spawned object is written
        /// for that client, in spawn order, and the written values are what the client receives.
        /// </summary>
        public List<NetworkObject.SceneObject> SynchronizeNetworkObjects(ulong clientId) =>
            _networkManager.SpawnManager.SpawnedObjects.Values
                .OrderBy(o => o.NetworkObjectId)
                .Select(o => o.GetMessageSceneObject(clientId))
                .ToList();
    }

    public enum NetworkDelivery
    {
        ReliableSequenced,
        ReliableFragmentedSequenced
    }
}
