// Stand-in for the game (Valheim): plain. InventoryGui, a game window that can be shown.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
