/*
 * Runs an AI tutor chat over Mirror networking. On the client, the UI collects a prompt and a
 * Command carries it to the server. The server posts it as JSON to a local HTTP service, keeps the
 * transcript in per-user in-memory stores, and returns the reply to the asking connection through
 * TargetRpcs. Threads are keyed by a local key until the service returns a conversation_id, and a
 * session's active id decides whether the next prompt continues a thread or opens a new one. A
 * reply containing the ready-signal phrase starts 30-second polling of an assessment status
 * endpoint, which re-posts an empty prompt once the status is ready. Administrator connections can
 * list users, conversation summaries and full transcripts, each delivered as a JSON string to the
 * admin view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class AIPrompt_Tutor : NetworkBehaviour {
    /// <summary>
    /// BuildConversationPreview keeps at most this many words of a thread's first prompt. A
    /// seven-word prompt becomes its first five words followed by "...".
    /// </summary>
    private const int ConversationPreviewWordLimit = 5;
    private const string AdminLogPrefix = "[AIPrompt_Tutor]";
    private const string TutorEndpoint = "http://127.0.0.1:52000/tutor";
    /// <summary>
    /// ContainsAssessmentReadySignal looks for this exact wording, case-insensitively, anywhere in
    /// a reply. Only a reply containing it starts assessment status polling, so the text must match
    /// what the service sends word for word.
    /// </summary>
    private const string AssessmentReadySignalPhrase = "I've got your ready signal, so I'll start the assessment as soon as it's ready";
    private const string AssessmentStatusEndpoint = "http://127.0.0.1:52000/assessment/post/status";

    /// <summary>
    /// When true, SendPromptServerCoroutine makes no HTTP call. It gives the thread the
    /// conversation id "testid" and answers with a fixed test reply.
    /// </summary>
    [SerializeField] private bool editorTest;
    [Header("UI")]
    [SerializeField] TMP_InputField promptInputField;
    [SerializeField] GameObject content;
    [SerializeField] RectTransform contentRect;
    [SerializeField] GameObject UIObj;
    [SerializeField] GameObject ConversationList;
    [SerializeField] httpRequest httpReqScript;
    [SerializeField] UserData userDataScript;
    [SerializeField] AdminAITutorView adminTutorView;
    [SerializeField] AITutorNPC tutorNpc;
    /// <summary>
    /// Point size used for every transcript line and every conversation list entry created in code.
    /// </summary>
    [SerializeField] float fontSize = 12.0f;
    [SerializeField] GameObject webRelated;
    /// <summary>
    /// Set false when a new thread starts, true when a reply arrives, and true when a loaded thread
    /// has at least one message.
    /// </summary>
    private bool hasPromptInCurrentThread;

    [SerializeField] TMP_Text CurrentAPISelectedMsg;
    [SerializeField] GameObject LearningObjUIBlock;
    [SerializeField] TMP_Text tutorModeBtnText;

    /// <summary>
    /// When false, TargetAddConversationPreview still records the active conversation id but adds
    /// no row to ConversationList.
    /// </summary>
    [SerializeField] bool ActivateConvoList;

    [Header("Text Colors")]
    [SerializeField] private Color userTextColor = new Color32(21, 101, 192, 255);
    [SerializeField] private Color apiTextColor = new Color32(230, 81, 0, 255);
    [SerializeField] GameObject LoadingObj;

    [Header("API")]
    [SerializeField] private string endpoint = "http://127.0.0.1:52000/prompt";
    /// <summary>
    /// Sent as a Bearer token on the server's prompt and status requests. Only the server
    /// instance's value is used, and when it is blank CmdSubmitPrompt refuses every prompt.
    /// </summary>
    [SerializeField] private string apiKey = "";
    /// <summary>
    /// One row of the admin user list. GetAdminTutorUsers fills Username with the UserId when no
    /// name has been recorded.
    /// </summary>
    [System.Serializable]
    public class AdminTutorUserSummary
    {
        public string UserId;
        public string Username;
    }

    /// <summary>
    /// One row of the admin conversation list, built only for threads that already have a service
    /// conversation id.
    /// </summary>
    [System.Serializable]
    public class AdminConversationSummary
    {
        public string ConversationId;
        public string PreviewText;
    }

    /// <summary>
    /// Full transcript of one thread, sent to an administrator as JSON together with the owner's id
    /// and name.
    /// </summary>
    [System.Serializable]
    public class AdminConversationThreadPayload
    {
        public string UserId;
        public string Username;
        public string ConversationId;
        public string PreviewText;
        public List<AdminConversationMessagePayload> Messages = new List<AdminConversationMessagePayload>();
    }

    [System.Serializable]
    public class AdminConversationMessagePayload
    {
        public string Role;
        public string Text;
    }

    /// <summary>
    /// One server-side transcript entry. The shown code writes the roles "user", "systemresp" and
    /// "error".
    /// </summary>
    private class ConversationMessage
    {
        public string Role;
        public string Text;
    }

    /// <summary>
    /// ThreadKey is the key under which the thread sits in ConversationsById. It starts as a
    /// "local-" key and becomes the service conversation id once SetConversationIdForThread runs.
    /// ConversationId stays empty until then.
    /// </summary>
    private class ConversationThread
    {
        public string ThreadKey;
        public string ConversationId;
        public string PreviewText;
        public readonly List<ConversationMessage> Messages = new List<ConversationMessage>();
    }

    /// <summary>
    /// Per-user server state. ActiveConversationId holds the key of the thread the next prompt
    /// extends, and an empty value makes the next prompt open a new thread. NextLocalThreadId
    /// numbers the local keys.
    /// </summary>
    private class UserConversationStore
    {
        public string UserId;
        public string Username;
        public string ActiveConversationId;
        public int NextLocalThreadId = 1;
        public readonly Dictionary<string, ConversationThread> ConversationsById = new Dictionary<string, ConversationThread>();
    }

    /// <summary>
    /// Wrapper types like this one are serialised with Json.NET into a single string, which is what
    /// the TargetRpcs carry.
    /// </summary>
    [System.Serializable]
    private class AdminTutorUserListPayload
    {
        public List<AdminTutorUserSummary> Users = new List<AdminTutorUserSummary>();
    }

    [System.Serializable]
    private class AdminConversationSummaryListPayload
    {
        public string UserId;
        public List<AdminConversationSummary> Conversations = new List<AdminConversationSummary>();
    }

    /// <summary>
    /// Shape of a thread sent back to its own user so the client can redraw the transcript.
    /// </summary>
    [System.Serializable]
    private class ConversationThreadPayload
    {
        public string ConversationId;
        public string PreviewText;
        public List<ConversationMessagePayload> Messages = new List<ConversationMessagePayload>();
    }

    [System.Serializable]
    private class ConversationMessagePayload
    {
        public string Role;
        public string Text;
    }

    /// <summary>
    /// Server-side only: filled by the Commands and the prompt coroutine and keyed by the decimal
    /// string of the signed-in user id. The key never changes, even when session.UserId is later
    /// replaced by the service's user_id.
    /// </summary>
    private readonly Dictionary<string, UserConversationStore> sessionsByUserId = new Dictionary<string, UserConversationStore>();
    /// <summary>
    /// Client-side map holding one conversation list row per conversation id, so a repeated preview
    /// updates the existing row instead of adding another.
    /// </summary>
    private readonly Dictionary<string, GameObject> previewEntriesByConversationId = new Dictionary<string, GameObject>();
    /// <summary>
    /// Conversation the client considers open. RequestOpenConversation ignores clicks on it, and
    /// StartNewConversationThread clears it.
    /// </summary>
    private string clientActiveConversationId = string.Empty;

    /// <summary>
    /// Flips the chat panel between shown and hidden.
    /// </summary>
    public void ActivateUI() {
        if (UIObj.activeSelf) {
            UIObj.SetActive(false);
        } else {
            UIObj.SetActive(true);
        }
    }

    /// <summary>
    /// Clears the local transcript and resets the NPC before telling the server to drop its active
    /// thread. The old thread stays in the server store, so it can still be reopened or viewed by
    /// an administrator. A missing httpReqScript sends 0, but the server uses the signed-in id in
    /// any case.
    /// </summary>
    public void StartNewConversationThread() {
        if (!NetworkClient.active) {
            Debug.LogWarning("AIPrompt_Tutor: Client is not active.");
            return;
        }

        ClearConversationContent();
        ReturnTutorNpcToIdle();
        hasPromptInCurrentThread = false;
        clientActiveConversationId = string.Empty;
        int userIdValue = httpReqScript != null ? httpReqScript.getUserSysID() : 0;
        string username = GetClientUsername();
        CmdStartNewConversationThread(userIdValue, username);
    }

    /// <summary>
    /// Holds either "prompt" or "tutor" and starts as "prompt", matching the default endpoint.
    /// </summary>
    private string tutor_promptAPIToggle = "prompt";

    /// <summary>
    /// Changes only the client's endpoint field and labels, which take effect with the next prompt.
    /// The server extracts a learning-object link only when the request used the tutor endpoint.
    /// </summary>
    public void TutorPromptToggle() {
        if (tutor_promptAPIToggle == "tutor") {
            tutor_promptAPIToggle = "prompt";
            endpoint = "http://127.0.0.1:52000/prompt";
            CurrentAPISelectedMsg.text = "Prompt Mode Active";
            tutorModeBtnText.text = "Activate Tutor Mode";
        } else {
            tutor_promptAPIToggle = "tutor";
            endpoint = TutorEndpoint;
            CurrentAPISelectedMsg.text = "Tutor Mode Active";
            tutorModeBtnText.text = "Activate Prompt Mode";
        }
    }

    /// <summary>
    /// Echoes the prompt into the transcript at once, clears the field, switches the NPC to
    /// listening and shows the loading object. TargetReceiveAiResponse or TargetReceiveAiError
    /// hides the loading object again.
    /// </summary>
    public void SendPromptFromInputField() {
        if (!NetworkClient.active) {
            Debug.LogWarning("AIPrompt_Tutor: Client is not active.");
            return;
        }

        if (promptInputField == null) {
            Debug.LogError("AIPrompt_Tutor: promptInputField is not assigned.");
            return;
        }

        if (content == null) {
            Debug.LogError("AIPrompt_Tutor: content is not assigned.");
            return;
        }

        // Trimming first means a prompt made only of spaces is rejected before anything is shown
        // or sent.
        string prompt = promptInputField.text.Trim();
        if (string.IsNullOrWhiteSpace(prompt)) {
            Debug.LogWarning("AIPrompt_Tutor: Input field is empty.");
            return;
        }

        CreateResponseTextEntry(prompt, userTextColor);
        promptInputField.text = string.Empty;
        Debug.Log("user prompt: " + prompt);
        PlayTutorNpcListening();

        int userIdValue = httpReqScript.getUserSysID();
        string Admin = userDataScript.GetAdmin();
        string username = GetClientUsername();
        LoadingObj.SetActive(true);
        CmdSubmitPrompt(prompt, userIdValue, Admin, username, endpoint);
    }

    /// <summary>
    /// With requiresAuthority false, any connected client may call this, and Mirror fills sender
    /// with the calling connection. Each check that fails ends in TargetReceiveAiError, in this
    /// order: empty prompt, missing key, missing endpoint, unknown endpoint, invalid user id.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSubmitPrompt(string prompt, int userIDVal, string Admin, string username, string endpoint, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("AIPrompt_Tutor: sender connection was null.");
            return;
        }

        // The user id and admin flag the sender's connection signed in with stand, not the ones it sent.
        userIDVal = userDataScript.GetSignedInUserId(sender);
        Admin = userDataScript.GetSignedInAdmin(sender);

        if (string.IsNullOrWhiteSpace(prompt)) {
            TargetReceiveAiError(sender, "Prompt cannot be empty.");
            return;
        }

        if (string.IsNullOrWhiteSpace(apiKey)) {
            TargetReceiveAiError(sender, "AI API key is not configured on the server.");
            return;
        }

        if (string.IsNullOrWhiteSpace(endpoint)) {
            TargetReceiveAiError(sender, "AI endpoint is not configured on the server.");
            return;
        }

        if (!IsKnownEndpoint(endpoint)) {
            TargetReceiveAiError(sender, "AI endpoint is not available on the server.");
            return;
        }

        if (!TryGetSessionUserId(userIDVal, sender, out string sessionUserId)) {
            TargetReceiveAiError(sender, "A valid user id is required before starting a tutor session.");
            return;
        }

        // The session is created only after every check passes. A blank username leaves the stored
        // name as it was.
        UpdateSessionUsername(GetOrCreateSession(sessionUserId), username);
        // Continues the active thread if it still exists. Otherwise a new thread opens, and this
        // prompt becomes its preview.
        ConversationThread thread = GetOrCreateActiveConversationThread(sessionUserId, prompt);
        // The user's message is stored before the HTTP call, so a failed request still leaves the
        // prompt in the transcript, followed by an "error" entry.
        AddMessageToThread(thread, "user", prompt);
        // The coroutine looks the thread up again by its key. StartCoroutine runs it synchronously
        // up to its first yield, so that lookup happens before this Command returns.
        StartCoroutine(SendPromptServerCoroutine(prompt, userIDVal, Admin, sender, sessionUserId, endpoint, thread.ThreadKey));
    }

    /// <summary>
    /// Only clears ActiveConversationId. Every thread stays in ConversationsById, and the next
    /// CmdSubmitPrompt opens a new thread.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdStartNewConversationThread(int userIDVal, string username, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("AIPrompt_Tutor: sender connection was null.");
            return;
        }

        userIDVal = userDataScript.GetSignedInUserId(sender);

        if (!TryGetSessionUserId(userIDVal, sender, out string sessionUserId)) {
            TargetReceiveAiError(sender, "A valid user id is required before starting a new tutor conversation.");
            return;
        }

        UserConversationStore session = GetOrCreateSession(sessionUserId);
        UpdateSessionUsername(session, username);
        if (!string.IsNullOrWhiteSpace(session.ActiveConversationId)) {
            Debug.Log("AIPrompt_Tutor: archived active thread " + session.ActiveConversationId + " for user " + sessionUserId + ".");
        }

        session.ActiveConversationId = string.Empty;
    }

    /// <summary>
    /// Posts one prompt for a thread and relays the outcome. Success and failure both add a message
    /// to the thread and send exactly one TargetRpc reply, and a ready signal in the reply starts
    /// status polling.
    /// </summary>
    [Server]
    private IEnumerator SendPromptServerCoroutine(string prompt, int userIDVal, string Admin, NetworkConnectionToClient target, string sessionUserId, string endpoint, string threadKey) {
        UserConversationStore session = GetOrCreateSession(sessionUserId);
        if (!session.ConversationsById.TryGetValue(threadKey, out ConversationThread thread)) {
            TargetReceiveAiError(target, "Conversation thread could not be found.");
            yield break;
        }

        // The first prompt of a thread serialises as
        // {"prompt":"hi","user_id":"42","isAdministrator":...}. The conversation_id field is added
        // only once the thread has one, so the service can continue the same conversation.
        Dictionary<string, object> body = new Dictionary<string, object> {
            { "prompt", prompt }
        };

        if (!string.IsNullOrWhiteSpace(thread.ConversationId)) {
            body["conversation_id"] = thread.ConversationId;
        }

        body["user_id"] = userIDVal.ToString();
        body["isAdministrator"] = Admin;

        string json = JsonConvert.SerializeObject(body);
        Debug.Log("endpoint ai http req: " + endpoint);
        Debug.Log("body ai http req: " + json);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        // The test branch runs after the body is built but skips the request entirely.
        if (editorTest) {
            SetConversationIdForThread(session, thread, "testid");
            AddMessageToThread(thread, "systemresp", "test response");
            TargetAddConversationPreview(target, thread.ConversationId, thread.PreviewText);
            TargetReceiveAiResponse(target, "test response", "");
            yield break;
        }

        // The using block disposes the request once its result has been read or the coroutine
        // ends.
        using (UnityWebRequest request = new UnityWebRequest(endpoint, "POST")) {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + apiKey);
            Debug.Log(request.ToString());
            yield return request.SendWebRequest();

            // Covers both connection failures and HTTP error codes. The failure text is kept in
            // the thread as an "error" message as well as shown to the client.
            if (request.result != UnityWebRequest.Result.Success) {
                string failureText = $"AI request failed ({request.responseCode}): {request.error}";
                Debug.LogError(failureText + "\n" + request.downloadHandler.text);
                AddMessageToThread(thread, "error", failureText);
                TargetReceiveAiError(target, failureText);
                yield break;
            }

            Debug.Log("response: " + request.downloadHandler.text);

            // On a parse failure every out value stays empty, so the id and user updates below
            // only take effect for a reply that parsed.
            bool parsed = TryParseTutorApiResponse(request.downloadHandler.text, endpoint, out string responseText, out string conversationId, out string parsedUserId, out string link, out string parseError);

            // Re-keys the thread from its local key to the service id, so later lookups, admin
            // listings and reopen requests all use the service id.
            if (!string.IsNullOrWhiteSpace(conversationId)) {
                SetConversationIdForThread(session, thread, conversationId);
            }

            // Replaces the stored UserId with the service's value. The dictionary key stays the
            // signed-in id, so admin payloads may show a UserId that differs from the key.
            if (!string.IsNullOrWhiteSpace(parsedUserId)) {
                session.UserId = parsedUserId;
            }

            if (!parsed) {
                AddMessageToThread(thread, "error", parseError);
                TargetReceiveAiError(target, parseError);
                yield break;
            }

            // A parsed reply without a "response" field still gets a visible line instead of an
            // empty entry.
            if (string.IsNullOrWhiteSpace(responseText)) {
                responseText = "(No response text found in API payload.)";
            }

            Debug.Log("Tutor API response: " + responseText);
            if (!string.IsNullOrWhiteSpace(link)) {
                Debug.Log("Tutor response link: " + link);
            }

            AddMessageToThread(thread, "systemresp", responseText);
            // The preview is sent only once an id exists. The client uses that id both as its
            // active conversation and as the list row's identity.
            if (!string.IsNullOrWhiteSpace(thread.ConversationId)) {
                TargetAddConversationPreview(target, thread.ConversationId, thread.PreviewText);
            }

            TargetReceiveAiResponse(target, responseText, link);

            // Polling runs as a separate coroutine, so this coroutine ends here while the
            // assessment check continues.
            if (ContainsAssessmentReadySignal(responseText)) {
                StartCoroutine(CheckAssessmentStatusAndContinueCoroutine(userIDVal, Admin, target, sessionUserId, endpoint, thread.ThreadKey, thread.ConversationId));
            }
        }
    }
    /// <summary>
    /// Case-insensitive exact match against the tutor constant, the prompt URL, or this server
    /// instance's own endpoint field.
    /// </summary>
    private bool IsKnownEndpoint(string requestedEndpoint) {
        return string.Equals(requestedEndpoint, TutorEndpoint, StringComparison.OrdinalIgnoreCase)
            || string.Equals(requestedEndpoint, "http://127.0.0.1:52000/prompt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(requestedEndpoint, endpoint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A substring test, so the phrase counts wherever it appears in the reply.
    /// </summary>
    private static bool ContainsAssessmentReadySignal(string responseText) {
        return !string.IsNullOrWhiteSpace(responseText)
            && responseText.IndexOf(AssessmentReadySignalPhrase, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Loops until a failure or a "ready" status. Each round POSTs the conversation and user ids,
    /// keeps the client's loading indicator on, and waits 30 seconds before the next round.
    /// </summary>
    [Server]
    private IEnumerator CheckAssessmentStatusAndContinueCoroutine(int userIDVal, string Admin, NetworkConnectionToClient target, string sessionUserId, string endpoint, string threadKey, string convID) {
        // Without an id there is nothing to poll. This case is only logged, and no TargetRpc
        // reaches the client.
        if (string.IsNullOrWhiteSpace(convID)) {
            Debug.LogError("Assessment status request requires a conversation_id.");
            yield break;
        }

        Dictionary<string, object> body = new Dictionary<string, object> {
            { "conversation_id", convID },
            { "user_id", userIDVal.ToString() }
        };

        string json = JsonConvert.SerializeObject(body);
        Debug.Log("endpoint ai http req: " + AssessmentStatusEndpoint);
        Debug.Log("body ai http req: " + json);
        // The body is encoded once and reused for every poll, since conversation and user ids stay
        // the same across rounds.
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        while (true) {
            using (UnityWebRequest request = new UnityWebRequest(AssessmentStatusEndpoint, "POST")) {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + apiKey);

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success) {
                    Debug.LogError($"Assessment status request failed ({request.responseCode}): {request.error}\n{request.downloadHandler.text}");
                    TargetReceiveAiError(target, $"Assessment status request failed ({request.responseCode}): {request.error}");
                    yield break;
                }

                string statusValue;
                try {
                    JObject parsed = JObject.Parse(request.downloadHandler.text);
                    // A missing "status" field becomes an empty string, which is not "ready", so
                    // polling carries on.
                    statusValue = parsed["status"]?.ToString() ?? string.Empty;
                } catch {
                    Debug.LogError("Failed to parse assessment status response JSON.");
                    TargetReceiveAiError(target, "Failed to parse assessment status response JSON.");
                    yield break;
                }

                // Matches "ready" case-insensitively, so "READY" also continues the conversation.
                if (string.Equals(statusValue, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    // This server-side call sends an empty prompt, which CmdSubmitPrompt would
                    // refuse from a client. The thread's conversation_id travels with it, and no
                    // user message is added to the transcript.
                    StartCoroutine(SendPromptServerCoroutine(string.Empty, userIDVal, Admin, target, sessionUserId, endpoint, threadKey));
                    yield break;
                }

                Debug.Log("Assessment status is '" + statusValue + "'. Checking again in 30 seconds.");
                // Keeps the client's loading indicator visible while the assessment is still being
                // prepared.
                TargetSetTutorLoading(target, true);
            }

            // The wait sits outside the using block, so each request is disposed before the
            // 30-second pause.
            yield return new WaitForSeconds(30f);
        }
    }

    /// <summary>
    /// Runs on the client that owns the target connection. It hides loading, adds the reply, and
    /// makes the NPC talk. A non-empty link adds a learning-object card after the reply text.
    /// </summary>
    [TargetRpc]
    private void TargetReceiveAiResponse(NetworkConnection target, string responseText, string link) {
        LoadingObj.SetActive(false);
        Debug.Log("api response: " + responseText);
        CreateResponseTextEntry(responseText, apiTextColor);
        PlayTutorNpcTalking();
        hasPromptInCurrentThread = true;
        if (!string.IsNullOrWhiteSpace(link)) {
            CreateLearningObjectUIEntry(responseText, link);
        }
    }

    /// <summary>
    /// Used by status polling to keep or clear the loading indicator between rounds.
    /// </summary>
    [TargetRpc]
    private void TargetSetTutorLoading(NetworkConnection target, bool isLoading) {
        LoadingObj.SetActive(isLoading);
    }

    /// <summary>
    /// Hides loading, shows the error as a transcript line prefixed "[AI Error]", and returns the
    /// NPC to idle.
    /// </summary>
    [TargetRpc]
    private void TargetReceiveAiError(NetworkConnection target, string errorText) {
        LoadingObj.SetActive(false);
        CreateResponseTextEntry("[AI Error] " + errorText, apiTextColor);
        Debug.Log("[AI Error] " + errorText);
        ReturnTutorNpcToIdle();
    }

    /// <summary>
    /// A blank id is ignored. Otherwise the id becomes the client's active conversation, so
    /// clicking its list row later does nothing.
    /// </summary>
    [TargetRpc]
    private void TargetAddConversationPreview(NetworkConnection target, string conversationId, string previewText) {
        if (string.IsNullOrWhiteSpace(conversationId)) {
            return;
        }

        clientActiveConversationId = conversationId;
        if (ActivateConvoList) {
            CreateConversationListEntry(conversationId, previewText);
        }
    }

    /// <summary>
    /// Replaces the whole transcript with the stored messages. The active id is set before the
    /// content is cleared, and only text lines are rebuilt, so learning-object cards from the
    /// original replies do not return.
    /// </summary>
    [TargetRpc]
    private void TargetLoadConversationThread(NetworkConnection target, string payloadJson) {
        if (string.IsNullOrWhiteSpace(payloadJson)) {
            Debug.LogWarning("AIPrompt_Tutor: received an empty conversation thread payload.");
            return;
        }

        ConversationThreadPayload payload = JsonConvert.DeserializeObject<ConversationThreadPayload>(payloadJson);
        if (payload == null) {
            Debug.LogWarning("AIPrompt_Tutor: failed to deserialize conversation thread payload.");
            return;
        }

        // A payload without an id leaves no active conversation, so a later click on any list row
        // will load again.
        clientActiveConversationId = payload.ConversationId ?? string.Empty;
        hasPromptInCurrentThread = payload.Messages != null && payload.Messages.Count > 0;
        ClearConversationContent();
        if (payload.Messages == null) {
            return;
        }

        foreach (ConversationMessagePayload message in payload.Messages) {
            CreateResponseTextEntry(message.Text, GetColorForRole(message.Role));
        }
    }

    /// <summary>
    /// Each line is a new TextMeshPro object under content. The ContentSizeFitter sizes its height
    /// to the wrapped text.
    /// </summary>
    private void CreateResponseTextEntry(string text, Color textColor) {
        if (content == null) {
            Debug.LogError("AIPrompt_Tutor: content is not assigned.");
            return;
        }

        GameObject responseTextObject = new GameObject("AIResponseText");
        responseTextObject.transform.SetParent(content.transform, false);

        TextMeshProUGUI responseText = responseTextObject.AddComponent<TextMeshProUGUI>();
        responseText.text = text;
        responseText.color = textColor;
        responseText.fontSize = fontSize;
        responseText.enableWordWrapping = true;
        responseText.alignment = TextAlignmentOptions.TopLeft;

        ContentSizeFitter contentSizeFitter = responseTextObject.AddComponent<ContentSizeFitter>();
        contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Forces the layout to update at once, so the scroll area's size includes the new line in
        // this same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
    }

    /// <summary>
    /// Builds a learning-object card from the prefab. The card's title comes from the reply text,
    /// and webRelated is passed to it as its parent object.
    /// </summary>
    private void CreateLearningObjectUIEntry(string responseText, string link) {
        if (content == null) {
            Debug.LogError("AIPrompt_Tutor: content is not assigned.");
            return;
        }

        if (LearningObjUIBlock == null) {
            Debug.LogError("AIPrompt_Tutor: LearningObjUIBlock is not assigned.");
            return;
        }

        LearningObjectUIBlock learningObjUI = Instantiate(LearningObjUIBlock, content.transform, false).GetComponent<LearningObjectUIBlock>();
        if (learningObjUI == null) {
            Debug.LogError("AIPrompt_Tutor: LearningObjUIBlock is missing a LearningObjectUIBlock component.");
            return;
        }

        learningObjUI.setTextData(ExtractLearningObjectTitle(responseText), link);
        learningObjUI.setParentLOUI(webRelated);
    }

    /// <summary>
    /// Finds each line that starts with "Link:" after leading spaces and walks upward to the
    /// nearest non-blank line, then strips bold markers from it. For "Intro\n**Fractions**\n\nLink:
    /// ..." the result is "Fractions". If the "Link:" line is the first line, the next "Link:" line
    /// is tried, and failing all of them the default title is returned.
    /// </summary>
    private static string ExtractLearningObjectTitle(string responseText) {
        if (string.IsNullOrWhiteSpace(responseText)) {
            return "Learning Object";
        }

        // Splitting on both "\r\n" and "\n" handles Windows and Unix line endings alike.
        string[] lines = responseText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (int index = 0; index < lines.Length; index++) {
            if (!lines[index].TrimStart().StartsWith("Link:", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            for (int titleIndex = index - 1; titleIndex >= 0; titleIndex--) {
                string normalizedTitle = StripMarkdownBold(lines[titleIndex].Trim());
                if (!string.IsNullOrWhiteSpace(normalizedTitle)) {
                    return normalizedTitle;
                }
            }
        }

        return "Learning Object";
    }

    /// <summary>
    /// Removes matching ** pairs from both ends, repeating while any remain. "** **Title** **"
    /// becomes "**Title**" and then "Title". "****" becomes empty, and "***" stays as it is because
    /// it is shorter than four characters.
    /// </summary>
    private static string StripMarkdownBold(string text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return string.Empty;
        }

        string normalized = text.Trim();
        while (normalized.StartsWith("**") && normalized.EndsWith("**") && normalized.Length >= 4) {
            normalized = normalized.Substring(2, normalized.Length - 4).Trim();
        }

        return normalized;
    }

    /// <summary>
    /// Updates the row's text if this id already has a row, and otherwise creates a clickable row.
    /// A blank preview shows "(Untitled Conversation)".
    /// </summary>
    private void CreateConversationListEntry(string conversationId, string previewText) {
        if (ConversationList == null) {
            Debug.LogError("AIPrompt_Tutor: ConversationList is not assigned.");
            return;
        }

        if (string.IsNullOrWhiteSpace(conversationId)) {
            Debug.LogWarning("AIPrompt_Tutor: ConversationList entry was missing a conversation id.");
            return;
        }

        if (previewEntriesByConversationId.TryGetValue(conversationId, out GameObject existingEntry)) {
            TextMeshProUGUI existingText = existingEntry.GetComponent<TextMeshProUGUI>();
            if (existingText != null) {
                existingText.text = string.IsNullOrWhiteSpace(previewText)
                    ? "(Untitled Conversation)"
                    : previewText;
            }

            return;
        }

        GameObject conversationTextObject = new GameObject("ConversationPreviewText");
        conversationTextObject.transform.SetParent(ConversationList.transform, false);

        TextMeshProUGUI conversationText = conversationTextObject.AddComponent<TextMeshProUGUI>();
        conversationText.text = string.IsNullOrWhiteSpace(previewText)
            ? "(Untitled Conversation)"
            : previewText;
        conversationText.fontSize = fontSize;
        conversationText.enableWordWrapping = true;
        conversationText.alignment = TextAlignmentOptions.TopLeft;
        // The row must be a raycast target so the click handler receives pointer events.
        conversationText.raycastTarget = true;

        // The handler is given this component and the id, so a click can reach
        // RequestOpenConversation for this conversation.
        ConversationPreviewClickHandler clickHandler = conversationTextObject.AddComponent<ConversationPreviewClickHandler>();
        clickHandler.Initialize(this, conversationId);
        previewEntriesByConversationId[conversationId] = conversationTextObject;
    }

    /// <summary>
    /// Splitting on an empty separator array splits on any whitespace, and empty entries are
    /// dropped. "How do   fractions work in practice today" has seven words and becomes "How do
    /// fractions work in...".
    /// </summary>
    private static string BuildConversationPreview(string prompt) {
        string trimmedPrompt = prompt.Trim();
        if (string.IsNullOrWhiteSpace(trimmedPrompt)) {
            return string.Empty;
        }

        string[] words = trimmedPrompt.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= ConversationPreviewWordLimit) {
            return string.Join(" ", words);
        }

        return string.Join(" ", words, 0, ConversationPreviewWordLimit) + "...";
    }

    /// <summary>
    /// Creates a session with an empty username on first use, so every later server step can assume
    /// a store exists.
    /// </summary>
    private UserConversationStore GetOrCreateSession(string userId) {
        if (!sessionsByUserId.TryGetValue(userId, out UserConversationStore session)) {
            session = new UserConversationStore {
                UserId = userId,
                Username = string.Empty
            };
            sessionsByUserId[userId] = session;
        }

        return session;
    }

    /// <summary>
    /// For user "42" the first new thread gets the key "local-42-1" and the next "local-42-2". An
    /// active id that points to a removed key also opens a new thread.
    /// </summary>
    private ConversationThread GetOrCreateActiveConversationThread(string userId, string openingPrompt) {
        UserConversationStore session = GetOrCreateSession(userId);
        if (!string.IsNullOrWhiteSpace(session.ActiveConversationId) && session.ConversationsById.TryGetValue(session.ActiveConversationId, out ConversationThread existingThread)) {
            return existingThread;
        }

        // The counter only grows, so local keys are never reused within one server session.
        string threadKey = $"local-{userId}-{session.NextLocalThreadId++}";
        ConversationThread thread = new ConversationThread {
            ThreadKey = threadKey,
            ConversationId = string.Empty,
            PreviewText = BuildConversationPreview(openingPrompt)
        };

        session.ConversationsById[threadKey] = thread;
        session.ActiveConversationId = threadKey;
        return thread;
    }

    /// <summary>
    /// A null thread is skipped without error.
    /// </summary>
    private static void AddMessageToThread(ConversationThread thread, string role, string text) {
        if (thread == null) {
            return;
        }

        thread.Messages.Add(new ConversationMessage {
            Role = role,
            Text = text
        });
    }

    /// <summary>
    /// Moves a thread from its old key to the service id. For example, "local-42-1" becomes
    /// "conv-9" and the active id follows if it was "local-42-1". If the id already equals the key,
    /// the thread is simply marked active. An existing entry under the new id is overwritten.
    /// </summary>
    private static void SetConversationIdForThread(UserConversationStore session, ConversationThread thread, string conversationId) {
        if (session == null || thread == null || string.IsNullOrWhiteSpace(conversationId)) {
            return;
        }

        string oldThreadKey = thread.ThreadKey;
        thread.ConversationId = conversationId;

        if (oldThreadKey == conversationId) {
            session.ActiveConversationId = conversationId;
            return;
        }

        session.ConversationsById.Remove(oldThreadKey);
        thread.ThreadKey = conversationId;
        session.ConversationsById[conversationId] = thread;
        if (session.ActiveConversationId == oldThreadKey) {
            session.ActiveConversationId = conversationId;
        }
    }

    /// <summary>
    /// Returns the trimmed name, or an empty string when there is no UserData or no name.
    /// </summary>
    public string GetClientUsername() {
        if (userDataScript == null) {
            return string.Empty;
        }

        return userDataScript.getUserName()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// These NPC helpers log a warning and return when no NPC is assigned, so the chat works
    /// without one.
    /// </summary>
    private void PlayTutorNpcListening() {
        if (tutorNpc == null) {
            Debug.LogWarning("AIPrompt_Tutor: tutorNpc is not assigned.");
            return;
        }

        tutorNpc.PlayListeningLoop();
    }

    private void PlayTutorNpcTalking() {
        if (tutorNpc == null) {
            Debug.LogWarning("AIPrompt_Tutor: tutorNpc is not assigned.");
            return;
        }

        tutorNpc.PlayTalking();
    }

    private void ReturnTutorNpcToIdle() {
        if (tutorNpc == null) {
            Debug.LogWarning("AIPrompt_Tutor: tutorNpc is not assigned.");
            return;
        }

        tutorNpc.ReturnToIdle();
    }

    /// <summary>
    /// A blank name never overwrites one already stored.
    /// </summary>
    private static void UpdateSessionUsername(UserConversationStore session, string username) {
        if (session == null || string.IsNullOrWhiteSpace(username)) {
            return;
        }

        session.Username = username.Trim();
    }

    /// <summary>
    /// Client entry for reopening a conversation from the list. Empty ids, an inactive client, and
    /// the conversation already open are all ignored.
    /// </summary>
    public void RequestOpenConversation(string conversationId) {
        if (string.IsNullOrWhiteSpace(conversationId)) {
            Debug.LogWarning("AIPrompt_Tutor: conversation id was empty.");
            return;
        }

        if (!NetworkClient.active) {
            Debug.LogWarning("AIPrompt_Tutor: Client is not active.");
            return;
        }

        if (conversationId == clientActiveConversationId) {
            return;
        }

        int userIdValue = httpReqScript != null ? httpReqScript.getUserSysID() : 0;
        CmdRequestConversationThread(conversationId, userIdValue);
    }

    /// <summary>
    /// Looks the conversation up among the sender's own threads only. The user id comes from the
    /// signed-in connection, not the value sent. A found thread becomes active, so the next prompt
    /// continues it.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestConversationThread(string conversationId, int userIDVal, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            return;
        }

        userIDVal = userDataScript.GetSignedInUserId(sender);

        if (!TryGetSessionUserId(userIDVal, sender, out string sessionUserId)) {
            TargetReceiveAiError(sender, "A valid user id is required before loading a tutor conversation.");
            return;
        }

        UserConversationStore session = GetOrCreateSession(sessionUserId);
        if (!session.ConversationsById.TryGetValue(conversationId, out ConversationThread thread)) {
            TargetReceiveAiError(sender, "Conversation thread could not be loaded.");
            return;
        }

        session.ActiveConversationId = conversationId;
        string payloadJson = JsonConvert.SerializeObject(CreateConversationThreadPayload(thread));
        TargetLoadConversationThread(sender, payloadJson);
    }

    /// <summary>
    /// Destroys every child of content, including learning-object cards. Unity completes Destroy at
    /// the end of the frame.
    /// </summary>
    private void ClearConversationContent() {
        if (content == null) {
            Debug.LogError("AIPrompt_Tutor: content is not assigned.");
            return;
        }

        for (int index = content.transform.childCount - 1; index >= 0; index--) {
            Destroy(content.transform.GetChild(index).gameObject);
        }
    }

    /// <summary>
    /// Rejects zero and negative ids, so a connection that has no signed-in id gets an error
    /// instead of a session. An id of 42 becomes the key "42".
    /// </summary>
    private static bool TryGetSessionUserId(int userIDVal, NetworkConnectionToClient sender, out string sessionUserId) {
        sessionUserId = string.Empty;
        if (userIDVal <= 0) {
            Debug.LogWarning($"AIPrompt_Tutor: invalid user id '{userIDVal}' for connection {sender?.connectionId}.");
            return false;
        }

        sessionUserId = userIDVal.ToString();
        return true;
    }

    /// <summary>
    /// Maps a stored role to a transcript colour.
    /// </summary>
    private Color GetColorForRole(string role) {
        switch (role) {
            case "user":
                return userTextColor;
            default:
                return apiTextColor;
        }
    }

    /// <summary>
    /// Public access to the same colours for the admin transcript view.
    /// </summary>
    public Color GetTranscriptColorForRole(string role) {
        return GetColorForRole(role);
    }

    /// <summary>
    /// The three client-side admin request methods only check input and network state. The
    /// administrator check happens on the server.
    /// </summary>
    public void RequestAdminTutorUsers() {
        if (!NetworkClient.active) {
            Debug.LogWarning("[AIPrompt_Tutor] RequestAdminTutorUsers failed because client is not active.");
            return;
        }

        Debug.Log("[AIPrompt_Tutor] RequestAdminTutorUsers sending command to server.");
        CmdRequestAdminTutorUsers();
    }

    public void RequestAdminConversationSummaries(string userId) {
        if (string.IsNullOrWhiteSpace(userId)) {
            Debug.LogWarning("[AIPrompt_Tutor] RequestAdminConversationSummaries received an empty user id.");
            return;
        }

        if (!NetworkClient.active) {
            Debug.LogWarning("[AIPrompt_Tutor] RequestAdminConversationSummaries failed because client is not active.");
            return;
        }

        Debug.Log($"[AIPrompt_Tutor] RequestAdminConversationSummaries sending command for userId='{userId}'.");
        CmdRequestAdminConversationSummaries(userId);
    }

    public void RequestAdminConversationThread(string userId, string conversationId) {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(conversationId)) {
            Debug.LogWarning($"[AIPrompt_Tutor] RequestAdminConversationThread received invalid input. userId='{userId}', conversationId='{conversationId}'.");
            return;
        }

        if (!NetworkClient.active) {
            Debug.LogWarning("[AIPrompt_Tutor] RequestAdminConversationThread failed because client is not active.");
            return;
        }

        Debug.Log($"[AIPrompt_Tutor] RequestAdminConversationThread sending command for userId='{userId}', conversationId='{conversationId}'.");
        CmdRequestAdminConversationThread(userId, conversationId);
    }

    /// <summary>
    /// A sender that is not an administrator gets no reply at all, so the admin view receives
    /// nothing for that request.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestAdminTutorUsers(NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("[AIPrompt_Tutor] CmdRequestAdminTutorUsers received a null sender.");
            return;
        }

        if (!IsAdminSender(sender)) {
            return;
        }

        List<AdminTutorUserSummary> users = GetAdminTutorUsers();
        AdminTutorUserListPayload payload = new AdminTutorUserListPayload {
            Users = users
        };

        Debug.Log($"{AdminLogPrefix} CmdRequestAdminTutorUsers returning {users.Count} users to connection {sender.connectionId}.");
        TargetReceiveAdminTutorUsers(sender, JsonConvert.SerializeObject(payload));
    }

    [Command(requiresAuthority = false)]
    private void CmdRequestAdminConversationSummaries(string userId, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("[AIPrompt_Tutor] CmdRequestAdminConversationSummaries received a null sender.");
            return;
        }

        if (!IsAdminSender(sender)) {
            return;
        }

        List<AdminConversationSummary> conversations = GetAdminConversationSummaries(userId);
        AdminConversationSummaryListPayload payload = new AdminConversationSummaryListPayload {
            UserId = userId,
            Conversations = conversations
        };

        Debug.Log($"{AdminLogPrefix} CmdRequestAdminConversationSummaries returning {conversations.Count} conversations " +
            $"for userId='{userId}' to connection {sender.connectionId}.");
        TargetReceiveAdminConversationSummaries(sender, JsonConvert.SerializeObject(payload));
    }

    /// <summary>
    /// An unknown user or conversation sends an empty string, and the client then passes null to
    /// the admin view.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestAdminConversationThread(string userId, string conversationId, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("[AIPrompt_Tutor] CmdRequestAdminConversationThread received a null sender.");
            return;
        }

        if (!IsAdminSender(sender)) {
            return;
        }

        AdminConversationThreadPayload payload = GetAdminConversationThread(userId, conversationId);
        string payloadJson = payload != null ? JsonConvert.SerializeObject(payload) : string.Empty;

        Debug.Log($"[AIPrompt_Tutor] CmdRequestAdminConversationThread returning thread for userId='{userId}', " +
            $"conversationId='{conversationId}' to connection {sender.connectionId}. Found='{payload != null}'.");
        TargetReceiveAdminConversationThread(sender, payloadJson);
    }

    // Only a connection that signed in as an administrator may read other users' conversations.
    private bool IsAdminSender(NetworkConnectionToClient sender) {
        // Only the text "true", in any letter case, counts as administrator. Any other value,
        // including null, is refused.
        if (string.Equals(userDataScript.GetSignedInAdmin(sender), "true", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        Debug.LogWarning($"{AdminLogPrefix} connection {sender.connectionId} is not signed in as an administrator.");
        return false;
    }

    /// <summary>
    /// An empty payload still gives the view an empty list, so it always receives an answer once
    /// the server replies.
    /// </summary>
    [TargetRpc]
    private void TargetReceiveAdminTutorUsers(NetworkConnection target, string payloadJson) {
        if (string.IsNullOrWhiteSpace(payloadJson)) {
            Debug.LogWarning("[AIPrompt_Tutor] TargetReceiveAdminTutorUsers received an empty payload.");
            ResolveAdminTutorView()?.ReceiveAdminTutorUsers(new List<AdminTutorUserSummary>());
            return;
        }

        AdminTutorUserListPayload payload = JsonConvert.DeserializeObject<AdminTutorUserListPayload>(payloadJson);
        List<AdminTutorUserSummary> users = payload != null && payload.Users != null ? payload.Users : new List<AdminTutorUserSummary>();
        Debug.Log($"{AdminLogPrefix} TargetReceiveAdminTutorUsers received {users.Count} users on client.");
        ResolveAdminTutorView()?.ReceiveAdminTutorUsers(users);
    }

    [TargetRpc]
    private void TargetReceiveAdminConversationSummaries(NetworkConnection target, string payloadJson) {
        if (string.IsNullOrWhiteSpace(payloadJson)) {
            Debug.LogWarning("[AIPrompt_Tutor] TargetReceiveAdminConversationSummaries received an empty payload.");
            ResolveAdminTutorView()?.ReceiveAdminConversationSummaries(string.Empty, new List<AdminConversationSummary>());
            return;
        }

        AdminConversationSummaryListPayload payload = JsonConvert.DeserializeObject<AdminConversationSummaryListPayload>(payloadJson);
        string userId = payload?.UserId ?? string.Empty;
        List<AdminConversationSummary> conversations = payload != null && payload.Conversations != null
            ? payload.Conversations
            : new List<AdminConversationSummary>();

        Debug.Log($"{AdminLogPrefix} TargetReceiveAdminConversationSummaries received {conversations.Count} conversations " +
            $"for userId='{userId}' on client.");
        ResolveAdminTutorView()?.ReceiveAdminConversationSummaries(userId, conversations);
    }

    [TargetRpc]
    private void TargetReceiveAdminConversationThread(NetworkConnection target, string payloadJson) {
        if (string.IsNullOrWhiteSpace(payloadJson)) {
            Debug.LogWarning("[AIPrompt_Tutor] TargetReceiveAdminConversationThread received an empty payload.");
            ResolveAdminTutorView()?.ReceiveAdminConversationThread(null);
            return;
        }

        AdminConversationThreadPayload payload = JsonConvert.DeserializeObject<AdminConversationThreadPayload>(payloadJson);
        Debug.Log($"[AIPrompt_Tutor] TargetReceiveAdminConversationThread received thread payload for userId='{payload?.UserId}', " +
            $"conversationId='{payload?.ConversationId}' on client.");
        ResolveAdminTutorView()?.ReceiveAdminConversationThread(payload);
    }

    /// <summary>
    /// Caches the first AdminAITutorView found in the scene, so later calls skip the search.
    /// </summary>
    private AdminAITutorView ResolveAdminTutorView() {
        if (adminTutorView == null) {
            adminTutorView = FindAnyObjectByType<AdminAITutorView>();
        }

        if (adminTutorView == null) {
            Debug.LogWarning("[AIPrompt_Tutor] AdminAITutorView reference could not be resolved on client.");
        }

        return adminTutorView;
    }

    /// <summary>
    /// Lists only sessions that hold at least one thread, so users who never prompted are left out.
    /// Rows are sorted by display name, ignoring case.
    /// </summary>
    public List<AdminTutorUserSummary> GetAdminTutorUsers() {
        Debug.Log($"{AdminLogPrefix} GetAdminTutorUsers started. sessionsByUserId contains {sessionsByUserId.Count} entries.");
        List<AdminTutorUserSummary> users = new List<AdminTutorUserSummary>();
        foreach (var entry in sessionsByUserId) {
            UserConversationStore session = entry.Value;
            Debug.Log($"[AIPrompt_Tutor] Inspecting session entry. dictionaryKey='{entry.Key}', " +
                $"userId='{session?.UserId}', username='{session?.Username}', conversationCount='{(session != null ? session.ConversationsById.Count.ToString() : "null")}'.");
            if (session == null || session.ConversationsById.Count == 0) {
                Debug.Log($"[AIPrompt_Tutor] Skipping session entry '{entry.Key}' because " +
                    $"{(session == null ? "session is null" : "it has no conversations")}.");
                continue;
            }

            users.Add(new AdminTutorUserSummary {
                UserId = session.UserId,
                Username = string.IsNullOrWhiteSpace(session.Username) ? session.UserId : session.Username
            });
            Debug.Log($"[AIPrompt_Tutor] Added admin tutor user summary. userId='{session.UserId}', " +
                $"username='{(string.IsNullOrWhiteSpace(session.Username) ? session.UserId : session.Username)}'.");
        }

        users.Sort((left, right) => string.Compare(left.Username, right.Username, StringComparison.OrdinalIgnoreCase));
        Debug.Log($"{AdminLogPrefix} GetAdminTutorUsers completed. Returning {users.Count} users after sorting.");
        return users;
    }

    /// <summary>
    /// Includes only threads that already have a service id, so a thread whose first request failed
    /// is not listed. Results are sorted by id, ignoring case.
    /// </summary>
    public List<AdminConversationSummary> GetAdminConversationSummaries(string userId) {
        List<AdminConversationSummary> conversations = new List<AdminConversationSummary>();
        if (string.IsNullOrWhiteSpace(userId) || !sessionsByUserId.TryGetValue(userId, out UserConversationStore session) || session == null) {
            return conversations;
        }

        foreach (var entry in session.ConversationsById) {
            ConversationThread thread = entry.Value;
            if (thread == null || string.IsNullOrWhiteSpace(thread.ConversationId)) {
                continue;
            }

            conversations.Add(new AdminConversationSummary {
                ConversationId = thread.ConversationId,
                PreviewText = thread.PreviewText
            });
        }

        conversations.Sort((left, right) => string.Compare(left.ConversationId, right.ConversationId, StringComparison.OrdinalIgnoreCase));
        return conversations;
    }

    /// <summary>
    /// Looks the thread up by key, and a thread with a service id is keyed by that id. Returns null
    /// for blank input or an unknown user or thread.
    /// </summary>
    public AdminConversationThreadPayload GetAdminConversationThread(string userId, string conversationId) {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(conversationId)) {
            return null;
        }

        if (!sessionsByUserId.TryGetValue(userId, out UserConversationStore session) || session == null) {
            return null;
        }

        if (!session.ConversationsById.TryGetValue(conversationId, out ConversationThread thread) || thread == null) {
            return null;
        }

        AdminConversationThreadPayload payload = new AdminConversationThreadPayload {
            UserId = session.UserId,
            Username = session.Username,
            ConversationId = thread.ConversationId,
            PreviewText = thread.PreviewText
        };

        foreach (ConversationMessage message in thread.Messages) {
            payload.Messages.Add(new AdminConversationMessagePayload {
                Role = message.Role,
                Text = message.Text
            });
        }

        return payload;
    }

    /// <summary>
    /// Copies the thread into the payload shape sent to its own user.
    /// </summary>
    private static ConversationThreadPayload CreateConversationThreadPayload(ConversationThread thread) {
        ConversationThreadPayload payload = new ConversationThreadPayload {
            ConversationId = thread.ConversationId,
            PreviewText = thread.PreviewText
        };

        foreach (ConversationMessage message in thread.Messages) {
            payload.Messages.Add(new ConversationMessagePayload {
                Role = message.Role,
                Text = message.Text
            });
        }

        return payload;
    }

    /// <summary>
    /// Returns false only when the text is not a JSON object. A missing field yields an empty
    /// string while the result stays true. A link is extracted only when the request used the tutor
    /// endpoint.
    /// </summary>
    private static bool TryParseTutorApiResponse(string json, string endpointUrl, out string responseText, out string conversationId, out string userId, out string link, out string errorText) {
        Debug.Log("TryparseResponse Function:");
        responseText = string.Empty;
        conversationId = string.Empty;
        userId = string.Empty;
        link = string.Empty;
        errorText = string.Empty;

        try {
            JObject obj = JObject.Parse(json);
            responseText = obj["response"]?.ToString() ?? string.Empty;
            Debug.Log("resp Text: " + responseText);
            conversationId = obj["conversation_id"]?.ToString() ?? string.Empty;
            userId = obj["user_id"]?.ToString() ?? string.Empty;
            if (string.Equals(endpointUrl, TutorEndpoint, StringComparison.OrdinalIgnoreCase)) {
                link = ExtractFirstUrl(responseText);
            }

            return true;
        } catch {
            errorText = "Failed to parse tutor API response JSON.";
            return false;
        }
    }

    /// <summary>
    /// Takes the first http or https run of non-space characters and trims trailing punctuation
    /// from it. A match ending in ")." loses both characters.
    /// </summary>
    private static string ExtractFirstUrl(string text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return string.Empty;
        }

        Match match = Regex.Match(text, @"https?://\S+", RegexOptions.IgnoreCase);
        if (!match.Success) {
            return string.Empty;
        }

        return match.Value.TrimEnd('.', ',', ')', ']', '}', '>', '"', '\'');
    }
}
