/*
 * Shows a course's quizzes on a board panel and passes the picked quiz to the board's request
 * component. showAllQuizzes stores the course id and the user's web token, opens the panel and
 * starts FetchQuizzes. FetchQuizzes calls the course platform's web service, parses the JSON into
 * QuizResponse, and rebuilds the panel with one button per quiz, with names cleaned up by
 * NormalizeMathBoldToAscii. Clicking a button hands the quiz id and name to
 * httpRequest.startQuizGetData and hides the panel, so the next showAllQuizzes call fetches
 * afresh.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class QuizChair : MonoBehaviour
{
    /// <summary>
    /// Replaced on each successful fetch; it holds every returned quiz, including the ones that get
    /// no button.
    /// </summary>
    private List<Quiz> quizList = new List<Quiz>();
    /// <summary>
    /// Re-read from UserData on every showAllQuizzes call, so a later change in UserData reaches
    /// the next fetch.
    /// </summary>
    private string webToken;
    public int courseID;
    private bool quizListPopulated = false;
    [SerializeField] private GameObject quizListObj; // basically the panel that covers the whole board
    [SerializeField] private GameObject quizListPanel; // the panel that contains the list of quizzes
    [SerializeField] private GameObject quizItemPrefab; // the prefab for each quiz item in the list
    [SerializeField] private httpRequest httpReqScript; // reference to the httpRequest script
    [SerializeField] private UserData userDataScript;


    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void setCourseID(int id)
    {
        courseID = id;
    }
    public void showAllQuizzes(int cID) // triggers the Fetching and displaying the quizzes for a course
    {
        courseID = cID;
        webToken = userDataScript.getWebToken();
        Debug.Log("webtoken set: " + !string.IsNullOrEmpty(webToken) + " course id: " + courseID);
        // Fetching only while the panel is hidden means repeat clicks on an open board start no
        // overlapping requests; the panel is closed again through hideQuizList after a pick.
        if (quizListObj.activeSelf == false)
        {
            quizListObj.SetActive(true); // show quizlist when the quiz chair is clicked
            Debug.Log("Fetching quizzes");
            StartCoroutine(FetchQuizzes());
        }
    }

    /// <summary>
    /// Maps styled letters from the Unicode mathematical alphanumeric block back to plain ASCII
    /// letters; all other characters, including other characters outside the BMP, pass through
    /// unchanged. The input must be non-null, well-formed UTF-16, because an unpaired surrogate
    /// makes ConvertToUtf32 throw.
    /// </summary>
    public string NormalizeMathBoldToAscii(string input)
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            // Reads a whole code point; for a character outside the BMP this spans two chars
            // starting at i.
            int codePoint = char.ConvertToUtf32(input, i);
            // Mathematical Bold Capital A–Z (U+1D400 to U+1D419)
            if (codePoint >= 0x1D400 && codePoint <= 0x1D419)
            {
                Debug.Log("codePoint bold uppercase: " + codePoint);
                // The offset from the start of the range picks the letter: U+1D403 gives 0x1D403 -
                // 0x1D400 = 3, which is 'D'. The following i++ plus the loop's own step skips both
                // halves of the surrogate pair.
                result.Append((char)('A' + (codePoint - 0x1D400)));
                i++; // account for surrogate pair
            }
            // Mathematical Bold Small a–z (U+1D41A to U+1D433)
            else if (codePoint >= 0x1D41A && codePoint <= 0x1D433)
            {
                Debug.Log("codePoint bold lowercase: " + codePoint);
                result.Append((char)('a' + (codePoint - 0x1D41A)));
                i++;
            }
            else if (codePoint >= 0x1D5D4 && codePoint <= 0x1D5ED)
            {
                Debug.Log("codePoint sans-serif bold uppercase: " + codePoint);
                result.Append((char)('A' + (codePoint - 0x1D5D4)));
                i++;
            }
            else if (codePoint >= 0x1D5EE && codePoint <= 0x1D607)
            {
                Debug.Log("codePoint sans-serif bold lowercase: " + codePoint);
                result.Append((char)('a' + (codePoint - 0x1D5EE)));
                i++;
            }
            else if (codePoint >= 0x1D5A0 && codePoint <= 0x1D5D3)
            {
                // This 52-code-point range splits in two, with the first 26 mapping to A–Z and the
                // next 26 to a–z by the same offset arithmetic. It ends just below the sans-serif
                // bold range, so the checks never overlap.
                Debug.Log("codePoint in custom range: " + codePoint);
                if (codePoint >= 0x1D5A0 && codePoint <= 0x1D5B9)
                {
                    result.Append((char)('A' + (codePoint - 0x1D5A0)));
                }
                else if (codePoint >= 0x1D5BA && codePoint <= 0x1D5D3)
                {
                    result.Append((char)('a' + (codePoint - 0x1D5BA)));
                }
                i++;
            }
            else
            {
                // A BMP character is appended as one char; a surrogate pair is re-emitted whole,
                // and the extra i++ skips its low half.
                result.Append(char.ConvertFromUtf32(codePoint));
                if (char.IsSurrogatePair(input, i)) i++;
            }
        }

        return result.ToString();
    }


    /// <summary>
    /// Builds the query from webToken and courseID, so showAllQuizzes must set both before starting
    /// this coroutine.
    /// </summary>
    IEnumerator FetchQuizzes()
    {
        Debug.Log("Fetching quizzes _ in coroutine");
        Debug.Log("Web Token set: " + !string.IsNullOrEmpty(webToken));
        Debug.Log("Course ID: " + courseID);
        string url = $"https://campus-learning.example/moodle4/webservice/rest/server.php?" + $"wstoken={webToken}&" + $"moodlewsrestformat=json&" + $"wsfunction=mod_quiz_get_quizzes_by_courses&" + $"courseids[0]={courseID}"; // Use the webToken and courseID to fetch quizzes
        
        
        // Create a UnityWebRequest to fetch the JSON data
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            Debug.Log("Sending web request");
            yield return www.SendWebRequest();
            Debug.Log("finished request");
            // Old items are destroyed only after the reply arrives and before either branch runs,
            // so every outcome starts from an empty panel. Destroy is deferred to the end of the
            // frame, which keeps the child list intact while this loop walks it.
            foreach (Transform itemChild in quizListPanel.transform)
            {
                Destroy(itemChild.gameObject);
            }

            if (www.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("request successful");
                // Parse the JSON response
                string jsonResponse = www.downloadHandler.text; // Get the JSON data
                Debug.Log("jsonResponse: " + jsonResponse);
                // Newtonsoft maps the quizzes, id and name keys onto QuizResponse and Quiz and
                // ignores every other field. A reply without a quizzes array leaves that field
                // null and ends in the No Quizzes Found branch.
                QuizResponse quizResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<QuizResponse>(jsonResponse);

                if (quizResponse != null && quizResponse.quizzes != null && quizResponse.quizzes.Count > 0)
                {
                    quizList = quizResponse.quizzes;
                    foreach (var quiz in quizList) // creates a list item for each quiz
                    {
                        // These three course and quiz id pairs are only logged and get no list
                        // item, so they cannot be picked from this board; every other quiz gets a
                        // button.
                        if (courseID == 9 && quiz.id == 18) // foods and nutrition final quiz id is 18
                        {
                            Debug.Log("Quiz Name: " + quiz.name);
                            Debug.Log($"Quiz ID: {quiz.id}");
                        }
                        else if (courseID == 10 && quiz.id == 7)
                        {
                            Debug.Log("Quiz Name: " + quiz.name);
                            Debug.Log($"Quiz ID: {quiz.id}");
                        }
                        else if (courseID == 11 && quiz.id == 27)
                        {
                            Debug.Log("Quiz Name: " + quiz.name);
                            Debug.Log($"Quiz ID: {quiz.id}");
                        }
                        else 
                        {
                            string normalizedQuizName = NormalizeMathBoldToAscii(quiz.name); // normalize mathnumeric bold symbols to ascii
                            Debug.Log("Quiz Name: " + normalizedQuizName);

                            GameObject quizItem = Instantiate(quizItemPrefab, quizListPanel.transform);
                            // The prefab must have a child named QuizName with a TMP_Text
                            // component, otherwise Find returns null and this line throws.
                            quizItem.transform.Find("QuizName").GetComponent<TMP_Text>().text = normalizedQuizName;

                            // Add a Button component to the instantiated quiz item
                            Button quizButton = quizItem.GetComponent<Button>();
                            if (quizButton == null)
                            {
                                quizButton = quizItem.AddComponent<Button>();
                            }

                            // Add click listener to the button
                            int quizId = quiz.id; // Capture the quiz ID in a local variable to avoid closure issues
                            // The lambda also captures normalizedQuizName, which is declared fresh
                            // on each iteration, so each button passes its own name.
                            quizButton.onClick.AddListener(() => OnQuizItemClicked(quizId, normalizedQuizName));
                        }


                        
                    }
                    quizListPopulated = true;
                }
                else
                {
                    Debug.Log("No quizzes found");
                    // An empty reply and a failed request both end in a single placeholder item
                    // made from the same prefab, with no click listener attached.
                    GameObject quizItem = Instantiate(quizItemPrefab, quizListPanel.transform);
                    quizItem.transform.Find("QuizName").GetComponent<TMP_Text>().text = "No Quizzes Found";
                }
            
            }
            else
            {
                Debug.LogError("Error fetching quizzes: " + www.error);
                GameObject quizItem = Instantiate(quizItemPrefab, quizListPanel.transform);
                quizItem.transform.Find("QuizName").GetComponent<TMP_Text>().text = "No Quizzes Found";
            }
            

            
        }
    }

    /// <summary>
    /// The panel is hidden only when the request component is present; without it, the list stays
    /// open and the click is only logged as an error.
    /// </summary>
    void OnQuizItemClicked(int quizId, string quizName)
    {
        if(httpReqScript != null)
        {
            httpReqScript.startQuizGetData(quizId, quizName); // call the method in httpRequest to handle the quiz item click
            hideQuizList();
        }
        else
        {
            Debug.LogError("httpRequest script reference is missing!");
        }
    }

    public void hideQuizList()
    {
        quizListObj.SetActive(false);
    }
    
}

/// <summary>
/// Newtonsoft fills these public fields by matching JSON keys; id is the value OnQuizItemClicked
/// passes on, and name is shown after normalization.
/// </summary>
[System.Serializable]
public class Quiz
{
    public int id;         // Unique identifier for the quiz - match to Moodle's quiz ID
    public string name;   // Name of the quiz
}



/// <summary>
/// Root of the web service reply; only the quizzes array is read.
/// </summary>
[System.Serializable]
public class QuizResponse
{
    public List<Quiz> quizzes; // List of quizzes
}
