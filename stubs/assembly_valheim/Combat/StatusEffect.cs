// Stand-in for the game (Valheim): plain. StatusEffect, a timed effect on a character (a game asset; here a plain engine object).
using UnityEngine;
using Object = UnityEngine.Object;

public class StatusEffect : Object
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    public Character m_character;
    public Character m_attacker;
    public float m_time;

    private int m_nameHash;

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public float GetDuration()
    {
        return m_time;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}
