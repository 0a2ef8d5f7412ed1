// Stand-in for the game (Valheim): plain. SEMan, the status effects on one character.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SEMan
{
    public static int s_statusEffectRested = "Rested".GetStableHashCode();
    public static int s_statusEffectWet = "Wet".GetStableHashCode();
    public static int s_statusEffectLightning = "Lightning".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect.NameHash() == nameHash)
            {
                return statusEffect;
            }
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, worldLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short worldLevel)
    {
        StatusEffect statusEffect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (statusEffect == null)
        {
            return null;
        }
        return AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel, worldLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(clone);
        return clone;
    }

    // The character's fixed frame: each effect runs its time, and an effect that is done is removed.
    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
        {
            statusEffect.UpdateStatusEffect(dt);
        }
        m_statusEffects.RemoveAll(statusEffect => statusEffect.IsDone());
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.OnDamaged(hit, attacker);
        }
    }

    /// <summary>
    /// This and the other empty modifiers below leave their ref values unchanged, whereas the game
    /// passes each value through the character's status effects; only the three regen methods here
    /// do that.
    /// </summary>
    public void ApplyArmorMods(ref float armor)
    {
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (SE_Stats stats in m_statusEffects.OfType<SE_Stats>())
        {
            stats.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (SE_Stats stats in m_statusEffects.OfType<SE_Stats>())
        {
            stats.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (SE_Stats stats in m_statusEffects.OfType<SE_Stats>())
        {
            stats.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyStagger(float baseDamage, ref float damage)
    {
    }

    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
    }

    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
    }
}
