// The chairs' quiz lists and a quiz taken on the board, against the stand-in Moodle and MariaDB;
// downloads into the file viewer, from a file the stand-in serves.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

public class QuizAndFileTests : CampusTest
{
    /// <summary>
    /// Collects the first TMP_Text under each direct child of the named parent, in child order, and
    /// skips children that have none. The result is the list of rows a user sees, top to bottom. A
    /// parent with no text-bearing children gives an empty array.
    /// </summary>
    private string[] Texts(string parent) =>
        Find(parent).transform.Cast<Transform>().Select(t => t.GetComponentInChildren<TMP_Text>()?.text).Where(t => t != null).ToArray();

    /// <summary>
    /// Needs a signed-in user. Without one the list only ever holds "No Quizzes Found", and the
    /// first Until fails after its ten seconds.
    /// </summary>
    private void OpenQuiz(string chair, string quiz)
    {
        Run("click " + chair);
        // Waits for the quiz's own name rather than for any row, so the click below finds a row
        // that exists.
        Until(() => Texts("QuizListContent").Contains(quiz));
        Run("click " + quiz);
        Until(() => Texts("QuizContent").Length > 0);
    }

    [Fact]
    public void ChairListsTheCoursesQuizzesWithPlainNamesAndAPickStartsTheQuiz()
    {
        // Signs in first so the chair's quiz fetch carries a valid token.
        SignIn("student1", "learn101");
        Run("click Chair10");
        Until(() => Texts("QuizListContent").Length > 0);
        Assert.Equal(new[] { "Kitchen Tools Quiz" }, Texts("QuizListContent"));
        Run("click Kitchen Tools Quiz");
        // Picking a quiz closes the list at once, since this is checked right after the click
        // without waiting.
        Assert.False(Find("QuizList").activeSelf);
        Run("click showAllQuizzes(9)");
        // Waits for a name from chair 9's list rather than for any row, so the earlier single row
        // cannot satisfy it.
        Until(() => Texts("QuizListContent").Contains("Nutrients Quiz"));
        Assert.Equal(new[] { "Food Safety Quiz", "Nutrients Quiz" }, Texts("QuizListContent"));
        Run("click Food Safety Quiz");
        // Two true/false questions make six rows: each question's text, then its "True" and
        // "False" options (2 × 3 = 6).
        Until(() => Text("QuizTitle") == "Food Safety Quiz" && Texts("QuizContent").Length == 6);
        Assert.Equal(new[] { "Raw chicken should be stored on the bottom shelf of the fridge.", "True", "False", "Leftovers can safely sit out overnight.", "True", "False" },
            Texts("QuizContent"));
    }

    [Fact]
    public void ATakenQuizIsSubmittedAndGraded()
    {
        SignIn("student2", "learn102");
        OpenQuiz("Chair11", "Budget Basics Quiz");
        // Both answers and the submit run in one call, in order, so the submit sees both questions
        // answered.
        Run("click optionA_button#1", "click optionB_button#2", "click SubmitQuiz");
        // The message stays empty until the grade comes back.
        Until(() => Text("QuizMessage") != "");
        Assert.Equal("Grade: 10.00", Text("QuizMessage"));
    }

    [Fact]
    public void ABadTokenFindsNoQuizzesAndTheClosedListFetchesAfreshAfterSignIn()
    {
        // No sign-in here, so the fetch has no valid token and the list holds the single "No
        // Quizzes Found" row.
        Run("click Chair9");
        Until(() => Texts("QuizListContent").Length > 0);
        Assert.Equal(new[] { "No Quizzes Found" }, Texts("QuizListContent"));
        Run("click QuizListClose");
        Assert.False(Find("QuizList").activeSelf);
        // After closing, the same chair fetches again instead of showing the earlier message.
        SignIn("student1", "learn101");
        Run("click Chair9");
        Until(() => Texts("QuizListContent").Contains("Nutrients Quiz"));
        Assert.Equal(new[] { "Food Safety Quiz", "Nutrients Quiz" }, Texts("QuizListContent"));
    }

    [Fact]
    public void ReopeningAnUnfinishedQuizResumesTheSameAttemptAndAnUnansweredQuestionStopsTheSubmit()
    {
        SignIn("student1", "learn101");
        OpenQuiz("Chair9", "Nutrients Quiz");
        // Only the first question is answered, so the submit is refused at once with the message
        // below.
        Run("click optionA_button#1", "click SubmitQuiz");
        Assert.Equal("Please answer all questions before submitting.", Text("QuizMessage"));
        OpenQuiz("Chair9", "Nutrients Quiz");
        // Each open logs either "started" or "resuming" with the attempt id. Two opens must give
        // two matching ids, and the second must be a resume.
        string[] attempts = Regex.Matches(Output, @"(started|resuming) quiz attempt (\d+)").Select(m => m.Groups[2].Value).ToArray();
        Assert.Equal(2, attempts.Length);
        Assert.Equal(attempts[0], attempts[1]);
        Assert.Contains("resuming quiz attempt " + attempts[0], Output);
        // The refused submit sent no attempt-processing call.
        Assert.DoesNotContain("mod_quiz_process_attempt", Output);
    }

    [Fact]
    public void DownloadedFilesGoIntoTheFolderAndOpenFromTheFileViewer()
    {
        string folder = Path.Combine(DataPath, "TALDEVIO_Files");
        // The file is written before Texts first starts the scene. The list shows it with no
        // download, so the viewer lists whatever the folder holds.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.pdf"), "%PDF-1.4");
        Assert.Equal(new[] { "notes.pdf" }, Texts("FileList"));
        string url = "https://learning-portal.example/files/making-a-budget.pdf";
        Run("open Browser1 " + url);
        Until(() => Texts("FileList").Length == 2);
        // The same URL downloaded a second time gets "_1" before the extension rather than
        // overwriting the first copy.
        Run("open Browser2 " + url);
        Until(() => Texts("FileList").Length == 3);
        Assert.Equal(new[] { "notes.pdf", "making-a-budget.pdf", "making-a-budget_1.pdf" }, Texts("FileList"));
        // The saved bytes match the served file exactly. The path is relative to the test's
        // working directory.
        Assert.Equal(File.ReadAllBytes("../../../../stubs/Servers/files/making-a-budget.pdf"), File.ReadAllBytes(Path.Combine(folder, "making-a-budget_1.pdf")));
        // Progress is logged from 0, and the second row's progress text is hidden once its
        // download ends.
        Assert.Contains("Downloading: 0", Output);
        Assert.False(Find("ProgressText_1").activeSelf);
        Run("click making-a-budget_1.pdf");
        IWebView fileView = Find("FileWebView").GetComponent<CanvasWebViewPrefab>().WebView;
        Until(() => fileView.Url == "file://" + Path.Combine(folder, "making-a-budget_1.pdf"));
    }
}
