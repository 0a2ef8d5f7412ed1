// Stand-in for the game (Valheim): plain. MessageHud, the on-screen messages, and where a message shows.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center
    }
}
