/*
 * Toggles mute on the proximity voice trigger and updates the label and icons to match.
 */
using Dissonance;
using TMPro;
using UnityEngine;

public class MicBtn : MonoBehaviour
{

    public VoiceBroadcastTrigger voiceBrod;

    public VoiceProximityBroadcastTrigger voiceProxBroad;

    public TMP_Text micText;

    public GameObject muteImage;
    public GameObject LiveMicImage;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    public void ToggleBtn()
    {
        voiceProxBroad.ToggleMute();
        // The state is read back after toggling, so muted shows OFF with the mute icon, and
        // unmuted shows ON with the live icon.
        if(voiceProxBroad.IsMuted)
        {
            micText.text = "OFF";
            muteImage.SetActive(true);
            LiveMicImage.SetActive(false);
        }
        else
        {
            micText.text = "ON";
            muteImage.SetActive(false);
            LiveMicImage.SetActive(true);
        }
    }
    
    // Update is called once per frame
    void Update()
    {
        
    }
}
