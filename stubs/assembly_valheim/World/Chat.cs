// Stand-in for the game (Valheim): plain. Chat, the game's chat terminal.
public class Chat : Terminal
{
    public static Chat instance;

    public bool m_hasFocus;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }

    public void SendText(Talker.Type type, string text)
    {
        AddString(text);
    }
}
