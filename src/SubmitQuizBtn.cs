/*
 * Forwards a submit-button press to the httpRequest component on the scene object named QuizBoard,
 * which is looked up once at Start; if that object or component is absent, presses do nothing.
 */
using UnityEngine;

public class SubmitQuizBtn : MonoBehaviour
{
    private httpRequest httpReqScript;
    // Start is called before the first frame update
    void Start()
    {
        GameObject board = GameObject.Find("QuizBoard");
        if (board != null)
        {
            httpReqScript = board.GetComponent<httpRequest>();
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void SubmitBtnPressed()
    {
        if (httpReqScript != null)
        {
            httpReqScript.SubmitQuizDataNew_2(); //submit to new quiz type test...
        }
    }
}
