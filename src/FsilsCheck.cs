/*
 * Decides whether the current user still has to take the FSILS assessment and, if not, brings back
 * the normal interface. FsilsAssessmentCheck reads the user's email from UserData and starts a
 * coroutine that fetches a results list and looks for that email, ignoring case and surrounding
 * spaces. A match calls LockKeyboard on the avatar movement script and shows the UI buttons, so
 * that script must be assigned, possibly through setAvatarMovementScript, before a match arrives.
 * No match hands off to FsilsPopAssessment.ReqAssessmentData. FsilsChecker handles a yes/no
 * prompt: either answer hides the prompt, and only a yes starts the assessment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class FsilsCheck : MonoBehaviour
{
    private const string FsilsCheckUrl = "https://learning-portal.example/wp-json/custom-api/v1/fsils";
    [SerializeField] GameObject fsilsCheckObj;
    [SerializeField] GameObject buttons;
    [SerializeField] GameObject AITutorBtn;
    [SerializeField] GameObject textchatbutton;
    [SerializeField] FsilsPopAssessment FsilsPopAssessmentScript;
    [SerializeField] private UserData userDataScript;
    [SerializeField] Avatar_Movement1 AvaMovementScript;
    /// <summary>
    /// Sent as the bearer token on the results request.
    /// </summary>
    [SerializeField]
    private string Token = "";

    public void setAvatarMovementScript(Avatar_Movement1 AviScript)
    {
        AvaMovementScript = AviScript;
    }

    /// <summary>
    /// Both branches hide the prompt object; only a true answer first requests the assessment
    /// questions.
    /// </summary>
    public void FsilsChecker(bool ans)
    {
        if (!ans) {
            fsilsCheckObj.SetActive(false);
        }
        if (ans) {
            FsilsPopAssessmentScript.ReqAssessmentData();
            fsilsCheckObj.SetActive(false);
        }
    }

    public void FsilsAssessmentCheck() {
        if (userDataScript == null) {
            Debug.LogError("FsilsCheck is missing UserData reference. FSILS assessment check was not run.");
            return;
        }

        string userEmail = userDataScript.getUserEmail();
        if (string.IsNullOrWhiteSpace(userEmail)) {
            Debug.LogError("FsilsCheck could not run because the current user email is missing.");
            return;
        }
        // The email is trimmed here and each result email is trimmed at the comparison, so stray
        // spaces on either side do not prevent a match.
        StartCoroutine(FsilsAssessmentCheckCoroutine(userEmail.Trim()));
    }
   
    private IEnumerator FsilsAssessmentCheckCoroutine(string userEmail) {
        using (UnityWebRequest request = UnityWebRequest.Get(FsilsCheckUrl)) {
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + Token);

            // The coroutine pauses here until the request finishes; the checks below run on a
            // later frame.
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError("FSILS assessment check failed: " + request.error + ". Response: " + request.downloadHandler.text);
                yield break;
            }

            JObject responseData;
            try {
                responseData = JObject.Parse(request.downloadHandler.text);
            } catch (JsonException exception) {
                Debug.LogError("Failed to parse FSILS assessment check response: " + exception.Message);
                yield break;
            }

            // A missing or null "success" value becomes false, so it is treated the same as an
            // explicit failure.
            if (!responseData.Value<bool?>("success").GetValueOrDefault()) {
                Debug.LogError("FSILS assessment check response indicated failure.");
                yield break;
            }

            // The "as" cast yields null when "results" is absent or is not an array, which the
            // next check reports.
            JArray results = responseData["results"] as JArray;
            if (results == null) {
                Debug.LogError("FSILS assessment check response did not include a valid results array.");
                yield break;
            }

            bool userFound = false;
            foreach (JToken result in results) {
                // Entries without an Email give null, and string.Equals(null, userEmail) is false,
                // so those entries never match.
                string resultEmail = result.Value<string>("Email")?.Trim();
                if (string.Equals(resultEmail, userEmail, StringComparison.OrdinalIgnoreCase)) {
                    userFound = true;
                    break;
                }
            }

            if (userFound) {
                Debug.Log("User has taken the FSILS assessment");
                AvaMovementScript.LockKeyboard();
                buttons.SetActive(true);
                AITutorBtn.SetActive(true);
                textchatbutton.SetActive(true);
                textchatbutton.SetActive(true);
            } else {
                Debug.Log("FSILS assessments have not been taken");
                FsilsPopAssessmentScript.ReqAssessmentData();
            }
        }
    }
}
