// Stand-in for the game (Valheim): plain. Inventory, a grid of items (a player's bag, a chest).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    public string m_name = "";
    public float m_totalWeight;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory()
    {
    }

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // This always adds the item as a new entry and returns true. The game's AddItem stacks
        // onto matching items, takes a free grid slot and returns false when the inventory is
        // full.
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        if (item.m_stack > 1)
        {
            item.m_stack--;
        }
        else
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName) || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName))
            {
                return item;
            }
        }
        return null;
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.m_shared.m_weight * item.m_stack;
        }
    }

    public void Changed(bool updateWeight = true, bool callEvent = true)
    {
        if (updateWeight)
        {
            UpdateTotalWeight();
        }
        if (callEvent && m_onChanged != null)
        {
            m_onChanged();
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        Changed();
    }
}
