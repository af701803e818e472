/*
 * Lists the files in the download folder under persistentDataPath as buttons and opens a clicked
 * file in a web view through a file URL. Start rebuilds the list once, and AddFileToPanel also
 * adds single entries as DownloadFiles finishes downloads.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Vuplex.WebView;

public class FileViewer : MonoBehaviour
{
    public GameObject fileViewerContent;
    
    public GameObject fileScrollPanel;
    
    public GameObject filenamePrefab;
    
    private string downloadPath;
    
    public CanvasWebViewPrefab webViewPrefab;
    
    // Start is called before the first frame update
    void Start()
    {
        downloadPath = Path.Combine(Application.persistentDataPath, "TALDEVIO_Files");
        
        Debug.Log("Download path: " + downloadPath);
        DisplayDownloadedFiles();
    }

    public void DisplayDownloadedFiles()
    {
        // Clear existing children
        foreach (Transform child in fileScrollPanel.transform)
        {
            // Destroy takes effect at the end of the frame, so the old buttons still exist while
            // the new ones are added below.
            Destroy(child.gameObject);
        }

        if (!Directory.Exists(downloadPath))
        {
            Debug.LogWarning("TALDEVIO_Files directory does not exist!");
            return;
        }

        string[] files = Directory.GetFiles(downloadPath);
        foreach (string filePath in files)
        {
            AddFileToPanel(filePath);
        }
    }

    /// <summary>
    /// The prefab needs a TextMeshProUGUI somewhere in its hierarchy to show the name; a Button is
    /// added if the root lacks one.
    /// </summary>
    public void AddFileToPanel(string filePath)
    {
        // Create button for the file
        GameObject buttonObj = Instantiate(filenamePrefab, fileScrollPanel.transform);
        TextMeshProUGUI buttonText = buttonObj.GetComponentInChildren<TextMeshProUGUI>();
        if (buttonText != null)
        {
            buttonText.text = Path.GetFileName(filePath);
        }

        Button button = buttonObj.GetComponent<Button>();
        if (button == null)
        {
            button = buttonObj.AddComponent<Button>();
        }
        
        

        // Only the file name is captured, so the click looks the file up again inside
        // downloadPath, and the returned Task is not awaited.
        button.onClick.AddListener(() => LoadFileInWebView(Path.GetFileName(filePath)));
    }

    public async Task LoadFileInWebView(string fileName)
    {
        try
        {
            string filePath = Path.Combine(downloadPath, fileName);
            // Normalize path to use forward slashes for URL
            string fileUrl = "file://" + filePath.Replace("\\", "/");
            // Await initialization before using the WebView
            await webViewPrefab.WaitUntilInitialized();
            webViewPrefab.WebView.LoadUrl(fileUrl);
            Debug.Log("Loading file in webView: " + fileUrl);
        }
        catch (Exception ex)
        {
            Debug.LogError("Error loading file in webView: " + ex.Message);
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
