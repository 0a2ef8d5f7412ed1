// Stand-in for the game (Valheim): plain. Talker, a speaker of chat lines, and its kinds of line.
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
