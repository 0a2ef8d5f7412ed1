// Stand-in for the game (Valheim): plain. The game's kinds of status effect (SE_*).
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthPerTick;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }
}

public class SE_Shield : StatusEffect
{
    public float m_totalAbsorbDamage;
    public int m_itemLevel;
    public float m_skillLevel;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_itemLevel = itemLevel;
        m_skillLevel = skillLevel;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        m_totalAbsorbDamage += hit.GetTotalDamage();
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
