// Stand-in for the game (Valheim): plain. The game's kinds of status effect (SE_*).
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthPerTick;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
    // The regeneration multipliers this effect applies while it is on.
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public virtual void ModifyEitrRegen(ref float staminaRegen)
    {
        staminaRegen *= m_eitrRegenMultiplier;
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }
}

// A shield holds m_totalAbsorbDamage of damage: it takes each hit off itself while it lasts and ends once used up.
public class SE_Shield : StatusEffect
{
    public float m_totalAbsorbDamage;
    public int m_itemLevel;
    public float m_skillLevel;
    private float m_damage;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_itemLevel = itemLevel;
        m_skillLevel = skillLevel;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float absorbed = Mathf.Min(hit.GetTotalDamage(), m_totalAbsorbDamage - m_damage);
        m_damage += absorbed;
        hit.BlockDamage(absorbed);
    }

    public override bool IsDone()
    {
        return m_damage >= m_totalAbsorbDamage || base.IsDone();
    }
}

public class SE_React : StatusEffect
{
    public float m_projectileVelocity = 10f;

    public override void OnDamaged(HitData hit, Character attacker)
    {
    }
}

public class SE_Poison : StatusEffect
{
}

public class SE_Burning : StatusEffect
{
}

public class SE_Frost : StatusEffect
{
}

public class SE_Harpooned : StatusEffect
{
}
