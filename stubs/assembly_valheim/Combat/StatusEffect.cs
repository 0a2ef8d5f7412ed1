// Stand-in for the game (Valheim): plain.
using UnityEngine;
using Object = UnityEngine.Object;

public class StatusEffect : Object
{
}
