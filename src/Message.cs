using TMPro;
using UnityEngine;

/// <summary>
/// Simple DTO for a chat message. 
/// </summary>
[System.Serializable]
public class Message
{
    public string text;
    public TextMeshProUGUI textObj;
    public MessageType messageType;

    public enum MessageType
    {
        playerMessage,  // user messages
        info,           // system/info messages
        botMessage      // bot replies
    }
}
