// The chat assistant, the AI prompt, the AI tutor with its admin view, and the pre-assessment,
// against the stand-in OpenAI and tutor servers.
using System.Linq;
using TMPro;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

public class AssistantTests : CampusTest
{
    /// <summary>
    /// Reads the text of each direct child of the named object, with null for a child that has no
    /// TMP_Text, so Length counts every child, text or not.
    /// </summary>
    private string[] Texts(string parent) => Find(parent).transform.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>()?.text).ToArray();

    private void OpenTutor(string username, string password)
    {
        SignIn(username, password);
        Run("click FsilsCheck");
        // Waits for AITutorBtn to turn active after the FsilsCheck click, so the click that
        // follows lands on an active button.
        Until(() => Find("AITutorBtn").activeSelf);
        Run("click AITutorBtn");
    }

    [Fact]
    public void ChatAssistantGreetsThenAnswersATypedMessage()
    {
        // The first line is the greeting: with an empty thread, OpenAI.Reply finds no last message
        // and answers "Hello! ...", which the chat shows after "Dalnovio: ".
        Until(() => Texts("ChatContent").Length == 1);
        Assert.StartsWith("Dalnovio: Hello!", Texts("ChatContent")[0]);
        Run("type ChatBox what about food safety?", "key Return");
        // Checked straight after Return, before any reply has been awaited: the input box is
        // already empty by then.
        Assert.Equal("", Find("ChatBox").GetComponent<TMP_InputField>().text);
        Run("type ChatBox and budgets?", "key Return");
        // Five lines: the greeting, the two typed lines, then one reply for each. The slice [1..3]
        // takes indices 1 and 2, so both typed lines come before either reply.
        Until(() => Texts("ChatContent").Length == 5);
        Assert.Equal(new[] { "You: what about food safety?", "You: and budgets?" }, Texts("ChatContent")[1..3]);
        Assert.StartsWith("Dalnovio: Food safety keeps food free of germs", Texts("ChatContent")[3]);
        Assert.StartsWith("Dalnovio: A budget plans", Texts("ChatContent")[4]);
    }

    [Fact]
    public void ChatKeepsAtMostMaxMessagesAndSaysWhenARunFails()
    {
        ChatManager chat = Find("ChatManager").GetComponent<ChatManager>();
        Until(() => Texts("ChatContent").Length == 1);
        for (int index = 0; index < 30; index++) chat.SendMessageToChat("line " + index, Message.MessageType.info);
        Run("wait 0.1");
        Assert.Equal(25, Texts("ChatContent").Length);
        Assert.Equal("line 5", Texts("ChatContent")[0]);
        // OpenAI's run poll marks a run failed when its assistant_id differs from the configured
        // one, so each run the chat starts from here on fails.
        SetField(chat, "assistantId", "asst_unknown");
        Run("type ChatBox hello", "key Return");
        // The last line is "You: hello" until the chat adds its own line, so waiting on the
        // Dalnovio prefix waits for the failed run's report.
        Until(() => Texts("ChatContent").Last().StartsWith("Dalnovio"));
        Assert.Equal("Dalnovio: Assistant run failed.", Texts("ChatContent").Last());
    }

    [Fact]
    public void PromptGetsTheServersReply()
    {
        Run("type PromptInput how do I make a budget?", "click PromptSend");
        // Two lines: the prompt and the reply. Program.FindTopic picks the first topic the
        // question names, ignoring case, and Program.Answer returns that topic's summary.
        Until(() => Texts("PromptContent").Length == 2);
        Assert.Equal("how do I make a budget?", Texts("PromptContent")[0]);
        Assert.StartsWith("A budget plans spending against income", Texts("PromptContent")[1]);
    }

    [Fact]
    public void AnEmptyPromptOnlyWarnsAndAMissingKeyIsReported()
    {
        Run("click PromptSend");
        // An empty input only logs this warning: nothing is sent and no line is added.
        Assert.Contains("Warning: AIPromptManager: Input field is empty.", Output);
        Assert.Empty(Texts("PromptContent"));
        SetField(Find("AIPrompt").GetComponent<AIPromptManager>(), "apiKey", "");
        Run("type PromptInput hello", "click PromptSend");
        // Index 1 is the line after the echoed "hello". It is read without waiting, right after
        // the send.
        Assert.Equal("[AI Error] AI API key is not configured on the server.", Texts("PromptContent")[1]);
    }

    [Fact]
    public void TutorReplyWithALinkAddsALearningObjectThatOpensInTheBrowser()
    {
        OpenTutor("student2", "learn102");
        Run("click TutorModeBtn", "type TutorInput what is food safety?", "click TutorSend");
        Assert.Equal("Tutor Mode Active", Text("TutorModeText"));
        // Read right after the send, before the reply arrives, the tutor is Listening. Once the
        // three lines are in, it is Talking.
        Assert.Equal("Listening", Find("TutorNPC").GetComponent<Animator>().playingState);
        Until(() => Texts("TutorContent").Length == 3);
        Assert.Equal("Talking", Find("TutorNPC").GetComponent<Animator>().playingState);
        // The title comes from the topic that Tutor.Reply matched in "what is food safety?", and
        // the next click finds the object by that title.
        Assert.Equal("Safe Food Handling", Text("LearningObjectTitle"));
        Run("click Safe Food Handling");
        IWebView browser = Find("LObjWebView").GetComponent<CanvasWebViewPrefab>().WebView;
        // The page the browser must reach is the topic's url, which Tutor.Reply puts on the Link
        // line of a tutor-mode reply.
        Until(() => browser.Url == "https://learning-portal.example/files/safe-food-handling.pdf");
        Run("click LObjExit");
        Assert.False(Find("LObjBrowser").activeSelf);
    }

    [Fact]
    public void NewThreadClearsTheTutorAndItsPreviewReopensTheOldOne()
    {
        OpenTutor("student2", "learn102");
        Run("type TutorInput tell me about budget", "click TutorSend");
        Until(() => Texts("TutorContent").Length == 2);
        Run("click TutorNewThread");
        // A new thread resets the NPC to Idle and empties the content at once, with no wait.
        Assert.Equal("Idle", Find("TutorNPC").GetComponent<Animator>().playingState);
        Assert.Empty(Texts("TutorContent"));
        Run("type TutorInput nutrition please", "click TutorSend");
        Until(() => Texts("TutorConversations").Length == 2);
        // Each conversation is listed by its first prompt, oldest first.
        Assert.Equal(new[] { "tell me about budget", "nutrition please" }, Texts("TutorConversations"));
        // Clicking the first entry reloads that conversation's prompt and reply, checked after a
        // short wait.
        Run("click tell me about budget", "wait 0.1");
        Assert.Equal("tell me about budget", Texts("TutorContent")[0]);
        Assert.StartsWith("A budget plans", Texts("TutorContent")[1]);
    }

    [Fact]
    public void ReadySignalPollsTheAssessmentStatusAndContinuesWhenReady()
    {
        // Speeds up scaled game time thirty times, so waits measured in it, such as a polling
        // delay, pass quickly.
        Time.timeScale = 30;
        OpenTutor("student2", "learn102");
        Run("click TutorModeBtn", "type TutorInput I am ready", "click TutorSend");
        Until(() => Output.Contains("Assessment status is 'generating'"));
        Assert.True(Find("TutorLoading").activeSelf);
        // Tutor.Reply gives this line only for an empty tutor-mode prompt once the count is at
        // least 2, so seeing it shows the tutor carried on after a ready status.
        Until(() => Texts("TutorContent").Last().StartsWith("Your assessment is ready."));
        Assert.False(Find("TutorLoading").activeSelf);
    }

    [Fact]
    public void AdminViewListsOtherUsersConversationsAndTheirMessages()
    {
        OpenTutor("student2", "learn102");
        Run("type TutorInput what is nutrition?", "click TutorSend");
        Until(() => Texts("TutorContent").Length == 2);
        SignIn("student1", "learn101");
        Run("click AdminTutorBtn", "click AdminStudentsBtn", "wait 0.1");
        // Signed in as student1, the list is still empty, even though student2 already has a
        // conversation.
        Assert.Empty(Texts("AdminUsers"));
        SignIn("admin", "admin-pass");
        Run("type TutorInput hello", "click TutorSend");
        Until(() => Texts("TutorContent").Length == 4);
        Run("click AdminStudentsBtn", "click AdminStudentsBtn");
        // Only student2 is listed, not the admin whose conversation was just made.
        Assert.Equal(new[] { "student2" }, Texts("AdminUsers"));
        Run("click student2");
        // Single makes the test fail unless student2 has exactly one conversation.
        string conversation = Texts("AdminConversations").Single();
        Run("click " + conversation);
        Assert.Equal("what is nutrition?", Texts("AdminMessages")[0]);
        Assert.StartsWith("Nutrition is how the body", Texts("AdminMessages")[1]);
        AIPrompt_Tutor tutor = Find("AITutor").GetComponent<AIPrompt_Tutor>();
        // Each message's colour must be the tutor's colour for its role: the prompt as user, the
        // reply as systemresp.
        Assert.Equal(tutor.GetTranscriptColorForRole("user"), Find("AdminMessages").transform.GetChild(0).GetComponent<TMP_Text>().color);
        Assert.Equal(tutor.GetTranscriptColorForRole("systemresp"), Find("AdminMessages").transform.GetChild(1).GetComponent<TMP_Text>().color);
    }

    [Fact]
    public void PreAssessmentPollsUntilReadyThenScoresTheAnswers()
    {
        Time.timeScale = 30;
        OpenTutor("admin", "admin-pass");
        Run("click PreToggle");
        Assert.True(Find("PreViewport").activeSelf);
        Assert.Equal("Back to Tutor", Text("PreToggleText"));
        Until(() => Texts("PreContent").Length == 2);
        // Tutor's first /assessment/pre reply gives this text and opens a new conversation with
        // its poll count at 0.
        Assert.Equal("Your pre-assessment is being generated.", Texts("PreContent")[1]);
        SignIn("student2", "learn102");
        Until(() => Texts("PreContent").Length == 3);
        // Tutor answers an empty prompt with this text once its increments bring the count to 2.
        Assert.StartsWith("Your pre-assessment is ready.", Texts("PreContent")[2]);
        // Output keeps growing during the test. from marks where this send's logs start, so the
        // check below skips anything logged earlier.
        int from = Output.Length;
        Run("type PreInput 1 b 2 a 3 a", "click PreSend");
        Until(() => Texts("PreContent").Length == 5);
        // The reply counts only single letters a to c, so "1 b 2 a 3 a" gives b, a, a. These are
        // matched to each question's answer by position, and two match.
        Assert.Equal("You answered 2 of 3 correctly.", Texts("PreContent")[4]);
        // The send logs student2's identity, user 102 and not an administrator, though the tutor
        // was opened as admin.
        Assert.Contains("userid: 102\nisAdministrator: false", Output.Substring(from));
    }
}
