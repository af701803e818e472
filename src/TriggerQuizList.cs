/*
 * Keeps an inspector-assigned quiz list object and course id; OpenQuizList opens that course's
 * quiz list through the QuizChair on the quiz list object.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class TriggerQuizList : MonoBehaviour
{
    [SerializeField] private GameObject quizList;
    [SerializeField] private int courseID; // the course ID of the quiz list
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OpenQuizList()
    {
        quizList.GetComponent<QuizChair>().showAllQuizzes(courseID);
    }
}
