/*
 * On a pointer click, runs a JavaScript snippet in the browser that logs the page's focused
 * element, its tag, focus state and value to the page console. Start takes the browser client from
 * the assigned client manager, so uwbClientManager must be set before Start runs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using VoltstroStudios.UnityWebBrowser.Core;

public class CaretActivation : MonoBehaviour, IPointerClickHandler
{
    public WebBrowserClient webBrowserClient;
    
    public BaseUwbClientManager uwbClientManager;

    // Start is called before the first frame update
    void Start()
    {
        webBrowserClient = uwbClientManager.browserClient;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OnPointerClick(PointerEventData eventData){
        string jsCode = @"
        (function() {
            const element = document.activeElement;
            console.log('Element type:', element.tagName);
            console.log('Is focused:', document.activeElement === element);
            console.log('is focused via has focus:', element.hasFocus());
            console.log('Element value:', element.value);
            
            if (element.tagName === 'TEXTAREA') {
                console.log('Textarea value:', element.value);
            }
        })();
        ";
        webBrowserClient.ExecuteJs(jsCode);
    }
}
