/*
 * Sends the user's chat text to an OpenAI assistant and shows both sides as colored TextMeshPro
 * lines in a panel capped at maxMessages. Update catches Return in the input box, echoes the text
 * at once, and starts a send without awaiting it. Start sends an empty string so the assistant
 * writes a welcome. Each send passes a one-slot semaphore, reuses or creates a thread for the
 * current username, posts the text, starts a run, polls it every 500 ms, and shows the first
 * assistant entry from the thread's message listing. The API key comes from SecretLoader, which
 * loads before any scene object's Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ─────────────────────────────────────────────────────────────────────────────
// ChatManager (OpenAI Assistants v2 ▶ 4‑step thread→msg→run→poll)
// ─────────────────────────────────────────────────────────────────────────────
public class ChatManager : MonoBehaviour
{
    /// <summary>
    /// Key into userThreads; if it changes mid-session, the next send creates a new thread for the
    /// new name.
    /// </summary>
    [Header("User & UI Settings")]
    public string username; // The user currently chatting
    public GameObject chatPanel;              // parent container for message prefabs
    public GameObject textObj;            // prefab with TextMeshProUGUI
    public TMP_InputField chatBox;            // your input box
    public Color playerMessage;               // your user color
    public Color info;                        // info color
    public Color botMessage;                  // bot color

    /// <summary>
    /// With 25 lines shown, adding a 26th first destroys the oldest, so 25 remain.
    /// </summary>
    public int maxMessages = 25;              // cap on history
    [SerializeField]
    private List<Message> messageList = new List<Message>();

    /// <summary>
    /// Filled in Awake and sent as the Bearer token on every send; it is null when the key is
    /// absent.
    /// </summary>
    private string apiKey;


    // Assistant ID, set in the Inspector.
    [SerializeField] private string assistantId;


    // Tracks each user's thread
    private Dictionary<string, string> userThreads = new Dictionary<string, string>();

    [Header("Audio")]
    public TTSManager ttsManager;




    private void Awake()
    {
        // The ?. keeps null for a missing key instead of throwing, and Trim drops stray spaces or
        // a carriage return left in the file.
        apiKey = SecretLoader.Get("openAI_key")?.Trim();
        // Logs only whether the key is set, never its value.
        Debug.Log("[ChatManager] apiKey loaded: " +
                  (string.IsNullOrEmpty(apiKey)
                   ? "<missing>"
                   : "<set>")
                 );
        Debug.Log("[ChatManager] assistantId loaded: " +
           (string.IsNullOrEmpty(assistantId)
           ? "<missing>"
           : assistantId)
         );

        // A missing value is only logged; sends still run, and any HTTP error they hit is shown in
        // chat by the catch block.
        if (string.IsNullOrEmpty(apiKey))
            Debug.LogError("ChatManager: Missing OpenAI API key (openAI_key) in .env");

        if (string.IsNullOrEmpty(assistantId))
            Debug.LogError("ChatManager: Missing assistantId in Inspector");
    }


    // ─── Setup ──────────────────────────────────────────────────────────────
    private async void Start()
    {
        if (ttsManager == null)
            Debug.LogError("ChatManager: TTSManager is not assigned.");

        // Auto‑welcome the current user
        await SendMessageToChatGPTAsync(""); // send empty to trigger welcome
    }

    /// <summary>
    /// Static, so every ChatManager instance shares it, and the default headers set during a send
    /// apply to all requests made through it.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();
    // One message at a time: a message sent while an earlier run is going waits for it to end.
    private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);

    // ─── Main Loop ───────────────────────────────────────────────────────────
    private void Update()
    {
        // If user submits a message
        if (!string.IsNullOrEmpty(chatBox.text) && Input.GetKeyDown(KeyCode.Return))
        {
            // UI‑only echo
            SendMessageToChat($"{username}: {chatBox.text}", Message.MessageType.playerMessage);

            // bot response
            SendMessageToChatGPTAsync(chatBox.text);

            // reset input
            chatBox.text = string.Empty;
        }
        // Activate chatbox if not focused
        else if (string.IsNullOrEmpty(chatBox.text)
              && !chatBox.isFocused
              && Input.GetKeyDown(KeyCode.Return))
        {
            // Return on an empty, unfocused box only focuses it, so the user can start typing
            // without clicking.
            chatBox.ActivateInputField();
        }
    }

    // ─── UI Helpers ──────────────────────────────────────────────────────────
    public void SendMessageToChat(string text, Message.MessageType messageType)
    {
        // messageList holds exactly the lines on screen, so trimming the list and destroying the
        // oldest object keep the two matched.
        if (messageList.Count >= maxMessages)
        {
            Destroy(messageList[0].textObj.gameObject);
            messageList.RemoveAt(0);
        }

        Message msg = new Message { text = text };
        // The new line is parented under chatPanel; the prefab must carry a TextMeshProUGUI, or
        // the next lines dereference null.
        var newGO = Instantiate(textObj, chatPanel.transform);
        msg.textObj = newGO.GetComponent<TextMeshProUGUI>();
        msg.textObj.text = text;
        msg.textObj.color = MessageTypeColor(messageType);

        messageList.Add(msg);
    }

    private Color MessageTypeColor(Message.MessageType mt)
    {
        switch (mt)
        {
            case Message.MessageType.playerMessage: return playerMessage;
            case Message.MessageType.info: return info;
            case Message.MessageType.botMessage: return botMessage;
            // Any value outside the three enum members falls back to the info color.
            default: return info;
        }
    }

    /// <summary>
    /// Send a message (or blank for welcome) through the 4‑step thread/msg/run/poll pipeline.
    /// </summary>
    private async Task<string> SendMessageToChatGPTAsync(string userMessage)
    {

        // ── detect initial vs. normal
        bool isInitial = string.IsNullOrEmpty(userMessage);
        Debug.Log($"[ChatManager] ▶️ SendMessage called; initial={isInitial}; msg='{userMessage}'");

        // A send started while another runs waits here; the finally block releases the slot on
        // every path, including early returns and exceptions.
        await sendGate.WaitAsync();
        try
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);
            // The Contains check stops a second copy of this header from being added on later
            // sends.
            if (!client.DefaultRequestHeaders.Contains("OpenAI-Beta"))
                client.DefaultRequestHeaders.Add("OpenAI-Beta", "assistants=v2");

            // ── 1) Create or retrieve thread ─────────────────────────────────
            if (!userThreads.TryGetValue(username, out var threadId))
            {
                // Runs only the first time a username sends; the body "{}" creates an empty thread
                // whose id is cached, so later sends continue the same conversation.
                var threadResp = await client.PostAsync(
                    "https://api.openai.com/v1/threads",
                    new StringContent("{}", Encoding.UTF8, "application/json"));
                // A non-2xx status throws here, and the catch block reports it in chat.
                threadResp.EnsureSuccessStatusCode();
                var threadObj = JObject.Parse(await threadResp.Content.ReadAsStringAsync());
                threadId = threadObj["id"]?.ToString();
                // The id is cached before the remaining steps, so the thread is kept and reused
                // even if those steps fail.
                userThreads[username] = threadId;
                Debug.Log("[ChatManager] New threadId=" + threadId);
            }

            // ── 2) Post user message (skip for welcome) ──────────────────────
            if (!isInitial)
            {
                // Only reached for non-empty text. The welcome call skips this step, so its run
                // starts on the thread as it stands, which is empty for a new user.
                var msgPayload = new { role = "user", content = userMessage };
                var msgResp = await client.PostAsync(
                    $"https://api.openai.com/v1/threads/{threadId}/messages",
                    new StringContent(JsonConvert.SerializeObject(msgPayload),
                                       Encoding.UTF8, "application/json"));
                msgResp.EnsureSuccessStatusCode();
            }

            // ── 3) Create the Run with the Assistant ID ──────────────────────
            var runPayload = new { assistant_id = assistantId };
            var runResp = await client.PostAsync(
                $"https://api.openai.com/v1/threads/{threadId}/runs",
                new StringContent(JsonConvert.SerializeObject(runPayload),
                                   Encoding.UTF8, "application/json"));
            runResp.EnsureSuccessStatusCode();
            var runObj = JObject.Parse(await runResp.Content.ReadAsStringAsync());
            // The run id is needed for the status URL polled below.
            string runId = runObj["id"]?.ToString();

            // ── 4) Poll until Run finishes ──────────────────────────────────────
            string status;
            do
            {
                // The first check comes after 500 ms. The loop has no count limit; it ends only
                // when the status leaves queued and in_progress, including null for a missing
                // field, or when a request throws.
                await Task.Delay(500);
                var statusJson = await client.GetStringAsync(
                    $"https://api.openai.com/v1/threads/{threadId}/runs/{runId}");
                var statusObj = JObject.Parse(statusJson);
                status = statusObj["status"]?.ToString();
                Debug.Log("[ChatManager] status = " + status);
            }
            while (status == "in_progress" || status == "queued");

            // ── 5) Error handling ──────────────────────────────────────────────
            if (status != "completed")
            {
                // Any final status other than completed gives this generic line and returns
                // "Error" without throwing, so the catch block is not used.
                SendMessageToChat("Dalnovio: Assistant run failed.", Message.MessageType.botMessage);
                return "Error";
            }

            // ── 6) Fetch messages ────────────────────────────────────────────────
            var msgsJson = await client.GetStringAsync(
                $"https://api.openai.com/v1/threads/{threadId}/messages");
            var msgsObj = JObject.Parse(msgsJson);
            var data = msgsObj["data"] as JArray;
            if (data == null || data.Count == 0)
                throw new Exception("No messages in thread.");

            // ── 7) Extract assistant’s reply ───────────────────────────────────
            string botReply = null;
            foreach (JToken token in data)
            {
                var obj = token as JObject;
                if (obj?["role"]?.ToString() == "assistant")
                {
                    // Only the first content part's text value is read; any other shape yields
                    // null and leads to the exception below.
                    botReply = obj["content"]?[0]?["text"]?["value"]?.ToString();
                    break;
                }
            }
            // Thrown exceptions go to the catch block, which shows their type and message in chat.
            if (string.IsNullOrEmpty(botReply))
                throw new Exception("No assistant reply found.");

            Debug.Log("[ChatManager] botReply = " + botReply);
            SendMessageToChat("Dalnovio: " + botReply, Message.MessageType.botMessage);
            return botReply;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            SendMessageToChat("Dalnovio: Error: " + ex.GetType().Name + ": " + ex.Message, Message.MessageType.botMessage);
            return "Error";
        }
        finally
        {
            // Lets the next waiting send proceed.
            sendGate.Release();
        }
    }


}
