// Stand-in for the game (Valheim): plain. PlayerController, the component that turns input into the local player's controls.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float s_takeInputDelay;

    public Vector2 m_mouseLook;

    private Player m_character;

    public void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public static void SetTakeInputDelay(float delayInSeconds)
    {
        s_takeInputDelay = delayInSeconds;
    }
}
