using UnityEngine;
public class MANUAL : MonoBehaviour
{

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void Click()

    {
        string path = Application.dataPath;
        // The PDF must sit directly in the folder given by Application.dataPath.
        Application.OpenURL("file:///" + path + "/BSP_stm32mp_1.4.0.PDF");
    }
}
