// Stand-in for the game (Valheim): plain. Console, the game's console terminal.
public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
