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

    public void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    // Keeps the camera 4 m behind the local player's eye, along its look direction.
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_freeFly)
        {
            return;
        }
        m_playerPos = player.transform.position;
        m_currentBaseOffset = player.m_eye.position - m_playerPos;
        Vector3 lookDir = player.GetLookDir();
        transform.position = m_playerPos + m_currentBaseOffset - lookDir * 4f;
        transform.rotation = Quaternion.LookRotation(lookDir);
    }
}
