// Stand-in for the game (Valheim): plain. EnemyHud, the name and health labels over creatures.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public GuiBar m_healthSlow;
        public Component m_name;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        instance = this;
    }

    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
    }

    public bool TestShow(Character c, bool isVisible)
    {
        return isVisible;
    }
}
