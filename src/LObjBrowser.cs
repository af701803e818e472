/*
 * Hides its own game object whenever exitObj is called.
 */
using UnityEngine;

public class LObjBrowser : MonoBehaviour
{
    public void exitObj()
    {
        this.gameObject.SetActive(false);
    }
}
