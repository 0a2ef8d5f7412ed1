// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
    }
}
