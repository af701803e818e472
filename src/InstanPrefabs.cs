/*
 * Exposes the inspector-set prefab through a static field filled at Start; switchObj returns null
 * before that runs.
 */
using UnityEngine;

public class InstanPrefabs : MonoBehaviour
{
    public GameObject preCube;
    public static GameObject postCube; 

    // Start is called before the first frame update
    void Start()
    {
        postCube = preCube;
    }

    public static GameObject switchObj()
    {
        return postCube;
    }
}
