// Stand-in for the game (Valheim): plain. GameCamera, the camera that follows the player.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private Camera m_camera;
    private bool m_freeFly;
    private Vector3 m_playerPos;
    private Vector3 m_currentBaseOffset;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }

    public void UpdateCamera(float dt)
    {
    }
}
