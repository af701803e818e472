using UnityEngine;
using Vuplex.WebView;

public class Navigation : MonoBehaviour
{
    /*
    * This script is responsible for navigating the webview
    */
    
    public CanvasWebViewPrefab webViewPrefab_1;
    public CanvasWebViewPrefab webViewPrefab_2;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void goBack()
    {
        webViewPrefab_1.WebView.GoBack();
    }

    public void goForward()
    {
        webViewPrefab_1.WebView.GoForward();
    }
    public void goBack_2()
    {
        webViewPrefab_2.WebView.GoBack();
    }

    public void goForward_2()
    {
        webViewPrefab_2.WebView.GoForward();
    }
}
