/*
 * Drives one two-option question panel whose UI references are all optional. PopulateQuestion
 * writes the texts, rewires the A and B buttons and clears any earlier choice. The button handlers
 * record the picked option and mark it with an X, and callers read the result from HasAnswer,
 * SelectedChoiceLabel and SelectedAnswerText.
 */
using TMPro;
using UnityEngine;

public class AssessmentQuest : MonoBehaviour
{
    [SerializeField] private TMP_Text Title;
    [SerializeField] private TMP_Text QuestionName;
    [SerializeField] private TMP_Text OptionA;

    [SerializeField] private TMP_Text OptionB;
    
    [SerializeField] private GameObject OptA_Button;
    [SerializeField] private TMP_Text OptA_Btn_Text;

    [SerializeField] private GameObject OptB_Button;
    [SerializeField] private TMP_Text OptB_Btn_Text;

    /// <summary>
    /// False until a button is pressed after the last PopulateQuestion; once true, the two Selected
    /// properties hold "A" or "B" and that option's label text.
    /// </summary>
    public bool HasAnswer { get; private set; }
    public string SelectedChoiceLabel { get; private set; }
    public string SelectedAnswerText { get; private set; }

    public string QuestionTitle { get; private set; }

    private void Awake()
    {
        SetupAnswerButtons();
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Each text is written only when its field is assigned, so a panel can leave out any label;
    /// the title is stored in QuestionTitle even if Title is unassigned.
    /// </summary>
    public void PopulateQuestion(string title, string questName, string optA, string optB)
    {
        QuestionTitle = title;

        if (Title != null)
        {
            Title.text = title;
        }

        if (QuestionName != null)
        {
            QuestionName.text = questName;
        }

        if (OptionA != null)
        {
            OptionA.text = optA;
        }

        if (OptionB != null)
        {
            OptionB.text = optB;
        }

        SetupAnswerButtons();
        ResetAnswerState();
    }

    /// <summary>
    /// Lower-case alias that forwards its arguments unchanged to PopulateQuestion.
    /// </summary>
    public void populateQuestion(string title, string questName, string optA, string optB)
    {
        PopulateQuestion(title, questName, optA, optB);
    }


    public void SelectAnswerA()
    {
        // The answer text is read from the option label at click time, so pressing A after
        // PopulateQuestion(..., "Yes", "No") stores "A" and "Yes"; an unassigned label gives an
        // empty string.
        SetSelectedAnswer("A", OptionA != null ? OptionA.text : string.Empty);
        if (OptA_Btn_Text != null)
        {
            OptA_Btn_Text.text = "X";
        }
        if (OptB_Btn_Text != null)
        {
            OptB_Btn_Text.text = "";
        }
    }

    public void SelectAnswerB()
    {
        SetSelectedAnswer("B", OptionB != null ? OptionB.text : string.Empty);
        if (OptA_Btn_Text != null)
        {
            OptA_Btn_Text.text = "";
        }
        if (OptB_Btn_Text != null)
        {
            OptB_Btn_Text.text = "X";
        }
    }

    private void SetupAnswerButtons()
    {
        UnityEngine.UI.Button aButton = OptA_Button != null ? OptA_Button.GetComponent<UnityEngine.UI.Button>() : null;
        UnityEngine.UI.Button bButton = OptB_Button != null ? OptB_Button.GetComponent<UnityEngine.UI.Button>() : null;

        // Removing before adding keeps a single SelectAnswerA listener from this code, even though
        // the method runs in Awake and again on every PopulateQuestion.
        if (aButton != null)
        {
            aButton.onClick.RemoveListener(SelectAnswerA);
            aButton.onClick.AddListener(SelectAnswerA);
        }

        if (bButton != null)
        {
            bButton.onClick.RemoveListener(SelectAnswerB);
            bButton.onClick.AddListener(SelectAnswerB);
        }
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
        if (OptA_Btn_Text != null)
        {
            OptA_Btn_Text.text = "";
        }
        if (OptB_Btn_Text != null)
        {
            OptB_Btn_Text.text = "";
        }
    }
}
