// Stand-in for the game (Valheim): plain. StoreGui, a game window that can be shown.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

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
