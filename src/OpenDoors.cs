/*
 * Swings two door hinges in opposite directions about their local Z axes while a Player-tagged
 * collider is inside this trigger, and swings them back after it leaves. Update advances a 0-to-1
 * progress value, and the trigger callbacks only set the nearby flag.
 */
using UnityEngine;

public class OpenDoors : MonoBehaviour
{
    public Transform doorHinge1;
    public Transform doorHinge2;
    public float openSpeed = 2f;
    public float rotationDegrees = 120f;

    private bool isDoorOpen = false;
    private bool isPlayerNearby = false;

    private float initialZRotation;
    private float currentRotation;
    private float targetZRotation;
    private float rotationProgress = 0f;

    private void Start()
    {
        initialZRotation = doorHinge1.transform.localEulerAngles.z ;
        targetZRotation = initialZRotation + rotationDegrees;
        currentRotation = initialZRotation;
        rotationProgress = 0f;

        Debug.Log("Initial rotation for door: " + initialZRotation);
        Debug.Log("Target rotation: " + targetZRotation);
    }

    private void Update()
    {   
       
        // Each frame turns the hinges by openSpeed * deltaTime * rotationDegrees and adds
        // openSpeed * deltaTime to progress; with 2 and 120 at 60 fps that is 4 degrees a frame
        // and a full swing in 0.5 seconds.
        if (isPlayerNearby && rotationProgress < 1f) 
        {
            doorHinge1.transform.Rotate(0, 0, openSpeed * Time.deltaTime * this.rotationDegrees, Space.Self);
            doorHinge2.transform.Rotate(0, 0, -openSpeed * Time.deltaTime * this.rotationDegrees, Space.Self);
            rotationProgress += openSpeed * Time.deltaTime;
            Debug.Log("Rotation Progress: " + rotationProgress);
            if(rotationProgress >= 1f)
            {   
                Debug.Log("Door is open");
                isDoorOpen = true;
                rotationProgress = 1f;
            }
            
        } 
        else if(!isPlayerNearby && rotationProgress > 0f)
        {   
            doorHinge1.transform.Rotate(0, 0, -openSpeed * Time.deltaTime * this.rotationDegrees, Space.Self);
            doorHinge2.transform.Rotate(0, 0, openSpeed * Time.deltaTime * this.rotationDegrees, Space.Self);
            rotationProgress -= openSpeed * Time.deltaTime;
            if(rotationProgress <= 0f)
            {
                isDoorOpen = false;
                rotationProgress = 0f;
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            isPlayerNearby = true;
            Debug.Log("Player is nearby");
        }
    }

    private void OnTriggerExit(Collider other)
    {
       if (other.CompareTag("Player"))
       {
           isPlayerNearby = false;
       }
    }
}
