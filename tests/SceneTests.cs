// The jobs that need no server, run from typed commands on the example's scene.
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Core;
using Vuplex.WebView;
using Xunit;

public class SceneTests : CampusTest
{
    /// <summary>
    /// Looked up on each use, through Find, which starts the scene first.
    /// </summary>
    private MyNetworkManager Manager => Find("NetworkManager").GetComponent<MyNetworkManager>();

    [Fact]
    public void SessionRosterRecordsTheHostAndPlayersWhoJoinAndLeave()
    {
        // At start the host alone is listed, as User_0 on connection 0.
        Assert.Equal(new[] { "User_0" }, Manager.GetConnectedUsers().uNames);
        Assert.Equal("campus-learning.example", Manager.networkAddress);
        Assert.Equal(HeadlessStartOptions.DoNotAutoStart, Manager.headlessStartMode);
        Assert.Equal(0, Find("Player_0").GetComponent<GetConnData>().GetConnectionID());

        // Joining takes effect within the command: the new player is listed and found at once, on
        // connection 1.
        Run("join");
        Assert.Equal(new[] { "User_0", "User_1" }, Manager.GetConnectedUsers().uNames);
        Assert.Equal(1, Find("Player_1").GetComponent<GetConnData>().GetConnectionID());
        // Dropping connection 1 removes both its name and its player object.
        Run("drop 1");
        Assert.Contains("removed the name of connection 1", Output);
        Assert.Equal(new[] { "User_0" }, Manager.GetConnectedUsers().uNames);
        Assert.DoesNotContain(PlayerLoop.AllObjects(), o => o.name == "Player_1");
    }

    [Fact]
    public void NavigationButtonsWalkEachBrowsersHistory()
    {
        Directory.CreateDirectory(DataPath);
        // Two blank local pages give each browser a history of two entries.
        string[] pages = new[] { "a", "b" }.Select(name => Path.Combine(DataPath, name + ".html")).ToArray();
        foreach (string page in pages) File.WriteAllText(page, "<html></html>");
        // Each browser is walked separately, so its Back and Forward buttons must act on its own
        // view's history.
        foreach (string browser in new[] { "1", "2" })
        {
            IWebView webView = Find("Browser" + browser).GetComponent<CanvasWebViewPrefab>().WebView;
            foreach (string page in pages)
            {
                Run($"open Browser{browser} file://{page}");
                // Loads finish later, so each one is awaited. Back and Forward are asserted right
                // away.
                Until(() => webView.Url == "file://" + page);
            }
            Run("click Back" + browser);
            Assert.Equal("file://" + pages[0], webView.Url);
            Run("click Forward" + browser);
            Assert.Equal("file://" + pages[1], webView.Url);
        }
    }

    [Fact]
    public void MicrophoneButtonMutesAndUnmutes()
    {
        // Each click flips the mic. Two clicks return it to ON, with the text and both images
        // switching together.
        Run("click MicBtn");
        Assert.Equal("OFF", Text("MicText"));
        Assert.True(Find("MuteImage").activeSelf);
        Assert.False(Find("LiveMicImage").activeSelf);
        Run("click MicBtn");
        Assert.Equal("ON", Text("MicText"));
        Assert.False(Find("MuteImage").activeSelf);
        Assert.True(Find("LiveMicImage").activeSelf);
    }

    [Fact]
    public void MinimisingTheChatShowsTheThreadViewer()
    {
        // Minimising hides both chat panels and shows only the thread viewer.
        Run("click ChatMin");
        Assert.True(Find("ThreadViewer").activeSelf);
        Assert.False(Find("TextChat").activeSelf);
        Assert.False(Find("TextChatMin").activeSelf);
    }

    [Fact]
    public void DoorsSwingOpenForThePlayerAndCloseBehindThem()
    {
        // After one second inside the trigger, the first hinge has swung to between 119.9 and 150
        // degrees. The second mirrors it to two decimal places.
        Run("enter Doors", "wait 1");
        Assert.InRange(Angle("DoorHinge1"), 119.9f, 150);
        Assert.Equal(Angle("DoorHinge1"), -Angle("DoorHinge2"), 2);
        // One second after leaving, both hinges are back within 15 degrees of shut.
        Run("leave Doors", "wait 1");
        Assert.InRange(Angle("DoorHinge1"), -15, 15);
        Assert.Equal(Angle("DoorHinge1"), -Angle("DoorHinge2"), 2);
    }

    [Fact]
    public void WindmillTurnsAboutZAtItsSpeed()
    {
        Run("wait 1");
        // Expects 50 degrees per second of game time. Angle wraps past 180, so this holds only
        // while 50 × Time.time ≤ 180, up to 3.6 s.
        Assert.Equal(50 * Time.time, Angle("Windmill"), 2);
    }

    // The z angle in (-180, 180].
    private float Angle(string name) => 180 - (540 - Find(name).transform.localEulerAngles.z) % 360;

    [Fact]
    public void WebcamAccessEnablesCameraAndMicrophoneForWebPages()
    {
        // The flag is cleared before Host starts the scene, so its being true afterwards shows the
        // scene start set it.
        Web.CameraAndMicrophoneEnabled = false;
        Assert.NotNull(Host);
        Assert.True(Web.CameraAndMicrophoneEnabled);
    }

    [Fact]
    public void CaretCheckRunsItsScriptInTheBrowser()
    {
        Run("click CaretCheck");
        // Single requires exactly one executed script, and that script must read the focused
        // element.
        Assert.Contains("document.activeElement", Find("UwbBrowser").GetComponent<BaseUwbClientManager>().browserClient.ExecutedScripts.Single());
    }

    [Fact]
    public void TabMovesFocusBetweenTheSignInFields()
    {
        // The short wait lets Username take focus. Tab then moves to Password and wraps back to
        // Username.
        Run("wait 0.1");
        Assert.True(Find("Username").GetComponent<TMPro.TMP_InputField>().isFocused);
        Run("key Tab");
        Assert.True(Find("Password").GetComponent<TMPro.TMP_InputField>().isFocused);
        Run("key Tab");
        Assert.True(Find("Username").GetComponent<TMPro.TMP_InputField>().isFocused);
    }
}
