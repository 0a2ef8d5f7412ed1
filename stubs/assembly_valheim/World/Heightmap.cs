// Stand-in for the game (Valheim): plain. Heightmap, a patch of terrain.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
}
