// Stand-in for the game (Valheim): plain. SpawnAbility, what a staff or power spawns (creatures, projectiles, areas); a
// tameable creature it spawns is commanded for its owner, and beyond m_maxSpawned of its kind the oldest are removed.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 1;

    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public HitData m_hitData;
    public Vector3 m_velocity;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_velocity = velocity;
        m_hitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        StartCoroutine(Spawn());
    }

    public IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
        {
            GameObject spawned = Instantiate(prefab, transform.position, transform.rotation);
            Tameable tameable = spawned.GetComponent<Tameable>();
            if (tameable != null && m_owner is Humanoid user)
            {
                tameable.Command(user, false);
            }
            // The game's own cap: beyond m_maxSpawned of the prefab's kind, the oldest are removed (0 is no cap).
            Character summon = spawned.GetComponent<Character>();
            if (m_maxSpawned > 0 && summon != null)
            {
                List<Character> spawnedOfKind = Character.GetAllCharacters().FindAll(character => character.m_name == summon.m_name);
                for (int i = 0; i < spawnedOfKind.Count - m_maxSpawned; i++)
                {
                    spawnedOfKind[i].GetComponent<ZNetView>().Destroy();
                }
            }
        }
        yield break;
    }

    public void SetupProjectile(Projectile projectile, Vector3 targetPoint)
    {
        projectile.Setup(m_owner, (targetPoint - projectile.transform.position).normalized, -1f, m_hitData, m_weapon, m_ammo);
    }

    public void SetupAoe(Character owner, Vector3 targetPoint)
    {
    }
}
