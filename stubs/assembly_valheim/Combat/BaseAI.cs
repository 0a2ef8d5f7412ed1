// Stand-in for the game (Valheim): plain. BaseAI, the brain of a creature.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public bool m_canBeAlerted = true;

    public Character m_character;
    public ZNetView m_nview;
    public bool m_alerted;
    public bool m_aggravated;
    public bool m_aggravatable;

    public static List<BaseAI> GetAllInstances()
    {
        return BaseAIInstances;
    }

    /// <summary>
    /// Here any two different factions are enemies; the game's IsEnemy also spares tamed creatures
    /// and allied factions, such as players and what they spawn.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        return a.GetFaction() != b.GetFaction();
    }

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public void OnEnable()
    {
        BaseAIInstances.Add(this);
    }

    public void OnDisable()
    {
        BaseAIInstances.Remove(this);
    }

    public virtual void OnDestroy()
    {
    }

    public void OnDeath()
    {
    }

    public void FixedUpdate()
    {
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        return true;
    }

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public virtual bool IsAlerted()
    {
        return m_alerted;
    }

    public bool IsAggravated()
    {
        return m_aggravated;
    }

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    public bool CanSeeTarget(Character target)
    {
        return target != null;
    }

    public Character FindEnemy()
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (IsEnemy(m_character, character))
            {
                return character;
            }
        }
        return null;
    }
}
