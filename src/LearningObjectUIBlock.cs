/*
 * The block that a tutor reply with a link adds to the conversation: it shows the learning
 * object's title, and a click opens the learning-object browser and loads the link in its web view.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Vuplex.WebView;

public class LearningObjectUIBlock : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private TMP_Text titleText;
    private string link;
    private GameObject parentLOUI;

    public void setTextData(string title, string linkUrl)
    {
        titleText.text = title;
        link = linkUrl;
    }

    public void setParentLOUI(GameObject obj)
    {
        parentLOUI = obj;
    }

    public async void OnPointerClick(PointerEventData eventData)
    {
        if (parentLOUI == null)
        {
            Debug.LogError("LearningObjectUIBlock: the learning-object browser is not set.");
            return;
        }

        parentLOUI.SetActive(true);
        CanvasWebViewPrefab webViewPrefab = parentLOUI.GetComponentInChildren<CanvasWebViewPrefab>();
        await webViewPrefab.WaitUntilInitialized();
        webViewPrefab.WebView.LoadUrl(link);
        Debug.Log("Loading learning object: " + link);
    }
}
