// Stand-in for the game (Valheim): plain. PlayerProfile, the saved player's stats; PlayerStatType, the stats it counts.
using System.Collections.Generic;

public class PlayerProfile
{
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float> m_foodEaten = new Dictionary<string, float>();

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
