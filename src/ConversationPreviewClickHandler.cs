/*
 * A conversation preview in the tutor's list: a click asks the tutor to reopen that conversation.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ConversationPreviewClickHandler : MonoBehaviour, IPointerClickHandler
{
    private AIPrompt_Tutor tutorPromptScript;
    private string conversationId;

    public void Initialize(AIPrompt_Tutor tutor, string selectedConversationId)
    {
        tutorPromptScript = tutor;
        conversationId = selectedConversationId;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (tutorPromptScript == null)
        {
            return;
        }

        tutorPromptScript.RequestOpenConversation(conversationId);
    }
}
