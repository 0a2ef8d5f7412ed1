// Stand-in for the game (Valheim): plain. Ship, a boat a player can stand on.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
