// Stand-in for the game (Valheim): plain. PlayerCustomizaton (the game's spelling), the barber window.
using UnityEngine;

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool s_barberGuiVisible;

    public static bool IsBarberGuiVisible()
    {
        return s_barberGuiVisible;
    }
}
