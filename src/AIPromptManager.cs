/*
 * Sends a typed prompt from a client to the server with Mirror. The server posts it to the OpenAI
 * Responses endpoint and returns the reply only to the client that asked. SendPromptFromInputField
 * shows the prompt locally, clears the field and calls CmdSubmitPrompt. On the server, that method
 * checks the input and starts SendPromptServerCoroutine, which sends the request and extracts the
 * reply text. The result reaches the caller through a TargetRpc, which adds a text entry under
 * content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class AIPromptManager : NetworkBehaviour {
    [Header("UI")]
    [SerializeField] private TMP_InputField promptInputField;
    [SerializeField] private GameObject content;

    /// <summary>
    /// Applied to every entry CreateResponseTextEntry creates, whether prompt, reply or error.
    /// </summary>
    [SerializeField] private float fontSize = 12;
    
    [Header("OpenAI")]
    [SerializeField] private string model = "gpt-4.1-mini";
    /// <summary>
    /// Read only in server-side code, where it becomes the Bearer token of each request.
    /// </summary>
    [SerializeField] private string apiKey = "";
    
    private const string Endpoint = "https://api.openai.com/v1/responses";

    public void SendPromptFromInputField() {
        if (!NetworkClient.active) {
            Debug.LogWarning("AIPromptManager: Client is not active.");
            return;
        }

        if (promptInputField == null) {
            Debug.LogError("AIPromptManager: promptInputField is not assigned.");
            return;
        }

        if (content == null) {
            Debug.LogError("AIPromptManager: content is not assigned.");
            return;
        }

        // Trimming means a whitespace-only field is rejected here and surrounding spaces are never
        // sent.
        string prompt = promptInputField.text.Trim();
        if (string.IsNullOrWhiteSpace(prompt)) {
            Debug.LogWarning("AIPromptManager: Input field is empty.");
            return;
        }
        
        // The prompt is shown before any reply arrives, so it stays visible even if the request
        // later fails.
        CreateResponseTextEntry(prompt);
        promptInputField.text = string.Empty;
        CmdSubmitPrompt(prompt);
    }

    /// <summary>
    /// With requiresAuthority false, any client may call this, not just the object's owner; Mirror
    /// fills sender with the calling connection, so clients pass only the prompt.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSubmitPrompt(string prompt, NetworkConnectionToClient sender = null) {
        if (sender == null) {
            Debug.LogWarning("AIPromptManager: sender connection was null.");
            return;
        }

        // The server checks again rather than relying on the client-side check.
        if (string.IsNullOrWhiteSpace(prompt)) {
            TargetReceiveAiError(sender, "Prompt cannot be empty.");
            return;
        }

        if (string.IsNullOrWhiteSpace(apiKey)) {
            TargetReceiveAiError(sender, "AI API key is not configured on the server.");
            return;
        }

        // The reply comes back asynchronously, so this call returns before the request finishes.
        StartCoroutine(SendPromptServerCoroutine(prompt, sender));
    }

    [Server]
    private IEnumerator SendPromptServerCoroutine(string prompt, NetworkConnectionToClient target) {
        // Serializes to a JSON object with "model" and "input" properties.
        var requestBody = new {
            model,
            input = prompt
        };

        string json = JsonConvert.SerializeObject(requestBody);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);

        using UnityWebRequest request = new UnityWebRequest(Endpoint, "POST");
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", $"Bearer {apiKey}");

        yield return request.SendWebRequest();

        // On failure the response body is logged only on the server; the client gets just the
        // status code and error message.
        if (request.result != UnityWebRequest.Result.Success) {
            string errorText = $"AI request failed ({request.responseCode}): {request.error}";
            Debug.LogError(errorText + "\n" + request.downloadHandler.text);
            TargetReceiveAiError(target, errorText);
            yield break;
        }

        string responseText = ExtractAssistantText(request.downloadHandler.text);
        // Catches an output_text that is present but only whitespace, which ExtractAssistantText
        // returns unchanged.
        if (string.IsNullOrWhiteSpace(responseText))
        {
            responseText = "(No assistant text found in response payload.)";
        }

        Debug.Log("in server, response: " + responseText);
        TargetReceiveAiResponse(target, responseText);
    }

    /// <summary>
    /// Runs only on the client whose connection was passed as target.
    /// </summary>
    [TargetRpc]
    private void TargetReceiveAiResponse(NetworkConnection target, string responseText) {
        CreateResponseTextEntry(responseText);
    }

    [TargetRpc]
    private void TargetReceiveAiError(NetworkConnection target, string errorText)
    {
        CreateResponseTextEntry("[AI Error] " + errorText);
    }

    private void CreateResponseTextEntry(string text) {
        if (content == null) {
            Debug.LogError("AIPromptManager: content is not assigned.");
            return;
        }

        // Parenting with worldPositionStays false lets the entry take its placement from the
        // content container.
        GameObject responseObj = new GameObject("AIResponseText");
        responseObj.transform.SetParent(content.transform, false);

        var textMesh = responseObj.AddComponent<TextMeshProUGUI>();
        textMesh.text = text;
        textMesh.fontSize = fontSize;
        textMesh.enableWordWrapping = true;
        textMesh.alignment = TextAlignmentOptions.TopLeft;
    }

    /// <summary>
    /// Prefers a non-empty top-level output_text. Otherwise it joins the trimmed, non-blank text
    /// fields of the first output item's content with newlines, so [{text:" Hi "},{text:"there"}]
    /// gives "Hi\nthere". Any exception while parsing or indexing returns the failure message
    /// instead.
    /// </summary>
    private static string ExtractAssistantText(string json) {
        try {
            JObject root = JObject.Parse(json);

            string outputText = root["output_text"]?.ToString();
            if (!string.IsNullOrEmpty(outputText)) {
                return outputText;
            }

            JArray outputContent = root["output"]?[0]?["content"] as JArray;
            if (outputContent != null) {
                List<string> textParts = new List<string>();
                foreach (JToken c in outputContent) {
                    string text = c["text"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) {
                        textParts.Add(text.Trim());
                    }
                }

                if (textParts.Count > 0) {
                    return string.Join("\n", textParts);
                }
            }

            return "(No assistant text found in response payload.)";
        }
        catch {
            return "(Failed to parse response JSON.)";
        }
    }
}
