/*
 * Runs the server side of the classroom session on top of Mirror's NetworkManager, keeping a list
 * of ConnectedUser records with one entry per client connection. OnServerConnect adds a record
 * with a placeholder name, UpdateUserUsername later replaces that name, and the list is emptied
 * whenever the server starts or stops. When a client asks for a player, a named player object is
 * spawned and its connection id is sent through UserData. On disconnect, the connection's record
 * goes and UserData is told to drop that id's name. GetConnectedUsers and PrintConnectedUsers
 * read the list for other code and for logs.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Collections.Concurrent;

public class MyNetworkManager : NetworkManager
{
    /// <summary>
    /// Server-only state, kept in connection order; entries are matched by connection id, and
    /// UpdateUserUsername changes only the first entry with a given id.
    /// </summary>
    List<ConnectedUser> ConnectedUsers = new List<ConnectedUser>();
    int ConnID;
    [SerializeField] private GetConnData connDataScript;
    [SerializeField] private UserData userDataScript;


    public override void Awake()
    {
        ApplyPlatformDefaults();
        base.Awake();
    }
    /// <summary>
    /// Sets the address clients connect to and stops headless builds from starting a server or
    /// client by themselves.
    /// </summary>
    void ApplyPlatformDefaults()
    {
        networkAddress = "campus-learning.example";
        headlessStartMode = HeadlessStartOptions.DoNotAutoStart;
    }

public override void OnStartServer()
    {
        
        Debug.Log("server has started friend");
        // Clearing before the base start drops records left over from an earlier server run in the
        // same process.
        ConnectedUsers.Clear();
        base.OnStartServer();
    }

    public override void OnStopServer()
    {
        Debug.Log("server has stopped Alex");
        ConnectedUsers.Clear();
        base.OnStopServer();
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // Replaces Mirror's default player creation without calling base, naming the object
        // Player_<id>, for example Player_4 for connection 4.
        GameObject player = Instantiate(playerPrefab);
        player.name = $"Player_{conn.connectionId}";

        NetworkServer.AddPlayerForConnection(conn, player);
        // Runs after AddPlayerForConnection, so the connection already owns its player object when
        // its id is sent.
        userDataScript.SendConnID(conn, conn.connectionId);
    }

    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        Debug.Log("server has been connected to fam");
        base.OnServerConnect(conn);
        Debug.Log(Mirror.NetworkServer.connections.Values.Count);
        Debug.Log("conection ID: " + conn.connectionId);
        
        // Every new connection gets a record before any name is known: connection 7 starts as
        // User_7 until UpdateUserUsername renames it.
        ConnectedUsers.Add(new ConnectedUser(conn.connectionId, $"User_{conn.connectionId}", conn)); // Placeholder username

        foreach (GameObject go in spawnPrefabs)
        {
            Debug.Log(go.name);
        }
    }
    public void PrintConnectedUsers()
    {
        Debug.Log("=== Connected Users ===");
        if (ConnectedUsers.Count == 0)
        {
            Debug.Log("No users connected");
            return;
        }

        // Numbers the users from 1 for display, so index 0 prints as User 1.
        for (int i = 0; i < ConnectedUsers.Count; i++)
        {
            ConnectedUser user = ConnectedUsers[i];
            Debug.Log($"User {i + 1}: {user.Username} (Connection ID: {user.ConnectionId})");
        }
        Debug.Log($"Total connected users: {ConnectedUsers.Count}");
    }
    /// <summary>
    /// Returns the names in connection order in a new list, so callers cannot reorder or edit
    /// ConnectedUsers through it.
    /// </summary>
    public UserNameList GetConnectedUsers()
    {
        List <string> usernames = new List<string>();
        for (int i = 0; i < ConnectedUsers.Count; i++)
        {
            usernames.Add(ConnectedUsers[i].Username);
        }
        return new UserNameList(usernames);
    }
    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // The record and UserData's name go while the connection is still open; base then does
        // Mirror's default cleanup, which destroys the connection's player object.
        ConnectedUsers.RemoveAll(u => u.ConnectionId == conn.connectionId);
        userDataScript.RemoveName(conn.connectionId);
        base.OnServerDisconnect(conn);
    }
    /// <summary>
    /// Looks the user up by connection id. An unknown id changes nothing and only logs a warning,
    /// while a match also prints the whole list.
    /// </summary>
    public void UpdateUserUsername(int connectionId, string newUsername)
    {
        // Find the user in the connected users list
        ConnectedUser userToUpdate = ConnectedUsers.Find(u => u.ConnectionId == connectionId);
        
        if (userToUpdate != null)
        {
            string oldUsername = userToUpdate.Username;
            userToUpdate.Username = newUsername;
            Debug.Log($"Updated username for connection {connectionId} from '{oldUsername}' to '{newUsername}'");
            
            // Optional: Print updated list to verify
            PrintConnectedUsers();
        }
        else
        {
            Debug.LogWarning($"Could not find user with connection ID {connectionId} to update username");
        }
    }

    public int GetConnID()
    {
        return ConnID;
    }

}

/// <summary>
/// Mutable, so a username can be replaced in place; the connection reference ties each record to
/// its live Mirror connection.
/// </summary>
public class ConnectedUser
{
    public int ConnectionId { get; set; }
    public string Username { get; set; }
    public NetworkConnectionToClient Connection { get; set; }

    public ConnectedUser(int connId, string username, NetworkConnectionToClient conn)
    {
        ConnectionId = connId;
        Username = username;
        Connection = conn;
    }
}
public class UserNameList
{
    public List<string> uNames = new List<string>();

    public UserNameList(List<string> names)
    {
        // Stores the caller's list itself rather than a copy, replacing the empty list from the
        // field initializer.
        this.uNames = names;
    }
}
