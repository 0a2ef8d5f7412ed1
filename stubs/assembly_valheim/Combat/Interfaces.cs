// Stand-in for the game (Valheim): plain.
using UnityEngine;

public interface IDestructible
{
}

public interface IProjectile
{
}

public interface Interactable
{
}
