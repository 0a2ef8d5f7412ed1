// Stand-in for the game (Valheim): plain. TextInput, a game window that can be shown.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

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
