/*
 * Spins the object about Z at rotationSpeed degrees per second; the default of 50 at 60 fps is
 * about 0.83 degrees a frame.
 */
using UnityEngine;

public class WindmillRotate : MonoBehaviour
{
    public float rotationSpeed = 50f;

    // Update is called once per frame
    void Update()
    {
        Vector3 currentRotation = transform.rotation.eulerAngles;
        float newZRotation = currentRotation.z + rotationSpeed * Time.deltaTime;
        transform.rotation = Quaternion.Euler(currentRotation.x, currentRotation.y, newZRotation);
    }
}
