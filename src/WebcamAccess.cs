using UnityEngine;
using Vuplex.WebView;

public class WebcamAccess : MonoBehaviour
{
    void Awake()
    {
        Web.SetCameraAndMicrophoneEnabled(true);
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
