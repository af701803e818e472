using Mirror;
using TMPro;
using UnityEngine;

public class ChairCourseID : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
