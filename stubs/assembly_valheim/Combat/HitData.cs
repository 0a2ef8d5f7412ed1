// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class HitData
{
    public enum HitType
    {
    }

    public enum DamageModifier
    {
    }

    public struct DamageTypes
    {
    }

    public struct DamageModifiers
    {
    }

    public struct DamageModPair
    {
    }
}
