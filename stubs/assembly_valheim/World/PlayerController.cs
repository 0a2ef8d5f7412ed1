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

    /// <summary>Turns the look input (the host's mouse look, or the gamepad's right stick) into the player's mouse look.</summary>
    public void LateUpdate()
    {
        if (m_character == null)
        {
            return;
        }
        if (ZInput.IsGamepadActive())
        {
            m_character.SetMouseLook(new Vector2(0f, ZInput.GetJoyRightStickY()));
        }
        else
        {
            m_character.SetMouseLook(m_mouseLook);
        }
    }
}
