// Stand-in for the game (Valheim): plain. Character, the base of every living thing (players, creatures).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        Undead,
        PlayerSpawned
    }

    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_aiCannotTargetOthers;
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 20f;
    public float m_crouchSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_airControl = 0.1f;
    public float m_jumpForce = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_staggerDamageFactor;
    public bool m_staggerWhenBlocked = true;
    public float m_enemyAdrenalineMultiplier = 1f;
    public EffectList m_critHitEffects = new EffectList();
    public HitData.DamageModifiers m_damageModifiers;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public Skills m_skills;

    public Vector3 m_currentVel;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public Quaternion m_lookYaw;
    public float m_lastGroundTouch;
    public float m_jumpTimer;
    public float m_staggerDamage;
    public float m_backstabTime = -99999f;
    public bool m_slipping;
    public bool m_iceShoes;
    public bool m_run;
    public bool m_running;
    public bool m_walk;
    public bool m_crouchToggled;
    public bool m_blocking;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_onGround = true;
    public bool m_dead;
    public bool m_tamed;
    public bool m_pvp;
    public int m_level = 1;
    public float m_maxHealth = 10f;
    public float m_noise;
    public float m_maxAirAltitude;
    private bool m_groundContact;
    private Vector3 m_rootMotion;
    // The stand-in animator plays no clip: a stagger lasts the game's stagger length, at the animator's speed.
    private const float StaggerLength = 1.5f;
    private float m_staggerTimer;
    private static readonly int s_solidMask = LayerMask.GetMask("static_solid", "piece", "terrain");

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_lookYaw = transform.rotation;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public virtual void Start()
    {
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void CustomFixedUpdate(float dt)
    {
        UpdateStagger(dt);
        m_seman.Update(dt);
        m_staggerTimer -= dt * (m_animator != null ? m_animator.speed : 1f);
        UpdateWalking(dt);
        // A character turns while it moves, and a player also while it turns with its camera: at the turn speed (the
        // run's while running), times the attack's while in one.
        if (m_moveDir.sqrMagnitude > 0f || this is Player player && player.AlwaysRotateCamera())
        {
            float turnSpeed = (m_running ? m_runTurnSpeed : m_turnSpeed) * (this is Humanoid humanoid && humanoid.InAttack() ? humanoid.GetAttackSpeedFactorRotation() : 1f);
            UpdateRotation(turnSpeed, dt, false);
        }
        if (!m_onGround)
        {
            m_jumpTimer += dt;
            m_lastGroundTouch += dt;
            m_currentVel.y -= 9.81f * dt;
        }
        // The engine's physics, plainly: the body moves by its velocity and stops on the solid ground that its step
        // down reaches (within 5 cm), which is the ground contact.
        transform.position += new Vector3(m_currentVel.x, 0f, m_currentVel.z) * dt;
        float step = m_currentVel.y * dt;
        RaycastHit ground = default;
        m_groundContact = step <= 0f && Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out ground, 0.55f - step, s_solidMask);
        transform.position = m_groundContact ? ground.point : transform.position + Vector3.up * step;
        UpdateGroundContact(dt);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsOwner()
    {
        return m_nview == null || m_nview.IsOwner();
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null ? m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None : ZDOID.None;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public virtual bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0.5f;
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider.bounds.center;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public Quaternion GetLookYaw()
    {
        return m_lookYaw;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    /// <summary>
    /// Current health is this field here; in the game it lives in the network object, and m_health
    /// holds the prefab's base health.
    /// </summary>
    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = health;
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
    }

    public float GetMaxHealthBase()
    {
        return m_health;
    }

    public void Heal(float hp, bool showText = true)
    {
        m_health = Mathf.Min(m_health + hp, m_maxHealth);
    }

    public virtual float GetMaxStamina()
    {
        return 0f;
    }

    public virtual float GetMaxEitr()
    {
        return 0f;
    }

    public virtual float GetStaminaPercentage()
    {
        return 1f;
    }

    public virtual float GetEitrPercentage()
    {
        return 1f;
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual void AddStamina(float v)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    public virtual void UseEitr(float eitr)
    {
    }

    public virtual void AddEitr(float v)
    {
    }

    public virtual void AddAdrenaline(float v)
    {
    }

    public void AddNoise(float range)
    {
        m_noise = range;
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public virtual float GetEquipmentMovementModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentAttackStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentBlockStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentDodgeStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentRunStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentHomeItemModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentHeatResistanceModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentJumpStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentSwimStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentSneakStaminaModifier()
    {
        return 0f;
    }

    public virtual float GetEquipmentMaxAdrenaline()
    {
        return 0f;
    }

    public virtual float GetJogSpeedFactor()
    {
        return 1f;
    }

    public virtual float GetRunSpeedFactor()
    {
        return 1f;
    }

    public virtual float GetSkillLevel(Skills.SkillType skillType)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skillType) : 0f;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public virtual float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetRandomSkillFactor(skill) : 1f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool InDodge()
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    public virtual bool InMinorActionSlowdown()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual bool InGhostMode()
    {
        return false;
    }

    public virtual bool InGodMode()
    {
        return false;
    }

    public virtual bool InCutscene()
    {
        return false;
    }

    public virtual bool InEmote()
    {
        return false;
    }

    public virtual bool InMinorAction()
    {
        return false;
    }

    public virtual bool IsEncumbered()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool IsDrawingBow()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool CanMove()
    {
        return true;
    }

    public bool IsOnGround()
    {
        return m_onGround;
    }

    public bool IsRunning()
    {
        return m_running;
    }

    public bool IsWalking()
    {
        return m_walk;
    }

    public bool IsCrouching()
    {
        return m_crouchToggled;
    }

    /// <summary>
    /// Always false here; in the game it depends on how deep the character stands in water.
    /// </summary>
    public bool IsSwimming()
    {
        return false;
    }

    // The stagger that RPC_Stagger starts, for its length.
    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public bool TakeInput()
    {
        return true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        // A creature's death tells its brain and takes it out of the world; the game respawns a dead player.
        if (!IsPlayer())
        {
            if (m_baseAI != null)
            {
                m_baseAI.OnDeath();
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public virtual void OnJump()
    {
    }

    /// <summary>
    /// Jumps whenever stamina allows, even in the air, and ignores force; the game's Jump also
    /// requires ground contact unless forced.
    /// </summary>
    public virtual void Jump(bool force = false)
    {
        if (HaveStamina(m_jumpStaminaUsage))
        {
            ForceJump(Vector3.up * m_jumpForce, true);
        }
    }

    public void ForceJump(Vector3 force, bool effects = true)
    {
        m_currentVel = force;
        m_jumpTimer = 0f;
        m_lastGroundTouch = 1f;
        m_onGround = false;
        m_zanim.SetTrigger("jump");
        OnJump();
    }

    public virtual bool CheckRun(Vector3 moveDir, float dt)
    {
        return m_run;
    }

    // One expression, so that the body opens with the move direction stored in local 0 (a block
    // body would open with a nop in this unoptimized build). The body's control is whole on the
    // ground and its air control in the air; in the air with no input it keeps its speed: the zero
    // change, read after m_airControl and stored in a local, which the plug-in's airborne
    // deceleration hook swaps.
    public void UpdateWalking(float dt) => ApplyWalking(m_moveDir is var moveDir && (m_running = CheckRun(moveDir, dt)), moveDir,
        m_onGround ? 1f : m_airControl, Vector3.zero is var noInputChange ? noInputChange : noInputChange, this);

    // The walking velocity: the move direction at the speed of the gait (run, walk, crouch or jog), times the
    // attack's movement factor while in one; the body's horizontal velocity moves toward it by its control.
    private static void ApplyWalking(bool running, Vector3 moveDir, float control, Vector3 noInputChange, Character character)
    {
        float speed = running ? character.m_runSpeed * character.GetRunSpeedFactor() : character.m_walk ? character.m_walkSpeed
            : character.m_crouchToggled ? character.m_crouchSpeed : character.m_speed * character.GetJogSpeedFactor();
        if (character is Humanoid humanoid && humanoid.InAttack())
        {
            speed *= humanoid.GetAttackSpeedFactorMovement();
        }
        Vector3 velocity = character.m_currentVel;
        Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
        Vector3 change = character.m_onGround || moveDir.sqrMagnitude > 0f ? (moveDir * speed - horizontal) * control : noInputChange;
        velocity += new Vector3(change.x, 0f, change.z);
        // The animation's root motion (an attack's lunge) goes into the walking velocity.
        character.ApplyRootMotion(ref velocity);
        character.m_currentVel = velocity;
    }

    public void UpdateRotation(float turnSpeed, float dt, bool smoothRotation)
    {
        Quaternion rotation = m_lookYaw;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, rotation, turnSpeed * dt);
    }

    public void UpdateGroundContact(float dt)
    {
        m_onGround = m_groundContact;
        if (!m_onGround)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
            return;
        }
        float fallHeight = m_maxAirAltitude - transform.position.y;
        float fallDamage = !(IsPlayer() && fallHeight > 4f) ? 0f : Mathf.Clamp01((fallHeight - 4f) / 16f) * 100f;
        m_health -= fallDamage;
        m_maxAirAltitude = transform.position.y;
        m_lastGroundTouch = 0f;
        m_currentVel.y = 0f;
    }

    public void UpdateStagger(float dt)
    {
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor / 5f * dt);
    }

    public void AddRootMotion(Vector3 vel)
    {
        m_rootMotion += vel;
    }

    // The root motion the animation moved since the last fixed frame, as the velocity that moves the body that far in
    // this frame.
    public void ApplyRootMotion(ref Vector3 vel)
    {
        vel += m_rootMotion / Time.fixedDeltaTime;
        m_rootMotion = Vector3.zero;
    }

    public void FreezeFrame(float duration)
    {
        m_animEvent.FreezeFrame(duration);
    }

    public virtual void Damage(HitData hit)
    {
        if (m_nview != null)
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    /// <summary>
    /// Unlike the game, this stub applies no resistances from m_damageModifiers, so every damage
    /// type lands at full strength after armor.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        Character attacker = hit.GetAttacker();
        bool attackerIsPlayer = attacker != null && attacker.IsPlayer();
        if (IsPlayer() && attackerIsPlayer && !IsPVPEnabled())
        {
            return;
        }
        if (IsDodgeInvincible())
        {
            return;
        }
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering())
        {
            hit.ApplyModifier(2f);
        }
        if (hit.m_blockable && IsBlocking() && this is Humanoid humanoid)
        {
            humanoid.BlockAttack(hit, attacker);
        }
        m_seman.OnDamaged(hit, attacker);
        if (!IsPlayer() && m_baseAI != null)
        {
            m_baseAI.SetAlerted(true);
        }
        bool applyArmor = IsPlayer();
        float bodyArmor = !applyArmor ? 0f : GetBodyArmor();
        hit.ApplyArmor(bodyArmor);
        if (IsPlayer())
        {
            DamageArmorDurability(hit);
        }
        bool triggerEffects = !IsPlayer() || attacker == null || !attacker.IsPlayer();
        ApplyDamage(hit, true, triggerEffects, HitData.DamageModifier.Normal);
        ApplyPushback(hit);
        if (attacker != null && attacker.IsPlayer())
        {
            m_backstabTime = Time.time;
        }
        if (m_staggerDamageFactor > 0f && m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth())
        {
            Stagger(hit.m_dir);
        }
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        bool isPlayer = IsPlayer();
        if (isPlayer && hit.GetTotalDamage() <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        // God mode leaves 1 health of a hit that would kill.
        if (m_health <= 0f && InGodMode())
        {
            m_health = 1f;
        }
        if (m_health <= 0f && !IsDead())
        {
            OnDeath();
        }
        float staggerDamage = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
        AddStaggerDamage(staggerDamage, hit.m_dir, hit);
    }

    /// <summary>
    /// Only accumulates and always returns false here; the game's version staggers once the total
    /// reaches m_staggerDamageFactor times max health and returns true, while this stub leaves that
    /// check to RPC_Damage.
    /// </summary>
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        return false;
    }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        m_currentVel += dir * pushForce;
    }

    public void ApplyPushback(HitData hit)
    {
        ApplyPushback(hit.m_dir, hit.m_pushForce);
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview == null || m_nview.IsOwner())
        {
            RPC_Stagger(0L, forceDirection);
        }
        else
        {
            m_nview.InvokeRPC("RPC_Stagger", forceDirection);
        }
    }

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        m_staggerDamage = 0f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
        m_staggerTimer = StaggerLength;
        // A stagger stops the humanoid's attack.
        if (this is Humanoid humanoid && humanoid.m_currentAttack != null)
        {
            humanoid.m_currentAttack.Stop();
            humanoid.m_previousAttack = humanoid.m_currentAttack;
            humanoid.m_currentAttack = null;
        }
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    public virtual void DamageArmorDurability(HitData hit)
    {
    }

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        return m_damageModifiers;
    }
}
