using UnityEngine.UI;
using UnityEngine;
public class SCREEN_OFF : MonoBehaviour
{
    private float TIMER_COUNT=2; 
    public GameObject obj_pic;
    private RawImage pic;

    // Start is called before the first frame update
    void Start()
    {
        // Starts after 1 s. Each call takes 0.02 from 2, so the fade ends after 100 calls.
        InvokeRepeating("TIMER", 1f, 0.01f);
        TIMER_COUNT = 2;


    }

    // Update is called once per frame
    void Update()
    {
       
    }
    public async void TIMER()
    {
        TIMER_COUNT-=0.02f;
        pic = obj_pic.GetComponent<RawImage>();
        // Alpha is TIMER_COUNT / 2, e.g. 1.0 gives 0.5.
        pic.color = new Color(1, 1, 1, TIMER_COUNT / 2);
        if (TIMER_COUNT <= 0)
        {
            CancelInvoke("TIMER");
            obj_pic.SetActive(false);
        }        
    }

}
