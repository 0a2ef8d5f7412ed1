// Stand-in for the game (Valheim): plain. LightLod, a light that fades with distance.
using UnityEngine;

public class LightLod : MonoBehaviour
{
}
