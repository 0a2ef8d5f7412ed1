// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
