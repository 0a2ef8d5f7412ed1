// Stand-in for the game (Valheim): plain. EffectList, the effects (sounds, particles) spawned together for one event.
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Ignores baseParent, scale and variant, which the game's EffectList uses for its effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default(ZDOID))
    {
        GameObject[] created = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            if (m_effectPrefabs[i].m_enabled && m_effectPrefabs[i].m_prefab != null)
            {
                created[i] = Object.Instantiate(m_effectPrefabs[i].m_prefab, basePos, baseRot);
            }
        }
        return created;
    }
}
