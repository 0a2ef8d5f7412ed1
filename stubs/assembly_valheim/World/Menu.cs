// Stand-in for the game (Valheim): plain. Menu, the in-game pause menu.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;
    public Transform m_menuDialog;
    public GameObject m_settingsPrefab;
    public bool PlayerListActive;
    private int m_hiddenFrames;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        m_hiddenFrames++;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_root != null && instance.m_root.gameObject.activeSelf;
    }

    public static bool IsActive()
    {
        return IsVisible();
    }
}
