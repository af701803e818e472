// Sign-in, the FSILS check and the FSILS questionnaire, against the stand-in portal.
using System.Linq;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

public class SignInAndFsilsTests : CampusTest
{
    private UserData User => Find("UserData").GetComponent<UserData>();

    [Fact]
    public void SignInFromTheLoginPageSetsTheUserAndFetchesTheWebToken()
    {
        // The login page's HTML must carry a window.vuplex.postMessage call.
        Assert.Contains("window.vuplex.postMessage", ((HeadlessWebView)Find("LoginWebView").GetComponent<CanvasWebViewPrefab>().WebView).Html);
        // Joining first puts two names on the roster. After sign-in the host's entry becomes the
        // username, while the joined player keeps User_1.
        Run("join");
        SignIn("student1", "learn101");
        // Sign-in also gives the quiz board the account's id.
        Assert.Equal(101, Find("QuizBoard").GetComponent<httpRequest>().getUserSysID());
        Assert.Equal("student1", User.getUserName());
        Assert.Equal("student1@campus.example", User.getUserEmail());
        // The admin flag is the string "false" or "true", not a bool.
        Assert.Equal("false", User.GetAdmin());
        Assert.NotEmpty(User.getWebToken());
        Assert.False(Find("LoginPanel").activeSelf);
        Assert.False(Find("LoginWebView").activeSelf);
        Assert.Equal(new[] { "student1", "User_1" }, Find("NetworkManager").GetComponent<MyNetworkManager>().GetConnectedUsers().uNames);
    }

    [Fact]
    public void ATestUserCountsAsAdmin()
    {
        SignIn("tester", "test-pass");
        Assert.Equal("true", User.GetAdmin());
    }

    [Fact]
    public void AWrongPasswordShowsTheFailureAndAnEmptyFieldSendsNothing()
    {
        // An empty password sends no request: half a second later no "url: " line has been logged.
        Run("page LoginWebView {\"username\":\"student1\",\"password\":\"\"}", "wait 0.5");
        Assert.DoesNotContain("url: ", Output);
        Run("page LoginWebView {\"username\":\"student1\",\"password\":\"wrong\"}");
        Until(() => Text("ErrorText") != "");
        // A failed login shows the HTTP status line and leaves the login panel open.
        Assert.Equal("Login failed: HTTP/1.1 401 Unauthorized", Text("ErrorText"));
        Assert.True(Find("LoginPanel").activeSelf);
    }

    [Fact]
    public void FsilsCheckHandsTheKeyboardToTheAvatarOfAUserWhoTookIt()
    {
        SignIn("student2", "learn102");
        // Before the check, W does not move the player, so z stays 0.
        Run("key W");
        Assert.Equal(0, Find("Player_0").transform.localPosition.z);
        Run("click FsilsCheck");
        // A user who has already taken the check gets the UI buttons and movement back, and the
        // questionnaire canvas stays hidden.
        Until(() => Find("UIButtons").activeSelf);
        Assert.True(Find("AITutorBtn").activeSelf);
        Assert.True(Find("TextChatBtn").activeSelf);
        Assert.False(Find("FsilsCanvas").activeSelf);
        Run("key W");
        Assert.True(Find("Player_0").transform.localPosition.z > 0);
    }

    [Fact]
    public void WithoutAnEmailTheCheckOnlyLogsAndAnsweringNoClosesTheDialog()
    {
        // With no sign-in there is no email, so the check only logs and opens nothing.
        Run("click FsilsCheck");
        Assert.Contains("Error: FsilsCheck could not run because the current user email is missing.", Output);
        Assert.False(Find("FsilsCanvas").activeSelf);
        Run("click FsilsNo");
        Assert.False(Find("FsilsCheckDialog").activeSelf);
        Assert.False(Find("FsilsCanvas").activeSelf);
    }

    [Fact]
    public void QuestionnaireAtAGradeLevelShowsTheScoresAndExitRestoresTheUI()
    {
        SignIn("student1", "learn101");
        // Grade10 before the check sends grade=10 in the questionnaire request.
        Run("click Grade10", "click FsilsCheck");
        Until(() => Output.Contains("question length: 4"));
        Assert.Contains("generate_asmt?grade=10", Output);
        Assert.Equal("When I learn something new, I like to", Text("QuestionName"));
        // For a non-admin, Exit stays hidden until the scores are shown.
        Assert.False(Find("FsilsExit").activeSelf);
        // Submit is hidden on questions 1 to 3. After three Nexts the fourth question is showing
        // and Next is disabled.
        foreach (string answer in new[] { "A", "B", "A" })
        {
            Assert.False(Find("FsilsSubmit").activeSelf);
            Run($"click Opt{answer}_Button", "click FsilsNext");
        }
        Assert.False(Find("FsilsNext").GetComponent<UnityEngine.UI.Button>().interactable);
        // Going back to question 3 keeps its answer, and option A is marked "X".
        Run("click FsilsPrevious");
        Assert.Equal("I remember best what I", Text("QuestionName"));
        Assert.Equal("X", Find("OptA_Button").transform.Find("Text").GetComponent<TMPro.TMP_Text>().text);
        // Forward to question 4, answer it, then submit all four.
        Run("click FsilsNext", "click OptB_Button", "click FsilsSubmit");
        Until(() => Text("FsilsResponse") != "");
        Assert.Equal("Learning Modalities:\n- Active\n- Intuitive\n- Visual\n- Global\nACT_REF: 1\nSEN_INT: -1\nVIS_VRB: 1\nSEQ_GLO: -1", Text("FsilsResponse"));
        // The questions are cleared from the content once the scores are shown.
        Assert.Empty(Find("FsilsContent").transform.Cast<Transform>());
        Run("click FsilsExit");
        Assert.False(Find("FsilsCanvas").activeSelf);
        Assert.True(Find("UIButtons").activeSelf && Find("AITutorBtn").activeSelf && Find("TextChatBtn").activeSelf);
        // After Exit the keyboard moves the avatar again: D takes x above 0.
        Run("key D");
        Assert.True(Find("Player_0").transform.localPosition.x > 0);
    }

    [Fact]
    public void TheGeneralQuestionnaireGivesAnAdminTheExitAtOnceAndRefusesAnUnansweredQuestion()
    {
        SignIn("tester", "test-pass");
        // Yes asks for the general questionnaire, with no grade in the request.
        Run("click FsilsYes");
        Until(() => Output.Contains("question length: 4"));
        Assert.Contains("custom-api/v1/generate_fsils", Output);
        Assert.Equal("I understand something better after I", Text("QuestionName"));
        // An admin sees Exit from the first question, and the yes/no dialog closes.
        Assert.True(Find("FsilsExit").activeSelf);
        Assert.False(Find("FsilsCheckDialog").activeSelf);
        // Questions 1 and 4 are answered and 2 and 3 skipped, so the submit is refused with the
        // message.
        Run("click OptA_Button", "click FsilsNext", "click FsilsNext", "click FsilsNext", "click OptB_Button", "click FsilsSubmit");
        Assert.Equal("Please answer all FSILS questions before submitting.", Text("FsilsErrorText"));
        Assert.True(Find("FsilsError").activeSelf);
        // Half a second later nothing has been posted.
        Run("wait 0.5");
        Assert.DoesNotContain("FSILS assessment post", Output);
    }
}
