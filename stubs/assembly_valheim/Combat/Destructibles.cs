// Stand-in for the game (Valheim): plain. Things in the world that take damage: building pieces, trees, rocks, hit areas.
using UnityEngine;

public enum DestructibleType
{
    None
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public void Damage(HitData hit)
    {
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
