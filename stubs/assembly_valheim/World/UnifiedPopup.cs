// Stand-in for the game (Valheim): plain. UnifiedPopup, the stack of popups shown over the game, and the popups it shows.
using System.Collections.Generic;
using UnityEngine;

public delegate void PopupButtonCallback();

public class PopupBase
{
}

public class WarningPopup : PopupBase
{
    public string m_header;
    public string m_text;
    public PopupButtonCallback m_okCallback;
    public bool m_localizeText;

    public WarningPopup(string header, string text, PopupButtonCallback okButtonPressedCallback, bool localizeText = true)
    {
        m_header = header;
        m_text = text;
        m_okCallback = okButtonPressedCallback;
        m_localizeText = localizeText;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static Stack<PopupBase> s_popups = new Stack<PopupBase>();

    public static void Push(PopupBase popup)
    {
        s_popups.Push(popup);
    }

    public static void Pop()
    {
        if (s_popups.Count > 0)
        {
            s_popups.Pop();
        }
    }

    public static bool IsVisible()
    {
        return s_popups.Count > 0;
    }
}
