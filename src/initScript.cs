using Vuplex.WebView;
using UnityEngine;

public class initScript : MonoBehaviour
{
    public WebViewPrefab webViewPrefab;
    
    public DownloadFiles downloadFilesScript;
    
    public bool prefab1;
    // Start is called before the first frame update
    void Start()
    {
        if(prefab1)
            downloadFilesScript.InitPrefab1();
        else
            downloadFilesScript.InitPrefab2();
    }
}
