// Stand-in for the game (Valheim): plain. Tameable, a creature that can be tamed and commanded.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public bool Command(Humanoid user, bool message = true)
    {
        return true;
    }
}
