/*
 * Shows an admin browser over tutor conversations in three levels: users, one user's
 * conversations, and one conversation's messages. Each Select or Refresh call clears the affected
 * panels, records the selection and asks AIPrompt_Tutor for data, and the matching Receive method
 * later fills a panel with generated text entries. User and conversation entries carry an
 * AdminTutorListClickHandler that calls SelectUser or SelectConversation back on this view, so
 * clicks drive the next request. The selection fields are shared between the request and response
 * sides and let replies for an earlier selection be dropped.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AdminAITutorView : MonoBehaviour
{
    private const string LogPrefix = "[AdminAITutorView]";

    /// <summary>
    /// Username of the admin whose own entry is hidden from the user list; when left empty it is
    /// filled from tutorPromptScript.GetClientUsername on the first user-list response and kept
    /// from then on.
    /// </summary>
    [SerializeField] private string currentAdminUserId = string.Empty;
    [SerializeField] private AIPrompt_Tutor tutorPromptScript;
    [SerializeField] private GameObject ActiveUserList;
    [SerializeField] private GameObject studentListObj;
    [SerializeField] private GameObject ConvoContent;
    [SerializeField] private GameObject UserConvoThreadContent;
    [SerializeField] private GameObject AdminTutorViewUIObj;
    [SerializeField] private float fontSize = 12f;
    [SerializeField] private Color defaultTextColor = Color.white;

    /// <summary>
    /// Set by the Select methods and checked by the Receive methods; an empty value disables the
    /// matching stale-response check, so any response is accepted.
    /// </summary>
    private string selectedUserId = string.Empty;
    private string selectedConversationId = string.Empty;

    private void OnEnable()
    {
        Debug.Log($"{LogPrefix} OnEnable called on '{gameObject.name}'. RefreshUserList will run.");
    }

    /// <summary>
    /// Toggles the student list panel; the list is refreshed only when the panel is being opened.
    /// </summary>
    public void ViewStudentList()
    {
      if (studentListObj.activeSelf == true)
        {
            studentListObj.SetActive(false);
        }
        else
        {
            studentListObj.SetActive(true);
            RefreshUserList();
        }
        
    }

    public void activateObj()
    {
        if(AdminTutorViewUIObj.activeSelf == true)
        {
            AdminTutorViewUIObj.SetActive(false);
        }
        else
        {
            AdminTutorViewUIObj.SetActive(true);
        }
    }

    /// <summary>
    /// Clears all three panels and both selection fields before requesting the user list, so later
    /// conversation or thread responses pass the stale checks. The request returns at once, and the
    /// list is filled when the server answers through ReceiveAdminTutorUsers.
    /// </summary>
    public void RefreshUserList()
    {
        Debug.Log($"{LogPrefix} RefreshUserList started.");

        Debug.Log($"{LogPrefix} Clearing ActiveUserList container.");
        ClearContainer(ActiveUserList);

        Debug.Log($"{LogPrefix} Clearing UserConvoThreadContent container.");
        ClearContainer(UserConvoThreadContent);

        Debug.Log($"{LogPrefix} Clearing ConvoContent container.");
        ClearContainer(ConvoContent);

        selectedUserId = string.Empty;
        selectedConversationId = string.Empty;
        Debug.Log($"{LogPrefix} Reset selectedUserId and selectedConversationId.");

        if (tutorPromptScript == null)
        {
            Debug.LogError($"{LogPrefix} RefreshUserList stopped because tutorPromptScript is not assigned.");
            return;
        }


        Debug.Log($"{LogPrefix} tutorPromptScript found. Requesting tutor users from server via AIPrompt_Tutor.");
        tutorPromptScript.RequestAdminTutorUsers();
        Debug.Log($"{LogPrefix} RefreshUserList request sent. Waiting for TargetRpc response to populate ActiveUserList.");
    }

    /// <summary>
    /// A blank id is ignored and changes nothing; otherwise any conversation selection is dropped
    /// and both lower panels are emptied before that user's summaries are requested.
    /// </summary>
    public void SelectUser(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        selectedUserId = userId;
        selectedConversationId = string.Empty;

        ClearContainer(UserConvoThreadContent);
        ClearContainer(ConvoContent);

        if (tutorPromptScript == null)
        {
            Debug.LogError("AdminAITutorView: tutorPromptScript is not assigned.");
            return;
        }

        Debug.Log($"{LogPrefix} SelectUser requesting conversations from server for userId='{userId}'.");
        tutorPromptScript.RequestAdminConversationSummaries(userId);
    }

    /// <summary>
    /// Keeps the conversation list intact and clears only the message panel before requesting the
    /// single thread.
    /// </summary>
    public void SelectConversation(string userId, string conversationId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        selectedUserId = userId;
        selectedConversationId = conversationId;

        ClearContainer(ConvoContent);

        if (tutorPromptScript == null)
        {
            Debug.LogError("AdminAITutorView: tutorPromptScript is not assigned.");
            return;
        }

        Debug.Log($"{LogPrefix} SelectConversation requesting thread from server for userId='{userId}', conversationId='{conversationId}'.");
        tutorPromptScript.RequestAdminConversationThread(userId, conversationId);
    }

    public void ReceiveAdminTutorUsers(List<AIPrompt_Tutor.AdminTutorUserSummary> users)
    {
        // A null list counts as zero only for the log; the list panel is still cleared before the
        // null check returns.
        int receivedCount = users != null ? users.Count : 0;
        Debug.Log($"{LogPrefix} ReceiveAdminTutorUsers called with {receivedCount} users.");
        Debug.Log($"{LogPrefix} Current admin user filter is userId='{currentAdminUserId}'.");

        ClearContainer(ActiveUserList);

        if (users == null)
        {
            Debug.LogWarning($"{LogPrefix} ReceiveAdminTutorUsers received a null list.");
            return;
        }
        // Only an exactly empty field triggers the lookup; a whitespace value skips it and also
        // turns off the filter below.
        if (currentAdminUserId == string.Empty)
        {
            Debug.Log("currentadmin: " + currentAdminUserId);
            currentAdminUserId = tutorPromptScript.GetClientUsername();
            Debug.Log("currentadmin: " + currentAdminUserId);
        }
        foreach (var user in users)
        {
            // Only the incoming username is trimmed, so a username of ' admin ' matches an admin
            // id of 'admin', but an admin id with surrounding spaces never matches.
            if (!string.IsNullOrWhiteSpace(currentAdminUserId) &&
                user.Username?.Trim() == currentAdminUserId)
            {
                Debug.Log($"{LogPrefix} Skipping ActiveUserList entry for current admin user. userId='{user.UserId}', username='{user.Username}'.");
                continue;
            }

            string displayLabel = string.IsNullOrWhiteSpace(user.Username) ? user.UserId : user.Username;
            Debug.Log($"{LogPrefix} Populating ActiveUserList entry from server data. userId='{user.UserId}', username='{user.Username}', displayLabel='{displayLabel}'.");

            // The lambda captures the per-iteration loop variable, so each entry's handler gets
            // its own user's UserId; users without a username are labelled by their id.
            CreateClickableEntry(
                ActiveUserList,
                displayLabel,
                defaultTextColor,
                clickHandler => clickHandler.InitializeUser(this, user.UserId));
        }
    }

    public void ReceiveAdminConversationSummaries(string userId, List<AIPrompt_Tutor.AdminConversationSummary> conversations)
    {
        int conversationCount = conversations != null ? conversations.Count : 0;
        Debug.Log($"{LogPrefix} ReceiveAdminConversationSummaries called for userId='{userId}' with {conversationCount} conversations.");

        // Drops a reply for a user other than the current selection, e.g. after clicking user A
        // then user B, A's late summaries are ignored while B's are shown.
        if (!string.IsNullOrWhiteSpace(selectedUserId) && selectedUserId != userId)
        {
            Debug.Log($"{LogPrefix} Ignoring conversation summary response for stale userId='{userId}'. Current selectedUserId='{selectedUserId}'.");
            return;
        }

        ClearContainer(UserConvoThreadContent);
        ClearContainer(ConvoContent);

        if (conversations == null)
        {
            Debug.LogWarning($"{LogPrefix} ReceiveAdminConversationSummaries received a null conversation list.");
            return;
        }

        foreach (var conversation in conversations)
        {
            // A blank id gets a placeholder label, but the handler still receives the blank id, so
            // SelectConversation returns early when that entry is clicked.
            string conversationLabel = string.IsNullOrWhiteSpace(conversation.ConversationId)
                ? "(Missing Conversation Id)"
                : conversation.ConversationId;

            Debug.Log($"{LogPrefix} Populating conversation entry from server data. userId='{userId}', conversationId='{conversation.ConversationId}', preview='{conversation.PreviewText}'.");

            CreateClickableEntry(
                UserConvoThreadContent,
                conversationLabel,
                defaultTextColor,
                clickHandler => clickHandler.InitializeConversation(this, userId, conversation.ConversationId));
        }
    }

    public void ReceiveAdminConversationThread(AIPrompt_Tutor.AdminConversationThreadPayload conversationThread)
    {
        Debug.Log($"{LogPrefix} ReceiveAdminConversationThread called for userId='{conversationThread?.UserId}', conversationId='{conversationThread?.ConversationId}'.");

        ClearContainer(ConvoContent);

        // The payload is checked before the selection tests because they read its UserId and
        // ConversationId.
        if (conversationThread == null || conversationThread.Messages == null)
        {
            Debug.LogWarning($"{LogPrefix} ReceiveAdminConversationThread received no usable thread payload.");
            return;
        }

        if (!string.IsNullOrWhiteSpace(selectedUserId) && selectedUserId != conversationThread.UserId)
        {
            Debug.Log($"{LogPrefix} Ignoring thread response for stale userId='{conversationThread.UserId}'. Current selectedUserId='{selectedUserId}'.");
            return;
        }

        // Each test passes when its selection field is empty, so a thread is accepted when only
        // the user, or nothing, is selected.
        if (!string.IsNullOrWhiteSpace(selectedConversationId) && selectedConversationId != conversationThread.ConversationId)
        {
            Debug.Log($"{LogPrefix} Ignoring thread response for stale conversationId='{conversationThread.ConversationId}'. Current selectedConversationId='{selectedConversationId}'.");
            return;
        }

        // Messages are added in list order, each coloured by its role through tutorPromptScript.
        foreach (var message in conversationThread.Messages)
        {
            CreateStaticEntry(
                ConvoContent,
                message.Text,
                tutorPromptScript.GetTranscriptColorForRole(message.Role));
        }
    }

    private void CreateClickableEntry(GameObject parent, string text, Color textColor, Action<AdminTutorListClickHandler> initializeClickHandler)
    {
        if (parent == null)
        {
            Debug.LogError($"{LogPrefix} CreateClickableEntry failed because parent container is not assigned.");
            return;
        }

        Debug.Log($"{LogPrefix} CreateClickableEntry creating entry under parent '{parent.name}' with text '{text}'.");

        // Passing false keeps the new object's local position, rotation and scale rather than
        // recomputing them to preserve its world placement.
        GameObject entryObj = new GameObject("AdminTutorEntry");
        entryObj.transform.SetParent(parent.transform, false);

        TextMeshProUGUI entryText = entryObj.AddComponent<TextMeshProUGUI>();
        entryText.text = text;
        entryText.color = textColor;
        entryText.fontSize = fontSize;
        entryText.enableWordWrapping = true;
        entryText.alignment = TextAlignmentOptions.TopLeft;
        // The text must be a raycast target for the EventSystem to deliver pointer clicks to the
        // handler added below.
        entryText.raycastTarget = true;

        var clickHandler = entryObj.AddComponent<AdminTutorListClickHandler>();
        // The callback decides whether the handler acts as a user or conversation entry; with a
        // null callback the handler stays uninitialized and ignores clicks.
        initializeClickHandler?.Invoke(clickHandler);

        Debug.Log($"{LogPrefix} CreateClickableEntry completed for '{text}' in parent '{parent.name}'.");
    }

    private void CreateStaticEntry(GameObject parent, string text, Color textColor)
    {
        if (parent == null)
        {
            Debug.LogError("AdminAITutorView: parent container is not assigned.");
            return;
        }

        // Message entries get no click handler, so they are display only.
        GameObject entryObj = new GameObject("AdminTutorMessage");
        entryObj.transform.SetParent(parent.transform, false);

        TextMeshProUGUI entryText = entryObj.AddComponent<TextMeshProUGUI>();
        entryText.text = text;
        entryText.color = textColor;
        entryText.fontSize = fontSize;
        entryText.enableWordWrapping = true;
        entryText.alignment = TextAlignmentOptions.TopLeft;
    }


    /// <summary>
    /// A null container is skipped rather than treated as an error.
    /// </summary>
    private static void ClearContainer(GameObject container)
    {
        if (container == null)
        {
            Debug.Log($"{LogPrefix} ClearContainer skipped because container reference is null.");
            return;
        }

        Debug.Log($"{LogPrefix} ClearContainer removing {container.transform.childCount} children from '{container.name}'.");

        // Walks children from the last index down. Destroy is deferred to the end of the frame, so
        // old entries stay in the hierarchy until then, alongside any entries added in the same
        // frame.
        for (int i = container.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(container.transform.GetChild(i).gameObject);
        }

        Debug.Log($"{LogPrefix} ClearContainer finished for '{container.name}'.");
    }
}
