/*
 * Relays clicks on generated list entries back to AdminAITutorView, acting as either a user entry
 * or a conversation entry depending on which Initialize method ran last.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AdminTutorListClickHandler : MonoBehaviour, IPointerClickHandler
{
    private AdminAITutorView adminView;
    private string userId;
    private string conversationId;
    /// <summary>
    /// Set true by InitializeConversation and false by InitializeUser; selects which view method
    /// OnPointerClick calls.
    /// </summary>
    private bool isConversationEntry;

    public void InitializeUser(AdminAITutorView view, string selectedUserIdentifier)
    {
        adminView = view;
        userId = selectedUserIdentifier;
        conversationId = string.Empty;
        isConversationEntry = false;
    }

    public void InitializeConversation(AdminAITutorView view, string selectedUserIdentifier, string selectedConversationIdentifier)
    {
        adminView = view;
        userId = selectedUserIdentifier;
        conversationId = selectedConversationIdentifier;
        isConversationEntry = true;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A handler that was never initialized has no view and ignores clicks.
        if (adminView == null)
        {
            return;
        }

        if (isConversationEntry)
        {
            adminView.SelectConversation(userId, conversationId);
        }
        else
        {
            adminView.SelectUser(userId);
        }
    }
}
