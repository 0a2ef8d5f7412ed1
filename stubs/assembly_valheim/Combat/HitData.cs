// Stand-in for the game (Valheim): plain. HitData, one hit: its damage by type, direction, attacker and flags.
using System.Collections.Generic;
using UnityEngine;

public class HitData : ISerializableParameter
{
    public enum HitType
    {
        EnemyHit,
        PlayerHit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
        public float m_nonPlayer;

        public DamageTypes Clone()
        {
            return this;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
            m_nonPlayer += other.m_nonPlayer * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
            m_nonPlayer *= multiplier;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalElementalDamage()
        {
            return m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalBlockableDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalStaggerDamage()
        {
            return m_blunt + m_slash + m_pierce + m_lightning;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f)
            {
                return;
            }
            float total = GetTotalBlockableDamage();
            if (total <= 0f)
            {
                return;
            }
            float left = Mathf.Max(0f, total - ac);
            Modify(left / total);
        }

        /// <summary>
        /// Returns only the total as a plain number, while the game builds a formatted line for
        /// each damage type.
        /// </summary>
        public string GetTooltipString(Skills.SkillType skillType = Skills.SkillType.None)
        {
            return GetTotalDamage().ToString();
        }
    }

    /// <summary>
    /// Empty in this stub, while the game's pair holds a damage type and the modifier for it.
    /// </summary>
    public struct DamageModPair
    {
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
        public DamageModifier m_nonPlayer;

        public DamageModifiers Clone()
        {
            return this;
        }

        /// <summary>
        /// Does nothing in this stub, while in the game it sets the modifier of each damage type
        /// named in the list.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    public float m_eitrAdd;
    public int m_variant;
    public short m_weakSpot = -1;
    public float m_radius;
    public Collider m_hitCollider;

    private Character m_attackerCharacter;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    /// <summary>Writes the hit to a package: the damage by type, then the other fields, in a fixed order.</summary>
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage);
        pkg.Write(m_damage.m_blunt);
        pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_chop);
        pkg.Write(m_damage.m_pickaxe);
        pkg.Write(m_damage.m_fire);
        pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning);
        pkg.Write(m_damage.m_poison);
        pkg.Write(m_damage.m_spirit);
        pkg.Write(m_damage.m_nonPlayer);
        pkg.Write(m_dodgeable);
        pkg.Write(m_blockable);
        pkg.Write(m_ranged);
        pkg.Write(m_ignorePVP);
        pkg.Write(m_toolTier);
        pkg.Write(m_itemLevel);
        pkg.Write(m_itemWorldLevel);
        pkg.Write(m_pushForce);
        pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write((int)m_hitType);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel);
        pkg.Write(m_skillRaiseAmount);
        pkg.Write(m_healthReturn);
        pkg.Write(m_eitrAdd);
        pkg.Write(m_variant);
        pkg.Write(m_weakSpot);
        pkg.Write(m_radius);
    }

    /// <summary>Reads the hit back in the order Serialize wrote it.</summary>
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle();
        m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle();
        m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle();
        m_damage.m_spirit = pkg.ReadSingle();
        m_damage.m_nonPlayer = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool();
        m_ignorePVP = pkg.ReadBool();
        m_toolTier = pkg.ReadShort();
        m_itemLevel = pkg.ReadShort();
        m_itemWorldLevel = pkg.ReadByte();
        m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
        m_hitType = (HitType)pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_attackerCharacter = null;
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle();
        m_skillRaiseAmount = pkg.ReadSingle();
        m_healthReturn = pkg.ReadSingle();
        m_eitrAdd = pkg.ReadSingle();
        m_variant = pkg.ReadInt();
        m_weakSpot = pkg.ReadShort();
        m_radius = pkg.ReadSingle();
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The attacker set on this hit, or else the character whose networked object has the attacker's id.</summary>
    public Character GetAttacker()
    {
        if (m_attackerCharacter != null || m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return m_attackerCharacter;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalPhysicalDamage()
    {
        return m_damage.GetTotalPhysicalDamage();
    }

    public float GetTotalElementalDamage()
    {
        return m_damage.GetTotalElementalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    /// <summary>
    /// This stub leaves the damage unchanged and always reports Normal, while the game's
    /// ApplyResistance scales each damage type by its modifier, such as halving a resistant type,
    /// and reports the most significant one.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    public void BlockDamage(float damage)
    {
        m_damage.Modify(Mathf.Max(0f, GetTotalDamage() - damage) / Mathf.Max(GetTotalDamage(), 0.0001f));
    }
}
