// Stand-in for the Vuplex 3D WebView plug-in: a browser without rendering or scripts. It keeps a
// URL history, takes HTML, lets the host make the shown page post a message, and, with downloads
// on, downloads a found response that is not HTML (http, https or file) to a temporary file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value) { Value = value; }
        public readonly T Value;
    }

    public enum WebPluginType { Headless }

    public enum ProgressChangeType { Started, Updated, Finished }

    public class DownloadChangedEventArgs : EventArgs
    {
        public string ContentType { get; internal set; }
        public string FilePath { get; internal set; }
        public string Id { get; internal set; }
        public float Progress { get; internal set; }
        public ProgressChangeType Type { get; internal set; }
        public string Url { get; internal set; }
    }

    public interface IWebView
    {
        string Url { get; }
        WebPluginType PluginType { get; }
        event EventHandler<EventArgs<string>> MessageEmitted;
        void LoadUrl(string url);
        void LoadHtml(string html);
        void GoBack();
        void GoForward();
    }

    public interface IWithDownloads
    {
        event EventHandler<DownloadChangedEventArgs> DownloadProgressChanged;
        void SetDownloadsEnabled(bool enabled);
    }

    public sealed class HeadlessWebView : IWebView, IWithDownloads
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly List<string> history = new List<string>();
        private int current = -1;
        private int loads;
        private bool downloadsEnabled;

        public string Url => current < 0 ? null : history[current];
        public string Html { get; private set; }
        public WebPluginType PluginType => WebPluginType.Headless;
        public event EventHandler<EventArgs<string>> MessageEmitted;
        public event EventHandler<DownloadChangedEventArgs> DownloadProgressChanged;

        public void SetDownloadsEnabled(bool enabled) => downloadsEnabled = enabled;

        // The host's part: the page now shown posts a message, as window.vuplex.postMessage does.
        public void PostMessageFromPage(string message) => MessageEmitted?.Invoke(this, new EventArgs<string>(message));

        public void LoadHtml(string html)
        {
            Html = html;
            loads++;
            Navigate("about:blank");
        }

        public async void LoadUrl(string url)
        {
            int load = ++loads;
            if (!downloadsEnabled)
            {
                Navigate(url);
                return;
            }
            byte[] body;
            string contentType;
            bool found = true;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    body = await File.ReadAllBytesAsync(uri.LocalPath);
                    contentType = uri.LocalPath.EndsWith(".html") || uri.LocalPath.EndsWith(".htm") ? "text/html" : "application/octet-stream";
                }
                else
                {
                    using HttpResponseMessage response = await client.GetAsync(uri);
                    found = response.IsSuccessStatusCode;
                    body = await response.Content.ReadAsByteArrayAsync();
                    contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Page failed to load: " + url + ": " + exception.Message);
                return;
            }
            if (load != loads)
            {
                return; // a later load replaced this one
            }
            if (contentType == "text/html" || !found)
            {
                Navigate(url);
                return;
            }
            string id = Guid.NewGuid().ToString("N");
            string fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            string filePath = Path.Combine(Path.GetTempPath(), id, fileName == "" ? "download" : fileName);
            var progress = new DownloadChangedEventArgs { ContentType = contentType, Id = id, Url = url, Type = ProgressChangeType.Started };
            DownloadProgressChanged?.Invoke(this, progress);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            await File.WriteAllBytesAsync(filePath, body);
            DownloadProgressChanged?.Invoke(this, new DownloadChangedEventArgs
            {
                ContentType = contentType, Id = id, Url = url, Type = ProgressChangeType.Finished, Progress = 1, FilePath = filePath
            });
        }

        private void Navigate(string url)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(url);
            current++;
        }

        public void GoBack()
        {
            if (current > 0) current--;
        }

        public void GoForward()
        {
            if (current < history.Count - 1) current++;
        }
    }

    public class BaseWebViewPrefab : MonoBehaviour
    {
        public IWebView WebView { get; } = new HeadlessWebView();
        public Task WaitUntilInitialized() => Task.CompletedTask;
    }

    public class CanvasWebViewPrefab : BaseWebViewPrefab { }

    public class WebViewPrefab : BaseWebViewPrefab { }

    public static class Web
    {
        public static bool CameraAndMicrophoneEnabled { get; set; }
        public static void SetCameraAndMicrophoneEnabled(bool enabled) => CameraAndMicrophoneEnabled = enabled;
    }
}
