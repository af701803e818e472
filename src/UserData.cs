/*
 * Keeps the signed-in user's name, email, admin flag and web token for the other scripts. The
 * server tells each client its connection id through SendConnID; when the client's name is set,
 * the server learns it under the sending connection's id, keeps it, and has MyNetworkManager
 * rename the connection's record. SendSignIn tells the server the user id and admin flag the
 * connection signed in with, which the server's commands read through GetSignedInUserId and
 * GetSignedInAdmin. RemoveName drops an id's records when its connection goes.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class UserData : NetworkBehaviour
{
    [SerializeField] private MyNetworkManager networkManagerScript;
    private string userName = "";
    private string userEmail = "";
    private string isAdmin = "";
    private string webToken = "";
    // Server-side: the user name, user id and admin flag of each connection id.
    private readonly Dictionary<int, string> userNames = new Dictionary<int, string>();
    private readonly Dictionary<int, int> userIds = new Dictionary<int, int>();
    private readonly Dictionary<int, string> admins = new Dictionary<int, string>();

    public void setUserName(string name)
    {
        userName = name;
        CmdSetUserName(name);
    }

    public string getUserName()
    {
        return userName;
    }

    public void setUserEmail(string email)
    {
        userEmail = email;
    }

    public string getUserEmail()
    {
        return userEmail;
    }

    public void SetAdmin(string admin)
    {
        isAdmin = admin;
    }

    public string GetAdmin()
    {
        return isAdmin;
    }

    public void setWebToken(string token)
    {
        webToken = token;
    }

    public string getWebToken()
    {
        return webToken;
    }

    public void SendConnID(NetworkConnectionToClient conn, int id)
    {
        TargetSetConnID(conn, id);
    }

    [TargetRpc]
    private void TargetSetConnID(NetworkConnection target, int id)
    {
        Debug.Log("connection id received: " + id);
    }

    [Command(requiresAuthority = false)]
    private void CmdSetUserName(string name, NetworkConnectionToClient sender = null)
    {
        userNames[sender.connectionId] = name;
        networkManagerScript.UpdateUserUsername(sender.connectionId, name);
    }

    public void SendSignIn(int userId)
    {
        CmdSetSignIn(userId, isAdmin);
    }

    [Command(requiresAuthority = false)]
    private void CmdSetSignIn(int userId, string admin, NetworkConnectionToClient sender = null)
    {
        userIds[sender.connectionId] = userId;
        admins[sender.connectionId] = admin;
    }

    // Server-side: what the connection signed in with; 0 and "" before it signs in.
    public int GetSignedInUserId(NetworkConnectionToClient conn)
    {
        return userIds.GetValueOrDefault(conn.connectionId);
    }

    public string GetSignedInAdmin(NetworkConnectionToClient conn)
    {
        return admins.GetValueOrDefault(conn.connectionId, "");
    }

    public void RemoveName(int id)
    {
        userNames.Remove(id);
        userIds.Remove(id);
        admins.Remove(id);
        Debug.Log("removed the name of connection " + id);
    }
}
