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

    public void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
    }

    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (Character gone in new List<Character>(m_huds.Keys))
        {
            if (gone == null)
            {
                Destroy(m_huds[gone].m_gui);
                m_huds.Remove(gone);
            }
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            // A creature within 10 m is in view.
            bool show = character != player && TestShow(character, Vector3.Distance(character.transform.position, player.transform.position) <= 10f);
            if (show && !m_huds.ContainsKey(character))
            {
                HudData hud = new HudData();
                hud.m_character = character;
                hud.m_gui = new GameObject("EnemyHud", typeof(RectTransform));
                hud.m_gui.transform.SetParent(m_hudRoot.transform, false);
                hud.m_healthSlow = new GameObject("health_slow", typeof(RectTransform)).AddComponent<GuiBar>();
                hud.m_healthSlow.transform.SetParent(hud.m_gui.transform, false);
                m_huds.Add(character, hud);
            }
            else if (!show && m_huds.ContainsKey(character))
            {
                Destroy(m_huds[character].m_gui);
                m_huds.Remove(character);
            }
        }
    }

    /// <summary>
    /// This stub returns the caller's visibility unchanged, but the game's TestShow also applies
    /// its own distance limits, with a longer one for bosses.
    /// </summary>
    public bool TestShow(Character c, bool isVisible)
    {
        return isVisible;
    }
}
