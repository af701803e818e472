// Stand-in for the Mirror networking library in host mode, in one process: the host's own client
// on connection 0 and further in-process connections for players who join. A [Command] runs on the
// server at once, its sender filled in by stubs/Weaver; a [TargetRpc] runs at once on the target's
// client, which in this process is the host's own.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }

    public class NetworkConnection
    {
        public int connectionId { get; }
        public NetworkIdentity identity { get; internal set; }
        public NetworkConnection(int connectionId) { this.connectionId = connectionId; }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int connectionId) : base(connectionId) { }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public bool isLocalPlayer => connectionToClient != null && connectionToClient == NetworkServer.localConnection;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer => GetComponent<NetworkIdentity>()?.isLocalPlayer == true;
    }

    // Called by the woven scripts.
    public static class Weaved
    {
        public static NetworkConnectionToClient CommandSender() => NetworkClient.active ? NetworkServer.localConnection : null;
        public static bool IsOnThisClient(NetworkConnection target) => target != null && target == NetworkServer.localConnection;
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.connectionToClient = conn;
            conn.identity = identity;
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) UnityEngine.Object.Destroy(conn.identity.gameObject);
            conn.identity = null;
        }
    }

    public enum HeadlessStartOptions { DoNotAutoStart, AutoStartServer, AutoStartClient }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        public string networkAddress = "localhost";
        public HeadlessStartOptions headlessStartMode;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        private int nextConnectionId = 1;

        public virtual void Awake() => singleton = this;

        public void StartHost()
        {
            NetworkServer.active = true;
            OnStartServer();
            NetworkClient.active = true;
            Connect(new NetworkConnectionToClient(0));
        }

        // The server's side of a player who joins from another client.
        public NetworkConnectionToClient ConnectRemoteClient() => Connect(new NetworkConnectionToClient(nextConnectionId++));

        private NetworkConnectionToClient Connect(NetworkConnectionToClient conn)
        {
            if (conn.connectionId == 0) NetworkServer.localConnection = conn;
            NetworkServer.connections[conn.connectionId] = conn;
            OnServerConnect(conn);
            OnServerAddPlayer(conn);
            return conn;
        }

        public void DisconnectClient(int connectionId)
        {
            if (!NetworkServer.connections.Remove(connectionId, out NetworkConnectionToClient conn)) return;
            if (conn == NetworkServer.localConnection)
            {
                OnClientDisconnect();
                NetworkClient.active = false;
            }
            OnServerDisconnect(conn);
        }

        public void StopHost()
        {
            DisconnectClient(0);
            OnStopServer();
            foreach (int connectionId in new List<int>(NetworkServer.connections.Keys)) DisconnectClient(connectionId);
            NetworkServer.active = false;
            NetworkServer.localConnection = null;
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnClientDisconnect() { }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
    }
}
