// Stand-in for the game (Valheim): plain. MessageHud, the on-screen messages: a shown message is written to standard output.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center
    }

    public static MessageHud instance;

    public void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        System.Console.WriteLine(text);
    }
}
