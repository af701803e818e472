/*
 * Loads a login page into a web view and turns each message the page posts into a login. Start
 * waits for the web view, subscribes, then loads testlogin.html from StreamingAssets. The handler
 * hands the message's username and password to UserLogin and triggers its login.
 */
using System;
using System.IO;
using Vuplex.WebView;
using UnityEngine;
using Newtonsoft.Json.Linq;

public class RecieveWebMessage : MonoBehaviour
{
    private string LoginHtmlPage = @"
";
    // Serialized field for the WebViewPrefab
    [SerializeField]
    private CanvasWebViewPrefab webViewPrefab;
    
    //userloginscript to pass message to
    [SerializeField]
    private UserLogin userloginscript;

    async void Start()
    {
        if (webViewPrefab == null)
        {
            Debug.LogError("RecieveWebMessage: webViewPrefab is not assigned.");
            return;
        }
        await webViewPrefab.WaitUntilInitialized();
        // Subscribing before loading the page means messages sent as soon as it loads are not
        // missed.
        webViewPrefab.WebView.MessageEmitted += HandlePageMessage;
        string htmlPath = Path.Combine(Application.streamingAssetsPath, "testlogin.html");
        if(!File.Exists(htmlPath))
        {
            Debug.LogError("RecieveWebMessage: testpostmsg.html was not found at " + htmlPath);
            return;
        }
        string html = File.ReadAllText(htmlPath);
        webViewPrefab.WebView.LoadHtml(html);
        
    }

    private void HandlePageMessage(object sender, EventArgs<string> eventArgs)
    {
        string message = eventArgs.Value;
        Debug.Log("Message received from page");
        // The message must be a JSON object with username and password; other text makes
        // JObject.Parse throw, and a missing key gives null, which throws on ToString.
        JObject json = JObject.Parse(message);
        string username = json["username"].ToString();
        string password = json["password"].ToString();
        
        userloginscript.setPasword(password);
        userloginscript.setUsername(username);

        userloginscript.OnLoginButtonClicked();
    }

    void OnDestroy()
    {
        if (webViewPrefab != null && webViewPrefab.WebView != null)
        {
            webViewPrefab.WebView.MessageEmitted -= HandlePageMessage;
        }
    }
}
