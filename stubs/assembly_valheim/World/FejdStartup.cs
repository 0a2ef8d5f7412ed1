// Stand-in for the game (Valheim): plain. FejdStartup, the start screen.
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
