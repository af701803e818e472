/*
 * Runs a networked pre-assessment chat: a button switches between the tutor view and the
 * pre-assessment view, and client prompts go through a Mirror command to the server. The server
 * swaps the claimed user id and admin flag for those of the sender's signed-in connection, posts a
 * JSON body to the pre-assessment HTTP endpoint with a bearer key, and parses the reply. When the
 * reply's status is "generating", the server shows the partial text to that client and polls the
 * endpoint every 30 seconds until another status arrives or a request fails. Replies, progress and
 * errors reach only the sending client through target RPCs, which add colored text entries to the
 * conversation list and store activeConversationId, so later prompts continue the same
 * conversation.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class AIPreAssessment : NetworkBehaviour
{
    private const string PreAssessmentEndpoint = "http://localhost:52000/assessment/pre";
    [Header("UI")]
    [SerializeField] private TMP_InputField promptInputField;
    [SerializeField] private TMP_InputField TutorPromptInputField;
    [SerializeField] private TMP_Text Title;
    [SerializeField] private GameObject PromptViewport;
    [SerializeField] private GameObject PreassessmentViewport;
    [SerializeField] private GameObject ConvoContent;
    [SerializeField] private RectTransform convoContentRect;
    [SerializeField] private GameObject PreAssessmentPanel;
    [SerializeField] private GameObject TutorModeBtn;
    [SerializeField] private GameObject NewConvoBtn;
    [SerializeField] private GameObject SendPromptBtn;
    [SerializeField] private GameObject SendPre_promptBtn;
    [SerializeField] private GameObject LoadingUI;
    [SerializeField] private TMP_Text PreToggleBtnText;
    [SerializeField] private float fontSize = 12f;
    [SerializeField] private UserData UserDataScript;
    /// <summary>
    /// Admin flag string fetched from UserDataScript on the first panel open and then cached on the
    /// client; it is sent with each prompt, but the server command overwrites it with the signed-in
    /// connection's value.
    /// </summary>
    private string isAdmin = "";


    [SerializeField] private httpRequest httpReqScript;

    [Header("Text Colors")]
    [SerializeField] private Color userTextColor = new Color32(21, 101, 192, 255);
    [SerializeField] private Color apiTextColor = new Color32(230, 81, 0, 255);

    [Header("API")]
    [SerializeField] private string apiKey = "";
    /// <summary>
    /// Set on the client only by the response and progress RPCs, and only when they carry a
    /// non-blank id. While it stays empty, opening the panel starts a new pre-assessment. Each
    /// prompt sends it back, and the server adds conversation_id to the payload when it is
    /// non-blank.
    /// </summary>
    private string activeConversationId = string.Empty;

    /// <summary>
    /// Shows the pre-assessment view and hides the tutor controls when that view is hidden;
    /// otherwise it restores the tutor view and returns. Only the opening path can start a
    /// pre-assessment, and only before any conversation id has been received, so reopening after a
    /// reply just switches views.
    /// </summary>
    public void openPreassessmentPanel(){
        if(isAdmin == string.Empty){
            isAdmin = UserDataScript.GetAdmin();
        }
        if(PreassessmentViewport.activeSelf == false){
            Title.text = "PreAssessment";
            PreassessmentViewport.SetActive(true);
            PromptViewport.SetActive(false);
            TutorModeBtn.SetActive(false);
            NewConvoBtn.SetActive(false);
            SendPromptBtn.SetActive(false);
            SendPre_promptBtn.SetActive(true);
            PreToggleBtnText.text = "Back to Tutor";
        }else{
            Title.text = "Tutor Conversation";
            PromptViewport.SetActive(true);
            PreassessmentViewport.SetActive(false);
            TutorModeBtn.SetActive(true);
            NewConvoBtn.SetActive(true);
            SendPromptBtn.SetActive(true);
            SendPre_promptBtn.SetActive(false);
            PreToggleBtnText.text = "Take Assessment";
            return;
        }
        // The automatic start runs the same guards as SendPreAssessmentPromptFromInputField and
        // sends the fixed prompt "preassessment" through the same command.
        if(activeConversationId == string.Empty){
            if (!NetworkClient.active)
            {
                Debug.LogWarning("AIPreAssessment: Client is not active.");
                return;
            }

            if (promptInputField == null)
            {
                Debug.LogError("AIPreAssessment: promptInputField is not assigned.");
                return;
            }

            if (ConvoContent == null)
            {
                Debug.LogError("AIPreAssessment: ConvoContent is not assigned.");
                return;
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Debug.LogError("AIPreAssessment: API key is not configured.");
                return;
            }

            if (httpReqScript == null)
            {
                Debug.LogError("AIPreAssessment: httpRequest reference is not assigned.");
                return;
            }

            int userId = httpReqScript.getUserSysID();
            if (userId <= 0)
            {
                Debug.LogError("AIPreAssessment: A valid user id is required before starting a preassessment.");
                return;
            }

            string userPrompt = "preassessment";
            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                Debug.LogWarning("AIPreAssessment: Input field is empty.");
                return;
            }

            // The prompt is echoed locally in the user color before the server answers. Loading is
            // shown and the send button hidden until one of the target RPCs restores them.
            CreateResponseTextEntry(userPrompt, userTextColor);
            promptInputField.text = string.Empty;
            LoadingUI.SetActive(true);
            SendPre_promptBtn.SetActive(false);
            CmdSubmitPreAssessmentPrompt(userPrompt, userId.ToString(), isAdmin, activeConversationId);
        }
    }

    /// <summary>
    /// Sends the typed prompt. Each guard logs and returns before any UI change, so a failed check
    /// leaves the field text in place. A user id of 0 or below blocks sending on the client.
    /// </summary>
    public void SendPreAssessmentPromptFromInputField()
    {
        if (!NetworkClient.active)
        {
            Debug.LogWarning("AIPreAssessment: Client is not active.");
            return;
        }

        if (promptInputField == null)
        {
            Debug.LogError("AIPreAssessment: promptInputField is not assigned.");
            return;
        }

        if (ConvoContent == null)
        {
            Debug.LogError("AIPreAssessment: ConvoContent is not assigned.");
            return;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Debug.LogError("AIPreAssessment: API key is not configured.");
            return;
        }

        if (httpReqScript == null)
        {
            Debug.LogError("AIPreAssessment: httpRequest reference is not assigned.");
            return;
        }

        int userId = httpReqScript.getUserSysID();
        if (userId <= 0)
        {
            Debug.LogError("AIPreAssessment: A valid user id is required before starting a preassessment.");
            return;
        }

        // Trimmed, so "  hi  " is sent as "hi"; text made only of spaces becomes empty and is
        // rejected below.
        string userPrompt = promptInputField.text.Trim();
        if (string.IsNullOrWhiteSpace(userPrompt))
        {
            Debug.LogWarning("AIPreAssessment: Input field is empty.");
            return;
        }

        CreateResponseTextEntry(userPrompt, userTextColor);
        promptInputField.text = string.Empty;
        LoadingUI.SetActive(true);
        SendPre_promptBtn.SetActive(false);
        CmdSubmitPreAssessmentPrompt(userPrompt, userId.ToString(),isAdmin, activeConversationId);
    }

    /// <summary>
    /// requiresAuthority = false lets any client call this on this object. Mirror fills sender with
    /// the calling connection, and every reply RPC is aimed at that connection.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSubmitPreAssessmentPrompt(string prompt, string userId, string adminStr, string conversationId, NetworkConnectionToClient sender = null)
    {
        Debug.Log("user prompt: "+prompt);
        if (sender == null)
        {
            Debug.LogWarning("AIPreAssessment: sender connection was null.");
            TargetReceivePreAssessmentError(sender, "connection error");
            return;
        }

        // The user id and admin flag the sender's connection signed in with stand, not the ones it sent.
        int signedInUserId = UserDataScript.GetSignedInUserId(sender);
        // A signed-in id of 0 or below becomes empty, so the blank check below rejects the request
        // with an error sent to the sender.
        userId = signedInUserId > 0 ? signedInUserId.ToString() : string.Empty;
        adminStr = UserDataScript.GetSignedInAdmin(sender);

        // These checks run again on the server because command arguments come from the client.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            TargetReceivePreAssessmentError(sender, "Prompt cannot be empty.");
            return;
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            TargetReceivePreAssessmentError(sender, "A valid user id is required before starting a preassessment.");
            return;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            TargetReceivePreAssessmentError(sender, "Preassessment API key is not configured on the server.");
            return;
        }

        // The HTTP work runs as a server coroutine so the command returns at once; the sender
        // connection is passed along so results can be addressed to it.
        StartCoroutine(SendPreAssessmentServerCoroutine(prompt, userId, adminStr, conversationId, sender));
    }

    /// <summary>
    /// Builds the first request. user_id, prompt and isAdministrator are always included.
    /// conversation_id is added only when non-blank, so the first request of a conversation omits
    /// it.
    /// </summary>
    [Server]
    private IEnumerator SendPreAssessmentServerCoroutine(string prompt, string userId, string isAdmin, string conversationId, NetworkConnectionToClient target)
    {
        Debug.Log("endpoint "+ PreAssessmentEndpoint);
        Debug.Log("userid: "+userId);
        Debug.Log("isAdministrator: "+isAdmin);
        Dictionary<string, object> payload = new Dictionary<string, object>
        {
            { "user_id", userId },
            { "prompt", prompt },
            { "isAdministrator", isAdmin}
        };

        if (!string.IsNullOrWhiteSpace(conversationId))
        {
            payload["conversation_id"] = conversationId;
            Debug.Log("convoID: "+conversationId);
        }
        Debug.Log("sending pre assesment prompt");


        string jsonPayload = JsonConvert.SerializeObject(payload);
        byte[] body = System.Text.Encoding.UTF8.GetBytes(jsonPayload);

        using (UnityWebRequest request = new UnityWebRequest(PreAssessmentEndpoint, UnityWebRequest.kHttpVerbPOST))
        {
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", $"Bearer {apiKey}");

            // Waits for the request to finish. Any result other than Success reports the HTTP code
            // and error text to the client; the response body goes only to the server log.
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                string errorText = $"Preassessment request failed ({request.responseCode}): {request.error}";
                Debug.LogError(errorText + "\n" + request.downloadHandler.text);
                TargetReceivePreAssessmentError(target, errorText);
                yield break;
            }
            Debug.Log("respText: "+request.downloadHandler.text);

            if (!TryParsePreAssessmentResponse(request.downloadHandler.text, out string replyText, out string parsedConversationId, out string preassessmentStatus, out string parseError))
            {
                TargetReceivePreAssessmentError(target, parseError);
                yield break;
            }

            // An id in the reply wins; otherwise the id that was sent is kept. For example,
            // sending "abc" and getting a reply with no conversation_id still targets "abc".
            string effectiveConversationId = string.IsNullOrWhiteSpace(parsedConversationId)
                ? conversationId
                : parsedConversationId;

            if (string.IsNullOrWhiteSpace(replyText))
            {
                Debug.Log("(No response text found in preassessment API payload.)");
                replyText = "(No response text found in preassessment API payload.)";
            }

            // The status is compared case-insensitively, so "Generating" also starts polling. Poll
            // requests carry an empty prompt and identify the conversation only by its id, so a
            // blank id ends with an error. The progress RPC shows the partial text and stores the
            // id. The loading RPC keeps the send button hidden. The poll coroutine then runs on
            // its own, and this one ends.
            if (string.Equals(preassessmentStatus, "generating", System.StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(effectiveConversationId))
                {
                    TargetReceivePreAssessmentError(target, "Preassessment polling requires a conversation_id.");
                    yield break;
                }
                TargetReceivePreAssessmentProgress(target, replyText, effectiveConversationId);
                TargetSetPreAssessmentLoading(target, true);
                StartCoroutine(PollPreAssessmentEndpointAndContinueCoroutine(userId, isAdmin, target, effectiveConversationId));
                yield break;
            }

            // Any other status, including a missing one, is treated as final.
            TargetReceivePreAssessmentResponse(target, replyText, effectiveConversationId);
        }
    }

    /// <summary>
    /// Loops by waiting 30 seconds before each request and reposting with an empty prompt, the same
    /// user id, admin flag and conversation id. It repeats while the status is "generating". It
    /// ends after the first failed request, the first parse error or the first reply with another
    /// status.
    /// </summary>
    [Server]
    private IEnumerator PollPreAssessmentEndpointAndContinueCoroutine(string userId, string isAdmin, NetworkConnectionToClient target, string conversationId)
    {
        while (true)
        {
            yield return new WaitForSeconds(30f);

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "user_id", userId },
                { "prompt", "" },
                { "isAdministrator", isAdmin}
            };

            // Always set here, unlike the first request, because the generating branch only starts
            // polling with a non-blank id.
            payload["conversation_id"] = conversationId;
            Debug.Log("endpoint "+ PreAssessmentEndpoint);
            Debug.Log("userid: "+userId);

            Debug.Log("convoID: "+conversationId);

            string jsonPayload = JsonConvert.SerializeObject(payload);
            byte[] body = System.Text.Encoding.UTF8.GetBytes(jsonPayload);

            using (UnityWebRequest request = new UnityWebRequest(PreAssessmentEndpoint, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(body);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", $"Bearer {apiKey}");

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string errorText = $"Preassessment polling request failed ({request.responseCode}): {request.error}";
                    Debug.LogError(errorText + "\n" + request.downloadHandler.text);
                    TargetReceivePreAssessmentError(target, errorText);
                    yield break;
                }
                Debug.Log("resp data: "+request.downloadHandler.text);
                if (!TryParsePreAssessmentResponse(request.downloadHandler.text, out string replyText, out string parsedConversationId, out string preassessmentStatus, out string parseError))
                {
                    TargetReceivePreAssessmentError(target, parseError);
                    yield break;
                }

                string effectiveConversationId = string.IsNullOrWhiteSpace(parsedConversationId)
                    ? conversationId
                    : parsedConversationId;

                if (string.IsNullOrWhiteSpace(replyText))
                {
                    Debug.Log("(No response text found in preassessment API payload.)");
                    replyText = "(No response text found in preassessment API payload.)";
                }

                // While still generating, the new reply text is not shown; only the loading state
                // is set again.
                if (string.Equals(preassessmentStatus, "generating", System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log($"Preassessment status is '{preassessmentStatus}'. Checking again in 30 seconds.");
                    TargetSetPreAssessmentLoading(target, true);
                    continue;
                }

                // The final reply carries effectiveConversationId, which replaces the client's
                // stored id if the endpoint returned a different one.
                TargetReceivePreAssessmentResponse(target, replyText, effectiveConversationId);
                yield break;
            }
        }
    }

    /// <summary>
    /// Runs on the target client only: it clears loading, re-enables the send button, stores a
    /// non-blank id and appends the reply in the API color.
    /// </summary>
    [TargetRpc]
    private void TargetReceivePreAssessmentResponse(NetworkConnection target, string responseText, string conversationId)
    {
        LoadingUI.SetActive(false);
        SendPre_promptBtn.SetActive(true);
        if (!string.IsNullOrWhiteSpace(conversationId))
        {
            activeConversationId = conversationId;
        }
        Debug.Log("Preassessment API response: " + responseText);
        CreateResponseTextEntry(responseText, apiTextColor);
    }

    /// <summary>
    /// Unlike the final response, this leaves the loading state and the send button unchanged; the
    /// server follows it with TargetSetPreAssessmentLoading.
    /// </summary>
    [TargetRpc]
    private void TargetReceivePreAssessmentProgress(NetworkConnection target, string responseText, string conversationId)
    {
        if (!string.IsNullOrWhiteSpace(conversationId))
        {
            activeConversationId = conversationId;
        }
        Debug.Log("Preassessment API progress response: " + responseText);
        CreateResponseTextEntry(responseText, apiTextColor);
    }

    [TargetRpc]
    private void TargetSetPreAssessmentLoading(NetworkConnection target, bool isLoading)
    {
        LoadingUI.SetActive(isLoading);
        SendPre_promptBtn.SetActive(!isLoading);
    }

    /// <summary>
    /// Restores the send controls so the user can retry, and adds the prefixed error text to the
    /// conversation.
    /// </summary>
    [TargetRpc]
    private void TargetReceivePreAssessmentError(NetworkConnection target, string errorText)
    {
        LoadingUI.SetActive(false);
        SendPre_promptBtn.SetActive(true);
        Debug.LogError("[Preassessment Error] " + errorText);
        CreateResponseTextEntry("[Preassessment Error] " + errorText, apiTextColor);
    }

    /// <summary>
    /// Adds one new TextMeshPro child under ConvoContent for each message; passing false to
    /// SetParent keeps the new object's local layout values. The ContentSizeFitter sets the height
    /// to the text's preferred height, and the forced rebuild of convoContentRect updates the
    /// layout in the same frame, so the list height includes the new entry. Nothing here removes
    /// older entries.
    /// </summary>
    private void CreateResponseTextEntry(string text, Color textColor)
    {
        if (ConvoContent == null)
        {
            Debug.LogError("AIPreAssessment: ConvoContent is not assigned.");
            return;
        }

        GameObject textObject = new GameObject("PreAssessmentText");
        textObject.transform.SetParent(ConvoContent.transform, false);

        TextMeshProUGUI field = textObject.AddComponent<TextMeshProUGUI>();
        field.text = text;
        field.color = textColor;
        field.fontSize = fontSize;
        field.enableWordWrapping = true;
        field.alignment = TextAlignmentOptions.TopLeft;

        ContentSizeFitter fitter = textObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        if (convoContentRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(convoContentRect);
        }
    }

    /// <summary>
    /// Reads three fields from the reply: response, conversation_id and
    /// preassessment_status.status. Missing fields give empty strings. It returns false only on a
    /// JsonException, such as a non-JSON body. The out values are set to empty first, so they are
    /// defined on failure. For example,
    /// {"response":"Q1","preassessment_status":{"status":"generating"}} gives text "Q1", an empty
    /// id and the status "generating".
    /// </summary>
    private static bool TryParsePreAssessmentResponse(string json, out string responseText, out string conversationId, out string preassessmentStatus, out string errorText)
    {
        responseText = string.Empty;
        conversationId = string.Empty;
        preassessmentStatus = string.Empty;
        errorText = string.Empty;

        try
        {
            JObject root = JObject.Parse(json);
            JToken responseToken = root["response"];

            // JToken.ToString returns a string token's value as is; a non-string response, such as
            // an object, becomes its JSON text.
            responseText = responseToken?.ToString() ?? string.Empty;

            conversationId = root["conversation_id"]?.ToString() ?? string.Empty;
            preassessmentStatus = root["preassessment_status"]?["status"]?.ToString() ?? string.Empty;
            return true;
        }
        catch (JsonException e)
        {
            errorText = "Failed to parse preassessment API response JSON: " + e.Message;
            return false;
        }
    }
}
