using Mirror;
using UnityEngine;

public class GetConnData : NetworkBehaviour
{
    int ConnID;
    [SerializeField] private MyNetworkManager myNetManScript;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public int GetConnectionID() {
        return gameObject.GetComponent<NetworkIdentity>().connectionToClient.connectionId;
    }
}
