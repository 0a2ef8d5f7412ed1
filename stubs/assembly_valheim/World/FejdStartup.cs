// Stand-in for the game (Valheim): plain. FejdStartup, the title screen, which comes up when the game logs out to
// the start scene.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_settingsPrefab;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Start()
    {
    }

    public void HideAll()
    {
        if (m_mainMenu != null)
        {
            m_mainMenu.SetActive(false);
        }
    }
}
