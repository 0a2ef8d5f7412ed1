// Stand-in for the game (Valheim): plain. Piece, a built piece (walls, floors, furniture).
using UnityEngine;

public class Piece : MonoBehaviour
{
}
