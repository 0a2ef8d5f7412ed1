// Stand-in for the game (Valheim): plain. Things in the world that take damage: building pieces, trees, rocks, hit areas.
using UnityEngine;

public enum DestructibleType
{
    None
}

// A building piece: a hit takes its total off the piece's health, which destroys it at 0.
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class HitArea : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
    }
}

public class WeakSpot : MonoBehaviour
{
}
