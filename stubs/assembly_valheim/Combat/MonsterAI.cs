// Stand-in for the game (Valheim): plain. MonsterAI, the brain of a hostile creature.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public bool m_fleeIfNotAlerted;
    public bool m_despawnInDay;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public bool m_beenAtLastPos;
    public float m_timeSinceSensedTargetCreature;
    public bool m_sleeping;
    public GameObject m_follow;

    // The creature's brain takes the enemy it finds as its target creature.
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        m_targetCreature = FindEnemy();
        return true;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public StaticTarget GetStaticTarget()
    {
        return m_targetStatic;
    }

    public bool HaveTarget()
    {
        return m_targetCreature != null || m_targetStatic != null;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
    }

    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid)
    {
        return humanoid.GetCurrentWeapon();
    }
}
