// Stand-in for the game (Valheim): plain. Feedback, a game window that can be shown.
using UnityEngine;

public class Feedback : MonoBehaviour
{
    public static Feedback instance;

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
