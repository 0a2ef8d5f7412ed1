// Stand-in for the game (Valheim): plain. Minimap, the map.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public bool m_open;
    public bool m_inTextInput;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_open;
    }

    public static bool InTextInput()
    {
        return instance != null && instance.m_inTextInput;
    }
}
