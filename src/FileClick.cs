using UnityEngine;

public class FileClick : MonoBehaviour
{
    string filePath;
    string fileName;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void setFileName(string fileName)
    {
        this.fileName = fileName;
    }
    
    public string getFileName()
    {
        return this.fileName;
    }
}
