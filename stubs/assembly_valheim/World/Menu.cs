// Stand-in for the game (Valheim): plain. Menu, the in-game pause menu: Esc shows its root once it has been hidden for more
// than two frames and no other window is open, and Esc hides it.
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
        bool escape = ZInput.GetKeyDown(KeyCode.Escape);
        if (m_root.gameObject.activeSelf)
        {
            m_hiddenFrames = 0;
            if (escape)
            {
                m_root.gameObject.SetActive(false);
            }
            return;
        }
        m_hiddenFrames++;
        if (escape && m_hiddenFrames > 2 && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !Console.IsVisible() &&
            !TextInput.IsVisible() && !UnifiedPopup.IsVisible() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial())
        {
            m_root.gameObject.SetActive(true);
        }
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
