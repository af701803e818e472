using UnityEngine;
using UnityEngine.EventSystems;

public class MinClicked : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private GameObject textchatUI;
    [SerializeField] private GameObject ThreadViewerUI;
    [SerializeField] private GameObject textchatminUI;
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OnPointerClick(PointerEventData eventData)
    {   
        Debug.Log("Min clicked");
        ThreadViewerUI.SetActive(true);
        textchatUI.SetActive(false); 
        textchatminUI.SetActive(false); 
    }
}
