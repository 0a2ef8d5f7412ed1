// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Raven : MonoBehaviour, IDestructible
{
}

public class Fish : MonoBehaviour
{
}

public class Sadle : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
}
