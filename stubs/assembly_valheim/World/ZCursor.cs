// Stand-in for the game (Valheim): plain. ZCursor, the mouse cursor's lock and visibility.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible;

    public static void Show()
    {
        Visible = true;
    }
}
