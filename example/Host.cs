// The host's part of the example: runs the [RuntimeInitializeOnLoadMethod] methods, builds the
// scene, starts the network host, runs the frame loop and takes the typed commands.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Vuplex.WebView;

public sealed class Host : IDisposable
{
    public const string Usage = "commands (NAME#N: the Nth object named NAME): click NAME | type NAME TEXT | key KEY | page NAME JSON | open NAME URL | enter NAME | leave NAME | join | drop ID | wait SECONDS | show NAME | quit";
    private const float FrameSeconds = 1f / 60f;

    public Host(string persistentDataPath)
    {
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Application.persistentDataPath = persistentDataPath;
        PlayerLoop.RunInitializeOnLoadMethods(typeof(UserLogin).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
        PlayerLoop.BeginSceneLoad();
        Scene.Build();
        PlayerLoop.EndSceneLoad();
        PlayerLoop.RunInitializeOnLoadMethods(typeof(UserLogin).Assembly, RuntimeInitializeLoadType.AfterSceneLoad);
        NetworkManager.singleton.StartHost();
        PlayerLoop.Step(FrameSeconds);
    }

    // Runs one typed command; false once the command is quit.
    public bool Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        string[] nameAndValue = rest.Split(' ', 2);
        string value = nameAndValue.Length > 1 ? nameAndValue[1] : "";
        switch (words[0])
        {
            case "":
                return true;
            case "quit":
                return false;
            case "click":
                GameObject clicked = Find(rest, true);
                foreach (IPointerClickHandler handler in clicked.GetComponent<UnityEngine.UI.Button>() is IPointerClickHandler button
                    ? new[] { button } : clicked.GetComponents<IPointerClickHandler>())
                {
                    handler.OnPointerClick(new PointerEventData(EventSystem.current));
                }
                break;
            case "type":
                Find(nameAndValue[0]).GetComponent<TMP_InputField>().text = value;
                break;
            case "key":
                PlayerLoop.Step(FrameSeconds, new[] { Enum.Parse<KeyCode>(rest) });
                return true;
            case "page":
                ((HeadlessWebView)Find(nameAndValue[0]).GetComponent<BaseWebViewPrefab>().WebView).PostMessageFromPage(value);
                break;
            case "open":
                Find(nameAndValue[0]).GetComponent<BaseWebViewPrefab>().WebView.LoadUrl(value);
                break;
            case "enter":
            case "leave":
                Collider player = NetworkServer.localConnection.identity.GetComponent<Collider>();
                PlayerLoop.SendMessage(Find(rest), words[0] == "enter" ? "OnTriggerEnter" : "OnTriggerExit", player);
                break;
            case "join":
                NetworkManager.singleton.ConnectRemoteClient();
                break;
            case "drop":
                NetworkManager.singleton.DisconnectClient(int.Parse(rest));
                break;
            case "wait":
                Wait(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                return true;
            case "show":
                GameObject shown = Find(rest);
                if (!shown.activeInHierarchy) Console.WriteLine("(hidden)");
                Show(shown.transform, "");
                return true;
            default:
                Console.WriteLine(Usage);
                return true;
        }
        PlayerLoop.Step(FrameSeconds);
        return true;
    }

    // Runs the frame loop in real time until this much game time has passed.
    public void Wait(float gameSeconds)
    {
        float end = Time.time + gameSeconds;
        var clock = Stopwatch.StartNew();
        while (Time.time < end)
        {
            Thread.Sleep(10);
            PlayerLoop.Step((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
        }
    }

    // An active object by name (NAME#N: the Nth of that name), else (for a click) the clickable
    // object showing that text, else a hidden object by name.
    public static GameObject Find(string name, bool byText = false)
    {
        string[] nameAndIndex = name.Split('#');
        bool indexed = nameAndIndex.Length == 2 && int.TryParse(nameAndIndex[1], out int number);
        GameObject found = PlayerLoop.AllObjects().Where(o => o.activeInHierarchy && o.name == (indexed ? nameAndIndex[0] : name))
            .ElementAtOrDefault(indexed ? int.Parse(nameAndIndex[1]) - 1 : 0);
        if (found == null && byText)
        {
            found = PlayerLoop.AllObjects().Where(o => o.activeInHierarchy && o.GetComponent<TMP_Text>()?.text == name)
                .Select(Clickable).FirstOrDefault(o => o != null);
        }
        return found ?? PlayerLoop.AllObjects().FirstOrDefault(o => o.name == name)
            ?? throw new ArgumentException("no object named " + name);
    }

    private static GameObject Clickable(GameObject shown)
    {
        for (Transform transform = shown.transform; transform != null; transform = transform.parent)
        {
            if (transform.GetComponent<IPointerClickHandler>() != null) return transform.gameObject;
        }
        return null;
    }

    private static void Show(Transform transform, string indent)
    {
        string line = indent + transform.name;
        if (transform.GetComponent<TMP_Text>() is TMP_Text text) line += " \"" + text.text + "\"";
        if (transform.GetComponent<TMP_InputField>() is TMP_InputField input) line += " [" + input.text + "]" + (input.isFocused ? " (focused)" : "");
        if (transform.GetComponent<BaseWebViewPrefab>() is BaseWebViewPrefab webView) line += " <" + webView.WebView.Url + ">";
        if (transform.GetComponent<UnityEngine.UI.Button>() is UnityEngine.UI.Button button && !button.interactable) line += " (disabled)";
        if (transform.GetComponent<Animator>()?.playingState is string state) line += " (playing " + state + ")";
        Vector3 angles = transform.localEulerAngles;
        if (angles.x != 0 || angles.y != 0 || angles.z != 0) line += " rotation " + angles;
        Vector3 position = transform.localPosition;
        if (position.x != 0 || position.y != 0 || position.z != 0) line += " position " + position;
        Console.WriteLine(line);
        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf) Show(child, indent + "  ");
        }
    }

    public void Dispose()
    {
        NetworkManager.singleton.StopHost();
        PlayerLoop.Reset();
    }
}
