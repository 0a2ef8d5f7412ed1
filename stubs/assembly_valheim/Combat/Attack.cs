// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Attack
{
    public enum AttackType
    {
    }

    public class HitPoint
    {
    }
}
