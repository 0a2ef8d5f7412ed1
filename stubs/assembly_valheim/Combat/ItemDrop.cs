// Stand-in for the game (Valheim): plain. ItemDrop, an item lying in the world; ItemData, the item itself; SharedData, what all items of one kind share.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        /// <summary>
        /// The game's enum has further types, such as Material, Trophy and Misc, so these members
        /// get other numbers than the game's.
        /// </summary>
        public enum ItemType
        {
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public enum AnimationState
        {
            OneHanded, // the default, so a new item is no two-handed club
            TwoHandedClub,
            Bow,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public float m_equipDuration = 1f;
            public float m_movementModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_runStaminaModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_eitrRegenModifier;
            public float m_maxAdrenaline;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public GameObject m_spawnOnHit;
            public int m_hitVariant;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_buildEffect = new EffectList();
            public EffectList m_destroyEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public bool IsEquipable()
        {
            return m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.AmmoNonEquipable;
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow
                || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
                || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Tool;
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack.m_reloadTime;
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + (quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        public float GetArmor(int quality, float worldLevel)
        {
            // worldLevel is ignored here. In the game, a higher world level adds armor.
            return m_shared.m_armor + (quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + (quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            // skillFactor is ignored here. In the game, block power rises with the blocking skill
            // factor.
            return GetBaseBlockPower();
        }

        public float GetBlockPowerTooltip(int quality)
        {
            return GetBaseBlockPower(quality);
        }

        public float GetDeflectionForce()
        {
            return GetDeflectionForce(m_quality);
        }

        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + (quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored here. In the game, a higher world level adds damage.
            HitData.DamageTypes damages = m_shared.m_damages;
            damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        public string GetStatusEffectTooltip(int quality, float skillLevel)
        {
            return "";
        }

        public string GetChainTooltip(int quality, float skillLevel)
        {
            return "";
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            // This returns only the name. The game builds the full multi-line tooltip with the
            // item's stats.
            return item.m_shared.m_name;
        }
    }

    public ItemData m_itemData = new ItemData();

    public bool IsPiece()
    {
        return false;
    }
}
