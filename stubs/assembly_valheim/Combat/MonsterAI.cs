// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class MonsterAI : BaseAI
{
}
