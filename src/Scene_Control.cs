using UnityEngine;
using UnityEngine.SceneManagement;

public class Scene_Control : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Switches to the scene with the given name. The name must be one of the scenes included in
    /// the build.
    /// </summary>
    public void swipescenes(string name)
    {
        SceneManager.LoadScene(name);
    }
}
