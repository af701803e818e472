// Stand-ins for the Dissonance voice chat plug-in (a mute flag) and the UnityWebBrowser plug-in
// (ExecuteJs keeps and logs the script; there is no browser process), and the engine namespaces
// that the scripts import without calling into them.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoiceBroadcastTrigger : MonoBehaviour { }

    public class VoiceProximityBroadcastTrigger : MonoBehaviour
    {
        public bool IsMuted { get; private set; }
        public void ToggleMute() => IsMuted = !IsMuted;
    }
}

namespace VoltstroStudios.UnityWebBrowser.Core
{
    public class WebBrowserClient
    {
        public List<string> ExecutedScripts { get; } = new List<string>();

        public void ExecuteJs(string js)
        {
            ExecutedScripts.Add(js);
            Debug.Log("[UnityWebBrowser] ExecuteJs: " + js.Trim());
        }
    }

    public class BaseUwbClientManager : MonoBehaviour
    {
        public WebBrowserClient browserClient { get; } = new WebBrowserClient();
    }
}

namespace UnityEngine.SceneManagement
{
    internal static class Imported { }
}

namespace UnityEngine.InputSystem
{
    internal static class Imported { }
}
