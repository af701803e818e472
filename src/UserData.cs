/*
 * Keeps the signed-in user's name, email, admin flag and web token for the other scripts. The
 * server tells each client its connection id through SendConnID; when the client's name is set,
 * the server learns it under that id, keeps it, and has MyNetworkManager rename the connection's
 * record. RemoveName drops an id's name when its connection goes.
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
    private int connID;
    // Server-side: the user name of each connection id.
    private readonly Dictionary<int, string> userNames = new Dictionary<int, string>();

    public void setUserName(string name)
    {
        userName = name;
        CmdSetUserName(connID, name);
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
        connID = id;
        Debug.Log("connection id received: " + id);
    }

    [Command(requiresAuthority = false)]
    private void CmdSetUserName(int id, string name)
    {
        userNames[id] = name;
        networkManagerScript.UpdateUserUsername(id, name);
    }

    public void RemoveName(int id)
    {
        userNames.Remove(id);
        Debug.Log("removed the name of connection " + id);
    }
}
