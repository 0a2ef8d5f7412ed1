// Stand-in for the game (Valheim): plain. Humanoid, a character that carries items and attacks with them.
using UnityEngine;

public class Humanoid : Character
{
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];

    public Inventory m_inventory = new Inventory();
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public Attack m_previousAttack;
    public float m_timeSinceLastAttack;
    public float m_attackDrawTime;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public bool m_internalBlockingState;
    public float m_blockTimer;
    public ItemDrop.ItemData.AnimationState m_animationState;

    public ItemDrop.ItemData LeftItem
    {
        get { return m_leftItem; }
    }

    public ItemDrop.ItemData RightItem
    {
        get { return m_rightItem; }
    }

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public override void Start()
    {
        base.Start();
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        UpdateAttack(dt);
        UpdateBlock(dt);
        UpdateEquipment(dt);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ZSyncAnimation GetZAnim()
    {
        return m_zanim;
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject item in m_defaultItems)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
            {
                m_inventory.AddItem(drop.m_itemData.Clone());
            }
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem ?? GetCurrentWeapon();
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    // What the item's slot holds comes off first: both hands for a two-handed item, and a two-handed item when a shield
    // comes in.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here, and any item is accepted. The game refuses an item
        // whose durability is used up, and it plays equip effects only when the flag is set.
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        ref ItemDrop.ItemData slot = ref Slot(type);
        UnequipItem(slot, false);
        if (IsTwoHanded(item))
        {
            UnequipItem(m_leftItem, false);
        }
        if (type == ItemDrop.ItemData.ItemType.Shield && IsTwoHanded(m_rightItem))
        {
            UnequipItem(m_rightItem, false);
        }
        slot = item;
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    // The slot an item of this type goes in: a shield in the left hand, armor in its own, anything else in the right hand.
    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            default: return ref m_rightItem;
        }
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        // triggerEquipEffects is ignored here. In the game, the flag decides whether the item's
        // unequip effects play.
        item.m_equipped = false;
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        if (m_chestItem == item)
        {
            m_chestItem = null;
        }
        if (m_legItem == item)
        {
            m_legItem = null;
        }
        if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }
        if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }
        if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }
        if (m_trinketItem == item)
        {
            m_trinketItem = null;
        }
        SetupEquipment();
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
        }
    }

    // Puts the item on, or takes it off when it is worn.
    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_equipped)
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack.Clone() : weapon.m_shared.m_attack.Clone();
        // An attack still running is stopped, and the new one chains on from it.
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        if (attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 1f))
        {
            m_currentAttack = attack;
            m_currentAttackIsSecondary = secondaryAttack;
            m_timeSinceLastAttack = 0f;
            return true;
        }
        return false;
    }

    public void OnAttackTrigger()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnAttackTrigger();
        }
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public void UpdateAttack(float dt)
    {
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            // A done attack is the one the next chains on from.
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
    }

    // The drawn fraction while a bow's draw is held.
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f)
        {
            return 0f;
        }
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    public float GetAttackSpeedFactorMovement()
    {
        return m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;
    }

    public float GetAttackSpeedFactorRotation()
    {
        return m_currentAttack != null ? m_currentAttack.m_speedFactorRotation : 1f;
    }

    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        return m_lookDir;
    }

    public override bool IsBlocking()
    {
        return m_blocking;
    }

    // A raised block's timer counts from 0; -1 is "not blocking".
    public void UpdateBlock(float dt)
    {
        m_internalBlockingState = IsBlocking();
        m_blockTimer = !m_internalBlockingState ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;
    }

    public bool BlockAttack(HitData hit, Character attacker)
    {
        // The attacker's direction is not checked here. In the game, a hit from behind is not
        // blocked.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null)
        {
            return false;
        }
        // A fresh block is a parry, with a blocker whose timed block bonus is above 1.
        bool perfect = m_blockTimer != -1f && m_blockTimer < 0.25f && blocker.m_shared.m_timedBlockBonus > 1f;
        float skillFactor = GetSkillFactor(Skills.SkillType.Blocking);
        float staminaUse = perfect ? m_perfectBlockStaminaDrain : m_blockStaminaDrain * skillFactor;
        m_seman.ModifyBlockStaminaUsage(staminaUse, ref staminaUse, true);
        m_seman.ModifyBlockStaminaUsage(staminaUse, ref staminaUse, false);
        UseStamina(staminaUse);
        hit.m_damage.ApplyArmor(blocker.GetBlockPower(skillFactor));
        if (perfect && attacker != null)
        {
            attacker.Stagger(-hit.m_dir);
        }
        return true;
    }

    public override bool CheckRun(Vector3 moveDir, float dt)
    {
        return base.CheckRun(moveDir, dt);
    }

    public void SetupAnimationState()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null)
        {
            SetAnimationState(weapon.m_shared.m_animationState);
        }
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
    }

    public void SetupEquipment()
    {
        // The hands' items shown on the character, by their prefabs' name hashes.
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightHandEquipped(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0, 0);
            m_visEquipment.SetLeftHandEquipped(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name.GetStableHashCode() : 0, 0, 0);
        }
        SetupAnimationState();
    }

    public void UpdateEquipment(float dt)
    {
        // Only the right-hand item loses durability here. The game also drains its other equipped
        // items that use durability.
        if (IsPlayer())
        {
            DrainEquipedItemDurability(m_rightItem, dt);
        }
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item != null && item.m_shared.m_useDurability)
        {
            item.m_durability -= item.m_shared.m_durabilityDrain * dt;
        }
    }

    public void OnStopMoving()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.m_speedFactorRotation = 0f;
        }
    }

    public virtual void ClearActionQueue()
    {
    }
}
