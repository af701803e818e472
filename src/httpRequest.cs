/*
 * The QuizBoard's request component. It keeps the signed-in user's id and web token, and runs a
 * quiz picked from a chair's list on the course platform's web service: startQuizGetData resumes
 * the user's open attempt (CheckAttempts) or starts one, and shows each question of the attempt as
 * an AssessmentQuestion with its two choices read from the question's HTML. SubmitQuizDataNew_2
 * sends the picked choices, finishes the attempt and shows the grade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class httpRequest : MonoBehaviour
{
    private const string WebServiceUrl = "https://campus-learning.example/moodle4/webservice/rest/server.php?";
    [SerializeField] private TMP_Text quizNameText;
    [SerializeField] private TMP_Text quizMessageText;
    [SerializeField] private Transform quizContent;
    [SerializeField] private GameObject questionPrefab;
    [SerializeField] private CheckAttempts checkAttemptsScript;

    private int userSysID;
    private string webToken = "";
    private int attemptId;
    private string uniqueId = "";
    private readonly List<QuizQuestion> quizQuestions = new List<QuizQuestion>();

    private class QuizQuestion
    {
        public AssessmentQuestion question;
        public int slot;
        public string valueA;
        public string valueB;
    }

    public void setUserSysID(int id)
    {
        userSysID = id;
    }

    public int getUserSysID()
    {
        return userSysID;
    }

    public void GetTokenFromHandler(string token)
    {
        webToken = token;
    }

    public void startQuizGetData(int quizId, string quizName)
    {
        StartCoroutine(StartQuizCoroutine(quizId, quizName));
    }

    public void SubmitQuizDataNew_2()
    {
        foreach (QuizQuestion quizQuestion in quizQuestions)
        {
            if (!quizQuestion.question.HasAnswer)
            {
                quizMessageText.text = "Please answer all questions before submitting.";
                return;
            }
        }

        StartCoroutine(SubmitQuizCoroutine());
    }

    private IEnumerator StartQuizCoroutine(int quizId, string quizName)
    {
        for (int index = quizContent.childCount - 1; index >= 0; index--)
        {
            Destroy(quizContent.GetChild(index).gameObject);
        }
        quizQuestions.Clear();
        quizNameText.text = quizName;
        quizMessageText.text = "";

        // An open attempt comes back as "attemptId|uniqueId", so a reopened quiz resumes it.
        string openAttempt = checkAttemptsScript.checkQuizAttempt(quizId, userSysID);
        if (openAttempt != "")
        {
            string[] ids = openAttempt.Split('|');
            attemptId = int.Parse(ids[0]);
            uniqueId = ids[1];
            Debug.Log("resuming quiz attempt " + attemptId);
        }
        else
        {
            JObject started = null;
            yield return CallWebService("mod_quiz_start_attempt", "quizid=" + quizId, reply => started = reply);
            if (started == null)
            {
                quizMessageText.text = "The quiz could not be started.";
                yield break;
            }
            attemptId = started["attempt"].Value<int>("id");
            uniqueId = started["attempt"].Value<string>("uniqueid");
            Debug.Log("started quiz attempt " + attemptId);
        }

        JObject attemptData = null;
        yield return CallWebService("mod_quiz_get_attempt_data", "attemptid=" + attemptId + "&page=0", reply => attemptData = reply);
        if (attemptData == null)
        {
            quizMessageText.text = "The quiz questions could not be loaded.";
            yield break;
        }

        foreach (JToken questionData in attemptData["questions"])
        {
            HtmlDocument html = new HtmlDocument();
            html.LoadHtml(questionData.Value<string>("html"));
            string questionText = HtmlEntity.DeEntitize(html.DocumentNode.SelectSingleNode("//div[contains(@class,'qtext')]").InnerText).Trim();
            HtmlNodeCollection choices = html.DocumentNode.SelectNodes("//input[@type='radio']");
            string[] labels = new string[2];
            for (int index = 0; index < 2; index++)
            {
                HtmlNode label = html.DocumentNode.SelectSingleNode("//label[@for='" + choices[index].GetAttributeValue("id", "") + "']");
                labels[index] = HtmlEntity.DeEntitize(label.InnerText).Trim();
            }

            int slot = questionData.Value<int>("slot");
            AssessmentQuestion question = Instantiate(questionPrefab, quizContent).GetComponent<AssessmentQuestion>();
            question.populateQuestion("Question " + slot, questionText, labels[0], labels[1], quizContent);
            quizQuestions.Add(new QuizQuestion
            {
                question = question,
                slot = slot,
                valueA = choices[0].GetAttributeValue("value", ""),
                valueB = choices[1].GetAttributeValue("value", "")
            });
        }
    }

    private IEnumerator SubmitQuizCoroutine()
    {
        StringBuilder parameters = new StringBuilder("attemptid=" + attemptId + "&finishattempt=1");
        for (int index = 0; index < quizQuestions.Count; index++)
        {
            QuizQuestion quizQuestion = quizQuestions[index];
            string value = quizQuestion.question.SelectedChoiceLabel == "A" ? quizQuestion.valueA : quizQuestion.valueB;
            parameters.Append($"&data[{index}][name]=q{uniqueId}:{quizQuestion.slot}_answer&data[{index}][value]={value}");
        }

        JObject processed = null;
        yield return CallWebService("mod_quiz_process_attempt", parameters.ToString(), reply => processed = reply);
        JObject review = null;
        if (processed != null)
        {
            yield return CallWebService("mod_quiz_get_attempt_review", "attemptid=" + attemptId, reply => review = reply);
        }
        if (review == null)
        {
            quizMessageText.text = "The quiz could not be submitted.";
            yield break;
        }

        quizQuestions.Clear();
        quizMessageText.text = "Grade: " + review.Value<string>("grade");
        Debug.Log("quiz attempt " + attemptId + " finished with grade " + review.Value<string>("grade"));
    }

    // Calls one web-service function; the reply is null when the request failed or the service
    // answered with an exception.
    private IEnumerator CallWebService(string function, string parameters, Action<JObject> onReply)
    {
        string url = WebServiceUrl + $"wstoken={webToken}&" + $"moodlewsrestformat=json&" + $"wsfunction={function}&" + parameters;
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            JObject reply = null;
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(function + " failed: " + www.error);
            }
            else
            {
                reply = JObject.Parse(www.downloadHandler.text);
                if (reply["exception"] != null)
                {
                    Debug.LogError(function + " failed: " + reply.Value<string>("message"));
                    reply = null;
                }
            }
            onReply(reply);
        }
    }
}
