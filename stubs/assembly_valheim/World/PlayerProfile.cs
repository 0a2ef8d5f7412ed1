// Stand-in for the game (Valheim): plain. PlayerProfile, the saved player: its id, its items (the held ones held again when
// loaded into a spawned player) and its stats; PlayerStatType, the stats it counts.
using System.Collections.Generic;

public class PlayerProfile
{
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float> m_foodEaten = new Dictionary<string, float>();
    public long m_playerID;
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    /// <summary>Loads the saved player into a spawned one: its id, and its own inventory of the saved items.</summary>
    public void LoadPlayerData(Player player)
    {
        player.m_playerID = m_playerID;
        player.m_inventory = new Inventory();
        foreach (ItemDrop.ItemData saved in m_items)
        {
            ItemDrop.ItemData item = saved.Clone();
            player.m_inventory.AddItem(item);
            if (saved.m_equipped)
            {
                player.EquipItem(item);
            }
        }
    }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }

    public void IncrementStatFoodEaten(string food, float amount, bool cheated)
    {
        m_foodEaten.TryGetValue(food, out float value);
        m_foodEaten[food] = value + amount;
    }
}

public enum PlayerStatType
{
    FoodEaten
}
