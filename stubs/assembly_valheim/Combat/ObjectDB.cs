// Stand-in for the game (Valheim): plain. ObjectDB, the game's list of item prefabs and status effects; instance is the live one.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public void Awake()
    {
        instance = this;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
            {
                return item;
            }
        }
        return null;
    }

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared == shared)
            {
                prefab = item;
                return true;
            }
        }
        prefab = null;
        return false;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect statusEffect in m_StatusEffects)
        {
            if (statusEffect != null && statusEffect.NameHash() == nameHash)
            {
                return statusEffect;
            }
        }
        return null;
    }
}
