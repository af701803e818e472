/*
 * Fetches a multiple-choice assessment from a web API, pages through it one card at a time, posts
 * the chosen answers and shows the returned summary. ReqAssessmentData opens the canvas and starts
 * a GET whose URL and question-text key both depend on gradeLevel. processAssessmentData turns
 * each result into an instantiated AssessmentQuest card stored in assessmentQuestQuestions, and
 * only the card at currentQuestionIndex is active. Previous and next buttons, wired in Awake, move
 * that index, and the submit button appears only on the last card. Submitting posts lowercase
 * choice labels with the user id and a local IPv4 address, then replaces the cards with a text
 * summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class FsilsPopAssessment : MonoBehaviour
{
    private const string FsilsAssessmentUrl = "https://learning-portal.example/wp-json/custom-api/v1/generate_fsils";
    private const string FsilsProcessUrl = "https://learning-portal.example/wp-json/custom-api/v1/process_fsils";
    /// <summary>
    /// Ends in "?" so appending gradeLevel forms the query string, for example
    /// "...generate_asmt?grade=9".
    /// </summary>
    private string hsFsilsUrl = "https://learning-portal.example/wp-json/custom-api/v1/generate_asmt?";
    /// <summary>
    /// Holds the whole query pair, not just the number. While it is non-empty, requests go to
    /// hsFsilsUrl and question text is read from "question_text"; only an empty value, set through
    /// the public field or the inspector, selects FsilsAssessmentUrl and "questiontext".
    /// </summary>
    public string gradeLevel = "grade=9";
    [SerializeField] private GameObject QuestionPrefab;
    [SerializeField] private GameObject AssessmentContentObj;
    [SerializeField] private GameObject fsilsCanvas;
    [SerializeField] private Transform ContentTransform;
    [SerializeField] private GameObject SubmitBtn;
    [SerializeField] private GameObject uibuttons;
    [SerializeField] private GameObject ResponseObj;
    [SerializeField] private httpRequest httpRequestScript;
    [SerializeField] private GameObject AITutorBtn;
    [SerializeField] private GameObject textchatbutton;
    [SerializeField] private GameObject exitBtn;
    [SerializeField] private Avatar_Movement1 AvaMovementScript;
    [SerializeField] private Button PreviousQuestionButton;
    [SerializeField] private Button NextQuestionButton;
    [SerializeField] private TMP_Text ErrorMsg;
    [SerializeField] private GameObject ErrorMsgObj;
    [SerializeField]
    private UserData userDataScript;

    [SerializeField]
    private string token = "";
    /// <summary>
    /// Cards in the order the API returned them; currentQuestionIndex and the submit check both
    /// index into this list.
    /// </summary>
    private List<AssessmentQuest> assessmentQuestQuestions = new List<AssessmentQuest>();
    /// <summary>
    /// Kept within 0 to Count - 1 by ShowQuestionAtIndex and reset to 0 whenever the list is
    /// cleared.
    /// </summary>
    private int currentQuestionIndex;

    /// <summary>
    /// Wiring the navigation buttons here means they work before the first question set loads.
    /// </summary>
    private void Awake() {
        SetupQuestionNavigationButtons();
    }

    /// <summary>
    /// Closes the assessment and restores the normal UI and keyboard state.
    /// </summary>
    public void ExitFsilsAssessment() {
        fsilsCanvas.SetActive(false);
        AITutorBtn.SetActive(true);
        AvaMovementScript.LockKeyboard();
        uibuttons.SetActive(true);
        textchatbutton.SetActive(true);
    }

    /// <summary>
    /// The admin check runs before the request so an admin sees the exit button even if loading
    /// fails.
    /// </summary>
    public void ReqAssessmentData() {
        Debug.Log("start Req Assessment");
        fsilsCanvas.SetActive(true);
        isAdminCheck();
        StartCoroutine(RequestAssesmentDataCoroutine());
    }

    /// <summary>
    /// "10" becomes "grade=10". An empty string is ignored, so the previous grade stays; a null
    /// grade is not caught by this check and gives "grade=".
    /// </summary>
    public void DetectGrade(string grade) {
        if(grade != "") { 
            gradeLevel = "grade=" + grade;
        }
    }

    public void setAvatarMovementScript(Avatar_Movement1 AviScript)
    {
        AvaMovementScript = AviScript;
    }

    public void PrintAnswersIfComplete() {
        SubmitAssessmentAnswers();
    }

    /// <summary>
    /// A missing content object stops submission with a visible error before any answers are read.
    /// </summary>
    public void SubmitAssessmentAnswers() {
        if (AssessmentContentObj == null) {
            Debug.LogError("FsilsPopAssessment is missing AssessmentContentObj reference.");
            ErrorMsg.text = "FsilsPopAssessment is missing AssessmentContentObj reference.";
            ErrorMsgObj.SetActive(true);
            return;
        }

        List<string> answerLines = new List<string>();
        List<string> selectedAnswers = new List<string>();

        // When no cards are loaded, collection is skipped and an empty answers array is posted.
        if (assessmentQuestQuestions != null && assessmentQuestQuestions.Count > 0) {
            if (!CollectAssessmentQuestAnswers(answerLines, selectedAnswers)) {
                return;
            }
        }

        // Hides any "please answer all questions" message left from an earlier attempt.
        ErrorMsgObj.SetActive(false);

        Debug.Log("FSILS Assessment Answers:\n" + string.Join("\n", answerLines));
        StartCoroutine(PostAssessmentAnswersCoroutine(selectedAnswers));
    }

    IEnumerator PostAssessmentAnswersCoroutine(List<string> selectedAnswers) {
        if (httpRequestScript == null) {
            Debug.LogError("FsilsPopAssessment is missing httpRequest reference. FSILS answers were not posted.");
            yield break;
        }

        // Any id of zero or below is treated as missing, so nothing is posted.
        int userSysID = httpRequestScript.getUserSysID();
        if (userSysID <= 0) {
            Debug.LogError("FsilsPopAssessment could not post answers because userSysID is missing or invalid.");
            yield break;
        }

        JObject processBody = new JObject {
            ["ip_address"] = GetLocalIPv4Address(),
            ["user_id"] = userSysID,
            ["answers"] = new JArray(selectedAnswers)
        };

        string requestData = processBody.ToString(Formatting.None);
        byte[] postData = Encoding.UTF8.GetBytes(requestData);

        // A request built with the constructor has no handlers, so the raw upload and the buffer
        // download handler are attached explicitly; without the buffer the response text could not
        // be read.
        using (UnityWebRequest request = new UnityWebRequest(FsilsProcessUrl, "POST")) {
            request.uploadHandler = new UploadHandlerRaw(postData);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + token);

            yield return request.SendWebRequest();

            // The cards stay in place on failure. The prefixed error text is not JSON, so the
            // extractor falls back to showing the whole message, in red.
            if (request.result != UnityWebRequest.Result.Success) {
                string errorResponse = "FSILS assessment post failed: " + request.error + ". Response: " + request.downloadHandler.text;
                Debug.LogError("*FSILS assessment post failed: " + request.error + ". Response: " + request.downloadHandler.text);
                TMP_Text responseText = ResponseObj.GetComponent<TMP_Text>();
                responseText.color = Color.red;
                responseText.text = ExtractFsilsProcessResponseText(errorResponse); 
                RectTransform errorContentRect = ContentTransform.gameObject.GetComponent<RectTransform>();
                if (errorContentRect != null) {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(errorContentRect);
                }
                yield break;
            }

            string response = request.downloadHandler.text;
            // On success the cards are destroyed and the list reset before the summary is written,
            // and the exit button is shown so the user can leave.
            ClearAssessmentContent();
            ShowAssessmentResponseText(response);
            exitBtn.SetActive(true);
            Debug.Log("FSILS assessment post succeeded: " + response);
        }
    }
    /// <summary>
    /// The flag is lowercased first, so "True" and "TRUE" also count; this only ever shows the exit
    /// button, never hides it.
    /// </summary>
    void isAdminCheck() {
       if(userDataScript.GetAdmin().ToLower() == "true") {
            exitBtn.SetActive(true);
        }    
        
    }

    private IEnumerator RequestAssesmentDataCoroutine() {
        if (QuestionPrefab == null || AssessmentContentObj == null) {
            Debug.LogError("FsilsPopAssessment is missing QuestionPrefab or AssessmentContentObj reference.");
            yield break;
        }
        // A non-empty gradeLevel always wins, giving hsFsilsUrl plus the grade pair.
        String getUrl = "";
        if(gradeLevel != "") {
            getUrl = hsFsilsUrl+gradeLevel;
        } else {
            getUrl = FsilsAssessmentUrl;
        }
        Debug.Log(getUrl);
        using (UnityWebRequest request = UnityWebRequest.Get(getUrl)) {
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + token);

            yield return request.SendWebRequest();

            // On failure the canvas stays open and no cards are built.
            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError("FSILS assessment request failed: " + request.error);
                yield break;
            }

            Debug.Log("Request" + request);
            Debug.Log(request.downloadHandler.text);

            JObject assessmentData;
            try
            {
                assessmentData = JObject.Parse(request.downloadHandler.text);
                Debug.Log(assessmentData);
            }
            catch (JsonException exception)
            {
                Debug.LogError("Failed to parse FSILS assessment response: " + exception.Message);
                yield break;
            }

            processAssessmentData(assessmentData);
        }
    }

    /// <summary>
    /// The two endpoints name the question text field differently, so the key follows the same
    /// gradeLevel test that chose the URL.
    /// </summary>
    private void processAssessmentData(JObject AssessmentData) {
        string questionTextKey = "questiontext";
        if(gradeLevel != "") {
            questionTextKey = "question_text";
        }

        if (AssessmentData == null) {
            Debug.LogError("FSILS assessment data was null.");
            return;
        }

        // Comparing the nullable bool with true makes a missing or null "success" count as
        // failure.
        bool success = AssessmentData.Value<bool?>("success") == true;
        if (!success) {
            Debug.LogError("FSILS assessment response indicated failure.");
            return;
        }

        JArray questions = AssessmentData["results"] as JArray;

        if (questions == null) {
            Debug.LogError("FSILS assessment response did not include a valid results array.");
            return;
        }

        // Clearing first destroys old cards and empties the list, so a repeated request does not
        // append to the previous set.
        ClearAssessmentContent();

        // Cards go under ContentTransform when it is set, otherwise under AssessmentContentObj.
        Transform questionParent = ContentTransform != null ? ContentTransform : AssessmentContentObj.transform;

        foreach (JToken questionToken in questions) {
            JObject questionObject = questionToken as JObject;
            if (questionObject == null) {
                Debug.LogWarning("Skipping malformed FSILS question entry.");
                continue;
            }

            // A prefab instance without an AssessmentQuest component is destroyed at once and left
            // out of the list.
            GameObject questionCardObject = Instantiate(QuestionPrefab, questionParent);
            AssessmentQuest questionCard = questionCardObject.GetComponent<AssessmentQuest>();
            if (questionCard == null)
            {
                Debug.LogError("QuestionPrefab is missing an AssessmentQuest or AssessmentQuestion component.");
                Destroy(questionCardObject);
                continue;
            }

            // Every displayed string passes through SanitizeApiText, so a missing field shows as
            // an empty string rather than null.
            string questionTitle = SanitizeApiText(questionObject.Value<string>("name"));
            string questionText = SanitizeApiText(questionObject.Value<string>(questionTextKey));
            string answerAText = SanitizeApiText(questionObject.Value<string>("answerA"));
            string answerBText = SanitizeApiText(questionObject.Value<string>("answerB"));

            if (questionCard != null)
            {
                questionCard.PopulateQuestion(questionTitle, questionText, answerAText, answerBText);
                assessmentQuestQuestions.Add(questionCard);
                // Each card starts hidden; ShowQuestionAtIndex(0) below then activates only the
                // first.
                questionCardObject.SetActive(false);
            }
        }

        if (assessmentQuestQuestions.Count > 0)
        {
            ShowQuestionAtIndex(0);
            Debug.Log("question length: " + assessmentQuestQuestions.Count);
        }
    }

    /// <summary>
    /// Relies on clamping: on the last card this re-shows the same card instead of going past the
    /// end.
    /// </summary>
    public void ShowNextQuestion()
    {
        Debug.Log("curr: " + currentQuestionIndex);
        ShowQuestionAtIndex(currentQuestionIndex + 1);
    }

    /// <summary>
    /// On the first card the clamp keeps the index at 0.
    /// </summary>
    public void ShowPreviousQuestion()
    {
        Debug.Log("curr: " + currentQuestionIndex);
        ShowQuestionAtIndex(currentQuestionIndex - 1);
    }

    /// <summary>
    /// With 5 cards, an index of 7 clamps to 4 and -1 clamps to 0. Entries that are null, including
    /// destroyed cards under Unity's equality, are skipped while the others are toggled.
    /// </summary>
    public void ShowQuestionAtIndex(int questionIndex)
    {
        if (assessmentQuestQuestions == null || assessmentQuestQuestions.Count == 0)
        {
            RefreshNavigationButtons();
            return;
        }

        Debug.Log("passed index value: " + questionIndex);
        int clampedIndex = Mathf.Clamp(questionIndex, 0, assessmentQuestQuestions.Count - 1);
        for (int index = 0; index < assessmentQuestQuestions.Count; index++)
        {
            if (assessmentQuestQuestions[index] != null)
            {
                assessmentQuestQuestions[index].gameObject.SetActive(index == clampedIndex);
            }
        }

        currentQuestionIndex = clampedIndex;
        Debug.Log("clamped: " + currentQuestionIndex);
        RefreshNavigationButtons();
    }

    /// <summary>
    /// Removing before adding keeps exactly one subscription per button if this runs more than
    /// once.
    /// </summary>
    private void SetupQuestionNavigationButtons()
    {
        if (PreviousQuestionButton != null)
        {
            PreviousQuestionButton.onClick.RemoveListener(ShowPreviousQuestion);
            PreviousQuestionButton.onClick.AddListener(ShowPreviousQuestion);
        }

        if (NextQuestionButton != null)
        {
            NextQuestionButton.onClick.RemoveListener(ShowNextQuestion);
            NextQuestionButton.onClick.AddListener(ShowNextQuestion);
        }

        RefreshNavigationButtons();
    }

    /// <summary>
    /// With 3 cards at index 2, Previous is enabled, Next is disabled and Submit is shown; at index
    /// 0 Previous is disabled. With no cards everything is off.
    /// </summary>
    private void RefreshNavigationButtons()
    {
        bool hasQuestions = assessmentQuestQuestions != null && assessmentQuestQuestions.Count > 0;
        bool isLastQuestion = hasQuestions && currentQuestionIndex == assessmentQuestQuestions.Count - 1;

        if (PreviousQuestionButton != null)
        {
            PreviousQuestionButton.interactable = hasQuestions && currentQuestionIndex > 0;
        }

        if (NextQuestionButton != null)
        {
            NextQuestionButton.interactable = hasQuestions && currentQuestionIndex < assessmentQuestQuestions.Count - 1;
        }

        if (SubmitBtn != null)
        {
            SubmitBtn.SetActive(isLastQuestion);
        }
    }

    /// <summary>
    /// Only empties the list and index; destroying the card objects is left to
    /// ClearAssessmentContent.
    /// </summary>
    private void ResetPagedQuestions()
    {
        assessmentQuestQuestions.Clear();
        currentQuestionIndex = 0;
        RefreshNavigationButtons();
    }

    /// <summary>
    /// Stops at the first unanswered or null card, shows the error and returns false, so the caller
    /// discards any partial lists. Each answer line reads "title: label - answer text".
    /// </summary>
    private bool CollectAssessmentQuestAnswers(List<string> answerLines, List<string> selectedAnswers) {
        foreach (AssessmentQuest question in assessmentQuestQuestions) {
            if (question == null || !question.HasAnswer) {
                Debug.LogWarning("Please answer all FSILS questions before submitting.");
                ErrorMsgObj.SetActive(true);
                ErrorMsg.text = "Please answer all FSILS questions before submitting.";
                return false;
            }

            answerLines.Add(question.QuestionTitle + ": " + question.SelectedChoiceLabel + " - " + question.SelectedAnswerText);
            selectedAnswers.Add(question.SelectedChoiceLabel.ToLowerInvariant());
        }

        return true;
    }
    /// <summary>
    /// Prefers ContentTransform's RectTransform, then AssessmentContentObj's, and returns null when
    /// neither is set.
    /// </summary>
    private RectTransform questionParentRect()
    {
        if (ContentTransform != null)
        {
            return ContentTransform.gameObject.GetComponent<RectTransform>();
        }

        if (AssessmentContentObj != null)
        {
            return AssessmentContentObj.GetComponent<RectTransform>();
        }

        return null;
    }

    /// <summary>
    /// Without ContentTransform this returns before resetting, so the list and index keep their old
    /// values.
    /// </summary>
    private void ClearAssessmentContent()
    {
        if (ContentTransform == null) {
            Debug.LogError("FsilsPopAssessment is missing AssessmentContentObj reference.");
            return;
        }

        // Destroys every child of ContentTransform, working from the last index down to 0.
        for (int index = ContentTransform.childCount - 1; index >= 0; index--)
        {
            Destroy(ContentTransform.GetChild(index).gameObject);
        }

        ResetPagedQuestions();
    }

    /// <summary>
    /// Forces a layout rebuild so the content area resizes to the new text in the same frame.
    /// </summary>
    private void ShowAssessmentResponseText(string responseBody) {
        if (ContentTransform == null) {
            Debug.LogError("FsilsPopAssessment is missing contentTransform reference.");
            return;
        }

        TMP_Text responseText = ResponseObj.GetComponent<TMP_Text>();
        responseText.text = ExtractFsilsProcessResponseText(responseBody);

        RectTransform contentRect = ContentTransform.gameObject.GetComponent<RectTransform>();
        if (contentRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
        }
    }

    /// <summary>
    /// Tries, in order: a summary of the first result, then "response", then "message", then the
    /// trimmed raw body. For example, verbose_learning_modalities of "Visual, Active," gives
    /// "Learning Modalities:", "- Visual" and "- Active"; the empty piece after the last comma is
    /// dropped. A first result that yields no text falls through to the later fields.
    /// </summary>
    private static string ExtractFsilsProcessResponseText(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return "FSILS assessment response was empty.";
        }

        try
        {
            JObject responseObject = JObject.Parse(responseBody);
            JArray results = responseObject["results"] as JArray;
            // A first element that is not a JSON object is treated as no result.
            JObject firstResult = results != null && results.Count > 0 ? results[0] as JObject : null;

            if (firstResult != null)
            {
                string verboseLearningModalities = firstResult.Value<string>("verbose_learning_modalities");
                StringBuilder resultSummary = new StringBuilder();

                if (!string.IsNullOrWhiteSpace(verboseLearningModalities))
                {
                    resultSummary.AppendLine("Learning Modalities:");
                    foreach (string learningModality in verboseLearningModalities.Split(','))
                    {
                        string trimmedLearningModality = learningModality.Trim();
                        if (string.IsNullOrWhiteSpace(trimmedLearningModality))
                        {
                            continue;
                        }

                        resultSummary.AppendLine("- " + trimmedLearningModality);
                    }
                }

                AppendFsilsScore(resultSummary, "ACT_REF", firstResult["act_ref"]);
                AppendFsilsScore(resultSummary, "SEN_INT", firstResult["sen_int"]);
                AppendFsilsScore(resultSummary, "VIS_VRB", firstResult["vis_vrb"]);
                AppendFsilsScore(resultSummary, "SEQ_GLO", firstResult["seq_glo"]);

                string formattedSummary = resultSummary.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(formattedSummary))
                {
                    return formattedSummary;
                }
            }

            string responseSummary = responseObject.Value<string>("response");
            if (!string.IsNullOrWhiteSpace(responseSummary))
            {
                return responseSummary.Trim();
            }

            string messageSummary = responseObject.Value<string>("message");
            if (!string.IsNullOrWhiteSpace(messageSummary))
            {
                return messageSummary.Trim();
            }
        }
        catch (JsonException)
        {
            // Fall back to the raw response text below.
        }

        return responseBody.Trim();
    }

    /// <summary>
    /// A key absent from the result gives a null token and a JSON null is skipped, so only scores
    /// that are present get a line; a score of 3 for act_ref gives "ACT_REF: 3".
    /// </summary>
    private static void AppendFsilsScore(StringBuilder summaryBuilder, string label, JToken scoreToken)
    {
        if (summaryBuilder == null || scoreToken == null || scoreToken.Type == JTokenType.Null)
        {
            return;
        }

        summaryBuilder.AppendLine(string.Format("{0}: {1}", label, scoreToken));
    }

    /// <summary>
    /// The non-greedy pattern removes each tag on its own, then entities are decoded: "&lt;p&gt;5
    /// &amp;lt; 7&lt;/p&gt;" becomes "5 &lt; 7". Because decoding comes after stripping, encoded
    /// tags such as "&amp;lt;b&amp;gt;" remain as visible text.
    /// </summary>
    private static string SanitizeApiText(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }

        string strippedText = Regex.Replace(rawText, "<.*?>", string.Empty);
        return WebUtility.HtmlDecode(strippedText).Trim();
    }

    private static string GetLocalIPv4Address()
    {
        try
        {
            foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Unable to determine local IPv4 address for FSILS submission: " + exception.Message);
        }

        Debug.LogWarning("No local IPv4 address found for FSILS submission. Using 127.0.0.1.");
        return "127.0.0.1";
    }

}
