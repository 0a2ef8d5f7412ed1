// Stand-in for the game (Valheim): plain. StaticTarget, a building or object a creature can attack.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
