// Stand-in for the game (Valheim): plain. Attack, one weapon attack (swing, area strike or projectile) and its settings.
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area
    }

    public enum HitPointType
    {
        Average,
        First
    }

    public class HitPoint
    {
        public GameObject go;
        public Vector3 avgPoint = Vector3.zero;
        public int count;
        public Vector3 firstPoint;
        public Collider collider;
        public Vector3 closestPoint;
        public float closestDistance = 999999f;
    }

    public static int m_attackMask;
    public static int m_attackMaskTerrain;
    public static int m_attackMaskCharacters;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly;
    public bool m_isHomeItem;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthReturnHit;
    public float m_attackAdrenaline;
    public float m_attackEitrAdd;
    public float m_staminaReturnPerMissingHP;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_raiseSkillAmount = 1f;
    public DestructibleType m_skillHitType;
    public Skills.SkillType m_specialHitSkill;
    public bool m_harvest;
    public bool m_snowShovel;
    public bool m_useCharacterFacing;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public bool m_skillAccuracy;
    public string m_drawAnimationState = "";
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public float m_reloadTime;
    public bool m_perBurstResourceUsage;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public bool m_lowerDamagePerHit = true;
    public HitPointType m_hitPointtype;
    public bool m_hitThroughWalls;
    public bool m_multiHit = true;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public AnimationCurve m_drawVelocityCurve = new AnimationCurve();
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_useCharacterFacingYAim;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_randomVelocity;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public float m_time;
    public float m_attackDrawPercentage;
    public int m_currentAttackCainLevel;
    public int m_nextAttackChainLevel;
    public bool m_wasInAttack;
    public bool m_abortAttack;
    public bool m_attackDone;
    public Transform m_attachTarget;
    public Vector3 m_attachOffset;
    public Vector3 m_attachHitPoint;
    public float m_detachTimer;
    private bool m_triggered;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        // The layers that attacks hit, set from the game's layer names on the first attack.
        if (m_attackMask == 0)
        {
            m_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            m_attackMaskTerrain = m_attackMask | LayerMask.GetMask("terrain");
            m_attackMaskCharacters = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
        }
        if (previousAttack != null && timeSinceLastAttack < 1f && previousAttack.CanStartChainAttack())
        {
            m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
        }
        float attackStamina = GetAttackStamina();
        if (attackStamina > 0f && !character.HaveStamina(attackStamina))
        {
            return false;
        }
        float attackEitr = GetAttackEitr();
        if (attackEitr > 0f && !character.HaveEitr(attackEitr))
        {
            return false;
        }
        Vector3 moveDir = character.GetMoveDir();
        if (moveDir.magnitude > 0.1f)
        {
            character.transform.rotation = Quaternion.LookRotation(moveDir);
        }
        m_nextAttackChainLevel = m_currentAttackCainLevel + 1;
        if (m_nextAttackChainLevel >= m_attackChainLevels)
        {
            m_nextAttackChainLevel = 0;
        }
        m_time = 0f;
        m_wasInAttack = false;
        m_abortAttack = false;
        m_attackDone = false;
        return true;
    }

    public bool StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        return true;
    }

    public bool CanStartChainAttack()
    {
        return m_nextAttackChainLevel > 0;
    }

    public float GetAttackStamina()
    {
        float staminaUse = m_attackStamina;
        if (m_character != null)
        {
            m_character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref staminaUse, true);
        }
        return staminaUse;
    }

    public float GetAttackEitr()
    {
        return m_attackEitr;
    }

    public float GetAttackHealth()
    {
        return m_attackHealth;
    }

    public void Update(float dt)
    {
        if (m_time == 0f)
        {
            m_character.UseStamina(GetAttackStamina());
            m_character.UseEitr(GetAttackEitr());
            m_character.SetHealth(m_character.GetHealth() - GetAttackHealth());
        }
        m_time += dt;
        // The stand-in plays no animation: the attack is in it from its first frame, and ends on a frame after its
        // hit frame has triggered, once no hit-stop holds the animator.
        if (m_triggered && m_animEvent.m_pauseTimer <= 0f)
        {
            Stop();
        }
        m_wasInAttack = true;
    }

    public void UpdateAttach(float dt)
    {
        m_detachTimer -= dt;
    }

    public bool IsDone()
    {
        return m_attackDone;
    }

    public void Stop()
    {
        m_attackDone = true;
    }

    public void Abort()
    {
        m_abortAttack = true;
    }

    public void OnAttackTrigger()
    {
        m_triggered = true;
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
                ProjectileAttackTriggered();
                break;
            case AttackType.None:
                DoNonAttack();
                break;
        }
    }

    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            return true;
        }
        ammoItem = m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        return ammoItem != null && m_character.GetInventory().RemoveItem(ammoItem, 1);
    }

    /// <summary>
    /// Always the character's own transform here, whose position sits on the ground; the game uses
    /// the joint named by m_attackOriginJoint when one is set.
    /// </summary>
    public Transform GetAttackOrigin()
    {
        return m_character.transform;
    }

    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        attackDir = m_character.GetAimDir(originJoint.position);
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform attackOrigin = GetAttackOrigin();
        spawnPoint = attackOrigin.position;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(damageFactor * m_damageMultiplier);
    }

    /// <summary>
    /// Always adds a new entry and ignores multiCollider; the game merges further hits on an object
    /// already listed, counting them and averaging their points.
    /// </summary>
    public void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        HitPoint hitPoint = new HitPoint();
        hitPoint.go = go;
        hitPoint.collider = collider;
        hitPoint.firstPoint = point;
        hitPoint.avgPoint = point;
        hitPoint.closestPoint = point;
        hitPoint.closestDistance = distance;
        hitPoint.count = 1;
        list.Add(hitPoint);
    }

    // The last swing of a chain hits harder.
    private float LastChainFactor()
    {
        return m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1 ? m_lastChainDamageMultiplier : 1f;
    }

    /// <summary>
    /// This stub tests every character and building piece by distance from the origin and by angle
    /// within half of m_attackAngle, and without m_hitThroughWalls strikes only the first one
    /// found; the game sweeps sphere casts across the arc instead.
    /// </summary>
    public void DoMeleeAttack()
    {
        Transform originJoint;
        Vector3 attackDir;
        GetMeleeAttackDir(out originJoint, out attackDir);
        List<HitPoint> list = new List<HitPoint>();
        // What the swing can hit: characters and building pieces.
        List<Component> targets = new List<Component>(Character.GetAllCharacters());
        targets.AddRange(Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None));
        foreach (Component target in targets)
        {
            Character character = target as Character;
            if (target == m_character || (list.Count > 0 && !m_hitThroughWalls))
            {
                continue;
            }
            if (character != null && m_character.IsPlayer() && character.IsPlayer() && !m_character.IsPVPEnabled())
            {
                continue;
            }
            if (character != null && !m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, character))
            {
                continue;
            }
            Vector3 toTarget = target.transform.position - originJoint.position;
            if (toTarget.magnitude > m_attackRange || Vector3.Angle(attackDir, toTarget) > m_attackAngle * 0.5f)
            {
                continue;
            }
            AddHitPoint(list, target.gameObject, character != null ? character.GetCollider() : target.GetComponent<Collider>(), target.transform.position, toTarget.magnitude, false);
        }
        foreach (HitPoint hitPoint in list)
        {
            IDestructible destructible = hitPoint.go.GetComponent<IDestructible>();
            HitData hitData = new HitData();
            hitData.m_damage = m_weapon.GetDamage();
            hitData.m_damage.Modify(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType) * m_damageMultiplier * LastChainFactor());
            if (m_lowerDamagePerHit && list.Count > 1)
            {
                hitData.m_damage.Modify(1f / list.Count);
            }
            hitData.m_point = hitPoint.closestPoint;
            hitData.m_dir = attackDir;
            hitData.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hitData.m_staggerMultiplier = m_staggerMultiplier;
            hitData.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hitData.m_blockable = m_weapon.m_shared.m_blockable;
            hitData.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hitData.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hitData.SetAttacker(m_character);
            destructible.Damage(hitData);
        }
        // A swing that hit pauses for the hit-stop and wears the weapon.
        if (list.Count > 0)
        {
            m_character.FreezeFrame(0.15f);
            float durabilityDrain = !(m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) ? 0f : m_weapon.m_shared.m_useDurabilityDrain;
            m_weapon.m_durability -= durabilityDrain;
        }
    }

    /// <summary>
    /// Strikes every enemy character in the world at any distance, scaled only by the chain factor;
    /// the game gathers its targets with an overlap sphere.
    /// </summary>
    public void DoAreaAttack()
    {
        List<Character> targets = new List<Character>(Character.GetAllCharacters());
        int hits = 0;
        void checkHits(int index)
        {
            Character character = targets[index];
            if (character == m_character)
            {
                return;
            }
            if (m_character.IsPlayer() && character.IsPlayer() && !m_character.IsPVPEnabled())
            {
                return;
            }
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, character))
            {
                return;
            }
            HitData hitData = new HitData();
            hitData.m_damage = m_weapon.GetDamage();
            hitData.m_damage.Modify(LastChainFactor());
            hitData.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hitData.SetAttacker(m_character);
            IDestructible destructible = character;
            destructible.Damage(hitData);
            hits++;
        }
        for (int i = 0; i < targets.Count; i++)
        {
            checkHits(i);
        }
        float durabilityDrain = !(m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) ? 0f : m_weapon.m_shared.m_useDurabilityDrain;
        m_weapon.m_durability -= durabilityDrain;
    }

    public void DoNonAttack()
    {
        // Its status effect (a staff's shield) goes on the user, at the weapon's quality and the user's skill.
        StatusEffect statusEffect = m_weapon.m_shared.m_attackStatusEffect;
        if (statusEffect != null)
        {
            m_character.GetSEMan().AddStatusEffect(statusEffect, true, m_weapon.m_quality, m_character.GetSkillLevel(m_weapon.m_shared.m_skillType));
        }
        float durabilityDrain = !(m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) ? 0f : m_weapon.m_shared.m_useDurabilityDrain;
        m_weapon.m_durability -= durabilityDrain;
    }

    public void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem))
        {
            return;
        }
        FireProjectileBurst();
        float durabilityDrain = !(m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) ? 0f : m_weapon.m_shared.m_useDurabilityDrain;
        m_weapon.m_durability -= durabilityDrain;
    }

    /// <summary>
    /// Fires a single shot straight along the aim at m_projectileVel; accuracy, m_projectiles,
    /// bursts and draw are unused here, while the game spreads m_projectiles shots by accuracy and
    /// scales speed with bow draw.
    /// </summary>
    public void FireProjectileBurst()
    {
        float accuracy = m_projectileAccuracy;
        Vector3 spawnPoint;
        Vector3 aimDir;
        GetProjectileSpawnPoint(out spawnPoint, out aimDir);
        // A weapon without a projectile of its own (a bow) fires its ammo's.
        GameObject projectilePrefab = m_attackProjectile;
        if (projectilePrefab == null && m_ammoItem != null)
        {
            projectilePrefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
        }
        if (projectilePrefab == null)
        {
            return;
        }
        GameObject projectileObject = Object.Instantiate(projectilePrefab, spawnPoint, Quaternion.LookRotation(aimDir));
        IProjectile projectile = projectileObject.GetComponent<IProjectile>();
        HitData hitData = new HitData();
        hitData.m_damage = m_weapon.GetDamage();
        hitData.SetAttacker(m_character);
        projectile.Setup(m_character, aimDir * m_projectileVel, m_attackHitNoise, hitData, m_weapon, m_ammoItem);
    }

    public void SpawnOnHit(GameObject target)
    {
        if (m_spawnOnHit != null && Random.Range(0f, 1f) <= m_spawnOnHitChance)
        {
            Object.Instantiate(m_spawnOnHit, target.transform.position, Quaternion.identity);
        }
    }
}
