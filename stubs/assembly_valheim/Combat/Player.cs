// Stand-in for the game (Valheim): plain. Player, the humanoid a person plays; m_localPlayer is the one on this machine.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain()
        {
            return m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip,
            Unequip,
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_attackMissAdrenaline;
    public Transform m_eye;
    public EffectList m_perfectDodgeEffects = new EffectList();

    public long m_playerID;
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private float m_foodUpdateTimer;
    public float m_queuedAttackTimer;
    public float m_queuedSecondAttackTimer;
    public float m_queuedDodgeTimer;
    public Vector3 m_queuedDodgeDir;
    public float m_lookPitch;
    public bool m_inDodge;
    public bool m_dodgeInvincible;
    public bool m_dodgeInvincibleCached;
    public bool m_debugFly;
    public bool m_ghostMode;
    public bool m_noPlacementCost;
    public bool m_placeMode;
    public bool m_godMode;
    public Ship m_standingOnShip;
    public GameObject m_hovering;
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public List<Food> m_foods = new List<Food>();

    public bool AttackTowardsPlayerLookDir;
    public bool ToggleBlock;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        UpdateActionQueue(dt);
        PlayerAttackInput(dt);
        UpdateDodge(dt);
        // A bow's draw counts while the attack is held.
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        m_attackDrawTime = m_attackHold && weapon != null && weapon.m_shared.m_attack.m_bowDraw ? m_attackDrawTime + dt : 0f;
        UpdateFood(dt, false);
        UpdateStats(dt);
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
        {
            if (player.GetPlayerID() == playerID)
            {
                return player;
            }
        }
        return null;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // After the regen delay since the last use, stamina comes back at the regen rate (faster the emptier it is, by the
    // regen time multiplier), times the status effects' and the world's rates, up to the max; eitr, after its own delay,
    // at the eitr regen rate times the status effects'.
    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float staminaMultiplier = 1f;
            m_seman.ModifyStaminaRegen(ref staminaMultiplier);
            float regen = m_staminaRegen + (1f - GetStaminaPercentage()) * m_staminaRegen * m_staminaRegenTimeMultiplier;
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * staminaMultiplier * Game.m_staminaRegenRate * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float eitrMultiplier = 1f;
            m_seman.ModifyEitrRegen(ref eitrMultiplier);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * eitrMultiplier * dt);
        }
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public override float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public override float GetStaminaPercentage()
    {
        return m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Clamp(m_stamina, 0f, m_maxStamina);
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float stamina)
    {
        // The stub calls the handler directly. The game sends UseStamina as a network RPC to the
        // player's owner.
        RPC_UseStamina(0L, stamina);
    }

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Min(m_stamina + v, m_maxStamina);
    }

    public void RPC_UseStamina(long sender, float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public override float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public override float GetEitrPercentage()
    {
        return m_maxEitr > 0f ? m_eitr / m_maxEitr : 0f;
    }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Clamp(m_eitr, 0f, m_maxEitr);
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_eitr > amount;
    }

    public override void UseEitr(float eitr)
    {
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override void AddAdrenaline(float v)
    {
        m_adrenaline += v;
    }

    public override float GetEquipmentMovementModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                modifier += item.m_shared.m_movementModifier;
            }
        }
        return modifier;
    }

    // The worn pieces' armor, then the status effects' armor mods.
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    public override float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return base.GetRandomSkillFactor(skill);
    }

    /// <summary>
    /// This appends nothing. The game adds the item's stamina and movement modifier lines to the
    /// tooltip.
    /// </summary>
    public void AppendEquipmentModifierTooltips(ItemDrop.ItemData item, StringBuilder sb)
    {
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            // The number of foods is not capped here. The game allows three active foods and
            // refuses another unless one of them can be eaten again.
            if (food.m_item.m_shared.m_name == item.m_shared.m_name && !food.CanEatAgain())
            {
                return false;
            }
        }
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        // A food already active is added again here. The game refreshes the existing entry
        // instead.
        Food food = new Food();
        food.m_name = item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        m_foods.Add(food);
        UpdateFood(0f, true);
        return true;
    }

    // An item with food is eaten; its consume effect, if it has one (a mead's), goes on the player.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f;
        if (food && !CanEat(item, false))
        {
            return false;
        }
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        if (food)
        {
            EatFood(item);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    // Each whole second of dt, every food's time runs down by one and it heals its regen through the status effects'
    // health regen; spent foods are gone. Then (or when forced) the maxes are the foods' totals.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        float seconds = (int)m_foodUpdateTimer;
        if (seconds < 1f && !forceUpdate)
        {
            return;
        }
        m_foodUpdateTimer -= seconds;
        float regen = 0f;
        foreach (Food food in m_foods)
        {
            food.m_time -= seconds;
            regen += food.m_item.m_shared.m_foodRegen * seconds;
        }
        m_foods.RemoveAll(food => food.m_time <= 0f);
        float regenMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref regenMultiplier);
        if (regen > 0f)
        {
            Heal(regen * regenMultiplier, false);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
    }

    public override bool InMinorActionSlowdown()
    {
        return m_actionQueue.Count > 0;
    }

    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        MinorActionData minorActionData = m_actionQueue[0];
        minorActionData.m_time += dt;
        if (minorActionData.m_time > minorActionData.m_duration)
        {
            m_actionQueue.RemoveAt(0);
            if (minorActionData.m_type == MinorActionData.ActionType.Equip)
            {
                EquipItem(minorActionData.m_item);
            }
            else if (minorActionData.m_type == MinorActionData.ActionType.Unequip)
            {
                UnequipItem(minorActionData.m_item);
            }
        }
    }

    // The player puts an item on or takes it off over the item's equip duration: the action waits in the queue.
    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_equipDuration <= 0f)
        {
            return base.ToggleEquipped(item);
        }
        MinorActionData.ActionType type = item.m_equipped ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip;
        m_actionQueue.Add(new MinorActionData { m_type = type, m_item = item, m_duration = item.m_shared.m_equipDuration });
        return true;
    }

    public override void ClearActionQueue()
    {
        m_actionQueue.Clear();
    }

    // A press queues its attack for the buffer time; a queued attack starts as soon as the player can attack (not in an
    // attack, a roll or a stagger).
    public void PlayerAttackInput(float dt)
    {
        if (m_attack)
        {
            m_queuedAttackTimer = 0.5f;
        }
        if (m_secondaryAttack)
        {
            m_queuedSecondAttackTimer = 0.5f;
        }
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (InAttack() || InDodge() || IsStaggering())
        {
            return;
        }
        if (m_queuedAttackTimer > 0f && StartAttack(null, false))
        {
            m_queuedAttackTimer = 0f;
        }
        else if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true))
        {
            m_queuedSecondAttackTimer = 0f;
        }
    }

    public bool HaveQueuedChain()
    {
        return m_queuedAttackTimer > 0f;
    }

    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer > 0f && !InDodge())
        {
            m_queuedDodgeTimer = 0f;
            m_zanim.SetTrigger("dodge");
        }
        // In the roll while the animator has the roll still to take, or plays it.
        m_inDodge = m_animator.GetBool(Animator.StringToHash("dodge")) || m_animator.GetCurrentAnimatorStateInfo(0).IsTag("dodge");
        // The roll is invincible while it plays.
        m_dodgeInvincible = m_inDodge;
    }

    public override bool InDodge()
    {
        return m_inDodge;
    }

    public override bool IsDodgeInvincible()
    {
        return m_dodgeInvincible;
    }

    public void HitWhileDodging()
    {
    }

    public void RPC_HitWhileDodging(long sender)
    {
        HitWhileDodging();
    }

    public override void OnDeath()
    {
        base.OnDeath();
    }

    public override void OnJump()
    {
        UseStamina(m_jumpStaminaUsage);
    }

    public override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run)
        {
            return false;
        }
        if (!HaveStamina(0f))
        {
            return false;
        }
        ClearActionQueue();
        UseStamina(m_runStaminaDrain * dt);
        return HaveStamina(0f);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        // A jump while blocking is a roll in the move direction (the test of m_blocking is the roll test).
        bool rollNow = m_blocking ? jump : false;
        if (rollNow)
        {
            Dodge(movedir);
        }
        else if (jump)
        {
            Jump(false);
        }
        m_blocking = block;
        m_run = run;
        if (dodge)
        {
            Dodge(movedir);
        }
    }

    public bool AlwaysRotateCamera()
    {
        return false;
    }

    // The look turns by the mouse's degrees (up is a lower pitch); the eye and the look direction follow.
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        m_lookDir = m_eye.forward;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // This interacts with nothing and returns false. The game calls the object's interactable.
        return false;
    }

    public bool StartGuardianPower()
    {
        // This always returns false. The game starts the selected guardian power when its cooldown
        // allows.
        return false;
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        return true;
    }

    public override bool InGodMode()
    {
        return m_godMode;
    }

    public override bool InGhostMode()
    {
        return m_ghostMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    public void ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public void SetNoPlacementCost(bool value)
    {
        m_noPlacementCost = value;
    }

    public bool InPlaceMode()
    {
        return m_placeMode;
    }

    public bool IsWeaponLoaded()
    {
        // This is always true. In the game, a weapon with a reload time, such as a crossbow, must
        // be loaded before it fires.
        return true;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public Ship GetStandingOnShip()
    {
        return m_standingOnShip;
    }

    public float GetPlaceDurability(ItemDrop.ItemData tool)
    {
        return tool.m_durability;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
    }

    public override void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                worn.Add(item);
            }
        }
        float damage = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
        if (worn.Count == 0 || damage <= 0f)
        {
            return;
        }
        ItemDrop.ItemData piece = worn[Random.Range(0, worn.Count)];
        piece.m_durability = Mathf.Max(0f, piece.m_durability - damage);
    }
}
