/*
 * Builds a two-option question at runtime. populateQuestion stores the content parent, clones the
 * question and option prefabs into it and finds their labels and buttons by child name. It then
 * fills in the texts and clears any earlier choice. Button clicks record the choice as "A" or "B"
 * with its label and mark the chosen button with an X, and callers read the result through the
 * public properties.
 */
using TMPro;
using UnityEngine;

public class AssessmentQuestion : MonoBehaviour
{
    /// <summary>
    /// This script is responsible for the question object that is instantiated when the question is created.
    /// </summary>

    [SerializeField] private TMP_Text Title;
    [SerializeField] private TMP_Text QuestionName;
    [SerializeField] private GameObject QuestionObj;
    [SerializeField] private TMP_Text OptionA;

    [SerializeField] private GameObject OptionAObj;

    [SerializeField] private TMP_Text OptionB;

    [SerializeField] private GameObject OptionBObj;
    
    [SerializeField] private GameObject OptA_Button;
    [SerializeField] private TMP_Text OptA_Btn_Text;

    [SerializeField] private GameObject OptB_Button;
    [SerializeField] private TMP_Text OptB_Btn_Text;
    [SerializeField] private Transform ContentTransform;

    public bool HasAnswer { get; private set; }

    public string SelectedChoiceLabel { get; private set; }

    public string SelectedAnswerText { get; private set; }

    public string QuestionTitle { get; private set; }

    private void Awake()
    {
        setupQuestion();
    }

    private void setupQuestion()
    {
     
    }
    /// <summary>
    /// Each clone is parented to ContentTransform, which populateQuestion sets first. The option
    /// prefabs need children named "optionA"/"optionB" and "optionA_button"/"optionB_button", plus
    /// a "Text" child under each button; if Find returns null, the following GetComponent call
    /// throws a NullReferenceException.
    /// </summary>
    private void InstantiateUIObjs()
    {
        GameObject QuestionObjInstance = Instantiate(QuestionObj);
        QuestionObjInstance.transform.SetParent(ContentTransform);
        // The question prefab's TMP_Text must be on its root object, because GetComponent here
        // does not search children.
        QuestionName = QuestionObjInstance.GetComponent<TMP_Text>();

        GameObject OptionAObjInstance = Instantiate(OptionAObj);
        OptionAObjInstance.transform.SetParent(ContentTransform);
        OptionA = OptionAObjInstance.transform.Find("optionA").GetComponent<TMP_Text>();
        var OptA_Btn = OptionAObjInstance.transform.Find("optionA_button").GetComponent<UnityEngine.UI.Button>();

        GameObject OptionBObjInstance = Instantiate(OptionBObj);
        OptionBObjInstance.transform.SetParent(ContentTransform);
        OptionB = OptionBObjInstance.transform.Find("optionB").GetComponent<TMP_Text>();
        var OptB_Btn = OptionBObjInstance.transform.Find("optionB_button").GetComponent<UnityEngine.UI.Button>();

        OptA_Btn_Text = OptA_Btn.transform.Find("Text").GetComponent<TMP_Text>();
        OptB_Btn_Text = OptB_Btn.transform.Find("Text").GetComponent<TMP_Text>();

        // Rebuilding the content layout now gives the new rows their sizes in this frame instead
        // of at the next layout pass.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(ContentTransform.gameObject.GetComponent<RectTransform>());

        OptA_Btn.onClick.RemoveListener(SelectAnswerA);
        OptA_Btn.onClick.AddListener(SelectAnswerA);

        OptB_Btn.onClick.RemoveListener(SelectAnswerB);
        OptB_Btn.onClick.AddListener(SelectAnswerB);
    }

    /// <summary>
    /// Every call clones a new set of objects and repoints the fields at them; objects from earlier
    /// calls stay under the content parent.
    /// </summary>
    public void populateQuestion(string title, string questName, string OptA, string OptB, Transform content)
    {
        ContentTransform = content;
        InstantiateUIObjs();
        QuestionTitle = title;
        QuestionName.text = questName;
        OptionA.text = OptA;
        OptionB.text = OptB;

        ResetAnswerState();
    }


    /// <summary>
    /// Both button texts are written without null checks, so they must be set, by the inspector or
    /// by InstantiateUIObjs, before a click arrives.
    /// </summary>
    public void SelectAnswerA()
    {
        SetSelectedAnswer("A", OptionA != null ? OptionA.text : string.Empty);
        OptA_Btn_Text.text = "X";
        OptB_Btn_Text.text = "";
    }

    public void SelectAnswerB()
    {
        SetSelectedAnswer("B", OptionB != null ? OptionB.text : string.Empty);
        OptA_Btn_Text.text = "";
        OptB_Btn_Text.text = "X";
    }

    private void SetSelectedAnswer(string choiceLabel, string answerText)
    {
        HasAnswer = true;
        SelectedChoiceLabel = choiceLabel;
        SelectedAnswerText = answerText;
    }

    private void ResetAnswerState()
    {
        HasAnswer = false;
        SelectedChoiceLabel = string.Empty;
        SelectedAnswerText = string.Empty;
    }
}
