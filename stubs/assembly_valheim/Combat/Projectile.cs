// Stand-in for the game (Valheim): plain. Projectile, a fired arrow, bolt, bomb or spell.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nothing in this stub moves the projectile or counts down m_ttl, and gravity and drag are never
/// read, so a hit comes only from a direct OnHit call; the game's projectile flies along m_vel each
/// fixed frame.
/// </summary>
public class Projectile : MonoBehaviour, IProjectile
{
    [Flags]
    public enum Type
    {
        None = 0,
        Bomb = 1
    }

    public Type m_type;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_hitNoise = 50f;
    public float m_backstabBonus = 4f;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public bool m_doOwnerRaytest;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnCharacters;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_spawnRandomRotation;
    public bool m_spawnFacingRotation;
    public bool m_copyProjectileRotation = true;
    public Vector3 m_spawnOffset = Vector3.zero;

    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public Vector3 m_startPoint;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f)
        {
            m_hitNoise = hitNoise;
        }
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        m_startPoint = transform.position;
    }

    public Vector3 GetVelocity()
    {
        return m_vel;
    }

    public static GameObject FindHitObject(Collider collider)
    {
        return collider != null ? collider.gameObject : null;
    }

    public bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null)
        {
            return true;
        }
        if (character == m_owner)
        {
            return false;
        }
        if (m_owner.IsPlayer() && character.IsPlayer())
        {
            return m_owner.IsPVPEnabled() && character.IsPVPEnabled();
        }
        if (m_owner.IsPlayer() && !character.IsPlayer())
        {
            return true;
        }
        if (!m_owner.IsPlayer() && character.IsPlayer())
        {
            return true;
        }
        return BaseAI.IsEnemy(m_owner, character);
    }

    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == m_owner || Vector3.Distance(character.transform.position, hitPoint) > m_aoe)
            {
                continue;
            }
            if (!m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, character))
            {
                continue;
            }
            hitCharacter = true;
            IDestructible destructible = character;
            destructible.Damage(m_originalHitData);
            didDamage = true;
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        if (m_aoe > 0f)
        {
            bool hitCharacter = false;
            bool didDamage = false;
            DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        }
        else
        {
            GameObject hitObject = FindHitObject(collider);
            IDestructible destructible = hitObject != null ? hitObject.GetComponent<IDestructible>() : null;
            Character character = destructible as Character;
            if (character != null && !m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, character))
            {
                return;
            }
            if (destructible != null)
            {
                destructible.Damage(m_originalHitData);
            }
        }
        if (m_spawnOnHit != null)
        {
            SpawnOnHit(m_spawnOnHit, collider, normal);
        }
    }

    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (UnityEngine.Random.Range(0f, 1f) > m_spawnOnHitChance)
        {
            return;
        }
        // One copy is spawned at the projectile's own pose, ignoring m_spawnCount,
        // m_randomSpawnOnHit, the offset and rotation flags and the hit normal, which the game's
        // projectile takes into account.
        GameObject spawned = UnityEngine.Object.Instantiate(go, transform.position, transform.rotation);
        IProjectile projectile = spawned.GetComponent<IProjectile>();
        if (projectile != null)
        {
            projectile.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
    }
}
