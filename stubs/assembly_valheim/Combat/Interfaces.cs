// Stand-in for the game (Valheim): plain. The game's interfaces for things that take damage and things that are fired.
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public interface Interactable
{
}
