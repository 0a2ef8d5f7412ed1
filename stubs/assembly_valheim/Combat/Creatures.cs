// Stand-in for the game (Valheim): plain. Small creature and character parts: Raven, Fish, Sadle, CharacterDrop.
using UnityEngine;

public class Raven : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class Fish : MonoBehaviour
{
    public bool m_outOfWater;

    public bool IsOutOfWater()
    {
        return m_outOfWater;
    }
}

public class Sadle : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
    public bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }
}
