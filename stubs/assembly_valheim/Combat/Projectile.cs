// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public enum Type
    {
    }
}
