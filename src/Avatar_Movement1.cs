/*
 * Moves the local player's avatar with the movement keys once LockKeyboard has handed it the
 * keyboard; until then the login and FSILS panels take the typing. When the local player starts,
 * it hands itself to FsilsCheck and FsilsPopAssessment, which can't hold the spawned player from
 * the scene.
 */
using Mirror;
using UnityEngine;

public class Avatar_Movement1 : NetworkBehaviour
{
    [SerializeField] private float moveSpeed = 3f;
    private bool keyboardLocked = false;

    void Start()
    {
        if (!isLocalPlayer)
        {
            return;
        }

        FsilsCheck fsilsCheckScript = FindAnyObjectByType<FsilsCheck>();
        if (fsilsCheckScript != null)
        {
            fsilsCheckScript.setAvatarMovementScript(this);
        }

        FsilsPopAssessment fsilsPopAssessmentScript = FindAnyObjectByType<FsilsPopAssessment>();
        if (fsilsPopAssessmentScript != null)
        {
            fsilsPopAssessmentScript.setAvatarMovementScript(this);
        }
    }

    public void LockKeyboard()
    {
        keyboardLocked = true;
        Debug.Log("keyboard handed to the avatar");
    }

    void Update()
    {
        if (!isLocalPlayer || !keyboardLocked)
        {
            return;
        }

        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1;
        if (Input.GetKey(KeyCode.S)) move.z -= 1;
        if (Input.GetKey(KeyCode.D)) move.x += 1;
        if (Input.GetKey(KeyCode.A)) move.x -= 1;
        transform.position += move * moveSpeed * Time.deltaTime;
    }
}
