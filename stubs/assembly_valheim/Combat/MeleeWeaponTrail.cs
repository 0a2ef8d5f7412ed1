// Stand-in for the game (Valheim): plain. MeleeWeaponTrail, the streak drawn behind a swung weapon.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool _emit;

    public bool Emit
    {
        get { return _emit; }
        set { _emit = value; }
    }
}
