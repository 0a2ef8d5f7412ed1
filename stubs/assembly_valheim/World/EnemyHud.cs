// Stand-in for the game (Valheim): plain. EnemyHud, the name and health labels over creatures.
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public GameObject m_gui;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public GuiBar m_healthSlow;
        public Component m_name;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;

    public void Awake()
    {
        instance = this;
    }
}
