/*
 * Plays the tutor NPC's animator states: a listening loop while a prompt is out, talking when a
 * reply arrives, and idle otherwise.
 */
using UnityEngine;

public class AITutorNPC : MonoBehaviour
{
    [SerializeField] private Animator animator;
    [SerializeField] private string listeningState = "Listening";
    [SerializeField] private string talkingState = "Talking";
    [SerializeField] private string idleState = "Idle";

    public void PlayListeningLoop()
    {
        animator.Play(listeningState);
    }

    public void PlayTalking()
    {
        animator.Play(talkingState);
    }

    public void ReturnToIdle()
    {
        animator.Play(idleState);
    }
}
