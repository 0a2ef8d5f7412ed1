// Stand-in for the game (Valheim): plain. Aoe, an area that damages what it touches.
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "";
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public bool m_useAttackSettings = true;
    public bool m_useTriggers;
    public BoxCollider m_useCollider;
    public bool m_attachToCaster;
    public bool m_attackForceForward;
    public GameObject m_chainObj;
    public float m_chainStartChance;
    public float m_chainChancePerTarget;

    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public ItemDrop.ItemData m_ammo;
    public HitData m_hitData;
    public Vector3 m_velocity;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_velocity = velocity;
        m_hitData = hitData;
        m_itemData = item;
        m_ammo = ammo;
    }

    /// <summary>
    /// Empty in this stub, so the area neither expires nor checks for hits; in the game this update
    /// runs its lifetime and hit timers.
    /// </summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    public bool ShouldHit(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        return character == null || m_owner == null || BaseAI.IsEnemy(m_owner, character);
    }

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!ShouldHit(collider))
        {
            return false;
        }
        IDestructible destructible = collider.GetComponent<IDestructible>();
        if (destructible == null)
        {
            return false;
        }
        HitData hitData = new HitData();
        hitData.m_damage = m_damage;
        hitData.m_point = hitPoint;
        destructible.Damage(hitData);
        return true;
    }
}
