// Stand-in for the game (Valheim): plain. InventoryGui, the inventory window: the game's inventory key (Tab) shows and hides it.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Tab))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
