/*
 * Enables downloads on two Vuplex web views and files each finished download into a folder under
 * persistentDataPath. Start creates that folder. InitPrefab1 or InitPrefab2 then waits for the web
 * views, turns downloads on and attaches a progress handler that shows a progress label. On
 * completion the handler moves the file into the folder under a unique name and adds it to the
 * FileViewer panel. DownloadCurrentPDF reloads the first web view's address when it ends in .pdf.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using Vuplex.WebView;

/// <summary>
/// This example demonstrates how to detect download events and completed downloaded files.
/// </summary>
public class DownloadFiles : MonoBehaviour
{
    #region prefab 1
    public CanvasWebViewPrefab webViewPrefab;
    public TMP_Text ProgressText_1;
    public GameObject ProgressTextObj_1;
    #endregion


    #region prefab 2
    public TMP_Text ProgressText;
    public GameObject ProgressTextObj;
    public CanvasWebViewPrefab webViewPrefab_1;
    #endregion


    public FileViewer fileViewer;
    

    /// <summary>
    /// Set in Start and read by the progress handlers when a download completes; FileViewer builds
    /// the same path to list these files.
    /// </summary>
    private string downloadPath;
    private bool prefab1Initialized = false;
    private bool prefab2Initialized = false;

    /// <summary>
    /// The folder persists between runs, so files from earlier sessions remain and take part in the
    /// duplicate-name check.
    /// </summary>
    async void Start()
    {
        downloadPath = Path.Combine(Application.persistentDataPath, "TALDEVIO_Files");
        
        if (!Directory.Exists(downloadPath))
        {
            Directory.CreateDirectory(downloadPath);
        }
        Debug.Log("Download directory created at: " + downloadPath);
    }

    public async void InitPrefab1()
    {
            await InitializeDownloadsPrefab1();
    }
    
    public async void InitPrefab2()
    {
            await InitializeDownloads();
    }
 

    /// <summary>
    /// Attaches the progress handler to webViewPrefab, and that handler drives ProgressText and
    /// ProgressTextObj; webViewPrefab_1 then only gets downloads enabled, with no handler attached
    /// here.
    /// </summary>
    private async Task InitializeDownloadsPrefab1()
    {

            await webViewPrefab.WaitUntilInitialized();
            var downloads = webViewPrefab.WebView as IWithDownloads;
            // The cast yields null on plugins without IWithDownloads; returning here also skips
            // the webViewPrefab_1 setup below.
            if (downloads == null)
            {
                Debug.Log(
                    "This 3D WebView plugin doesn't yet support IWithDownloads: "
                    + webViewPrefab.WebView.PluginType
                );
                return;
            }
            downloads.SetDownloadsEnabled(true);
            downloads.DownloadProgressChanged += (sender, eventArgs) =>
            {
                // Either branch writes the progress value; the else first shows the hidden label,
                // so the first event of each download makes it visible.
                if (ProgressTextObj.activeSelf)
                {
                    ProgressText.text = "Downloading: " + eventArgs.Progress.ToString();
                }
                else
                {
                    ProgressTextObj.SetActive(true);
                    ProgressText.text = "Downloading: " + eventArgs.Progress.ToString();
                }
                // A progress value of 1 or more is taken as completion: the label is hidden and
                // the file is moved out of the web view's download location.
                if (eventArgs.Progress >= 1)
                {
                    try
                    {
                        ProgressTextObj.SetActive(false);
                        string originalFileName = Path.GetFileName(eventArgs.FilePath);
                        string destinationPath = Path.Combine(downloadPath, originalFileName);
                        
                        // Handle duplicate filenames by adding a number
                        int counter = 1;
                        // Example: if report.pdf and report_1.pdf already exist, the loop tries
                        // report_1.pdf, then report_2.pdf, which is free and is used.
                        while (File.Exists(destinationPath))
                        {
                            string nameWithoutExt = Path.GetFileNameWithoutExtension(originalFileName);
                            string extension = Path.GetExtension(originalFileName);
                            destinationPath = Path.Combine(downloadPath, $"{nameWithoutExt}_{counter}{extension}");
                            counter++;
                        }
                        
                        // A failing move, such as a locked or vanished source file, is caught
                        // below and logged, and the file is then not added to the panel.
                        File.Move(eventArgs.FilePath, destinationPath);
                        Debug.Log("File moved to: " + destinationPath);
                        
                        // Add file to panel
                        if (fileViewer != null)
                        {
                            fileViewer.AddFileToPanel(destinationPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Error moving downloaded file: " + ex.Message);
                    }
                }
                // Runs for every progress event, completed or not, after any move.
                Debug.Log($@"DownloadProgressChanged:
                    Type: {eventArgs.Type},
                    Url: {eventArgs.Url},
                    Progress: {eventArgs.Progress},
                    Id: {eventArgs.Id},
                    FilePath: {eventArgs.FilePath},
                    ContentType: {eventArgs.ContentType}"
                );
            };
  
            await webViewPrefab_1.WaitUntilInitialized();
            var downloads1 = webViewPrefab_1.WebView as IWithDownloads;
            if (downloads1 == null)
            {
                Debug.Log(
                    "This 3D WebView plugin doesn't yet support IWithDownloads: "
                    + webViewPrefab_1.WebView.PluginType
                );
                return;
            }
            downloads1.SetDownloadsEnabled(true);
    }

    /// <summary>
    /// Same flow as the first prefab, but for webViewPrefab_1, driving ProgressText_1 and
    /// ProgressTextObj_1. Exceptions from the setup steps, including the wait, are caught and
    /// logged instead of escaping the async method.
    /// </summary>
    private async Task InitializeDownloads()
    {
        try{
            await webViewPrefab_1.WaitUntilInitialized();
            var downloads = webViewPrefab_1.WebView as IWithDownloads;
            if (downloads == null) {
                Debug.Log(
                    "This 3D WebView plugin doesn't yet support IWithDownloads: "
                    + webViewPrefab_1.WebView.PluginType
                );
                return;
            }
            downloads.SetDownloadsEnabled(true);
            downloads.DownloadProgressChanged += (sender, eventArgs) => {
                if (ProgressTextObj_1.activeSelf)
                {   
                    Debug.Log("Downloading: " + eventArgs.Progress.ToString());
                    ProgressText_1.text = "Downloading: " + eventArgs.Progress.ToString();
                }
                else
                {
                    ProgressTextObj_1.SetActive(true);
                    Debug.Log("Downloading: " + eventArgs.Progress.ToString());
                    ProgressText_1.text = "Downloading: " + eventArgs.Progress.ToString();
                }       
                if (eventArgs.Progress >= 1)
                {
                    // Here the label is hidden before the try, so it hides even if the move fails.
                    ProgressTextObj_1.SetActive(false);
                    try
                    {
                        Debug.Log("downloading complete");
                        string originalFileName = Path.GetFileName(eventArgs.FilePath);
                        string destinationPath = Path.Combine(downloadPath, originalFileName);
                        
                        // Handle duplicate filenames by adding a number
                        int counter = 1;
                        while (File.Exists(destinationPath))
                        {
                            string nameWithoutExt = Path.GetFileNameWithoutExtension(originalFileName);
                            string extension = Path.GetExtension(originalFileName);
                            destinationPath = Path.Combine(downloadPath, $"{nameWithoutExt}_{counter}{extension}");
                            counter++;
                        }
                        
                        File.Move(eventArgs.FilePath, destinationPath);
                        Debug.Log("File moved to: " + destinationPath);
                        
                        // Add file to panel as a button
                        if (fileViewer != null)
                        {
                            fileViewer.AddFileToPanel(destinationPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Error moving downloaded file: " + ex.Message);
                    }
                }
                Debug.Log($@"DownloadProgressChanged:
                    Type: {eventArgs.Type},
                    Url: {eventArgs.Url},
                    Progress: {eventArgs.Progress},
                    Id: {eventArgs.Id},
                    FilePath: {eventArgs.FilePath},
                    ContentType: {eventArgs.ContentType}"
                );
            };
        }
        catch (Exception ex)
        {
            Debug.LogError("Error initializing downloads: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: a URL ending in ".PDF" matches because the comparison ignores case; a null URL, or
    /// a PDF address with a query string after .pdf, goes to the warning branch and nothing loads.
    /// </summary>
    public void DownloadCurrentPDF()
    {
        string currentUrl = webViewPrefab.WebView.Url;
        // Check if current URL is a PDF
        if (currentUrl != null && currentUrl.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log("Triggering download for: " + currentUrl);
            webViewPrefab.WebView.LoadUrl(currentUrl);
        }
        else
        {
            Debug.LogWarning("Current URL is not a PDF: " + currentUrl);
        }
    }
    void Update()
    {
        
    }
}
