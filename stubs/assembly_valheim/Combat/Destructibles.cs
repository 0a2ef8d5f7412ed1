// Stand-in for the game (Valheim): plain.
using UnityEngine;

public enum DestructibleType
{
}

public class WearNTear : MonoBehaviour, IDestructible
{
}

public class Destructible : MonoBehaviour, IDestructible
{
}

public class TreeBase : MonoBehaviour, IDestructible
{
}

public class TreeLog : MonoBehaviour, IDestructible
{
}

public class MineRock : MonoBehaviour, IDestructible
{
}

public class MineRock5 : MonoBehaviour, IDestructible
{
}

public class HitArea : MonoBehaviour, IDestructible
{
}

public class WeakSpot : MonoBehaviour
{
}
