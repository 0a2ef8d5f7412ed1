// Stand-in for the game (Valheim): plain. GuiBar, a filled bar of the hud.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width;
    public float m_smoothValue = 1f;
    public float m_delayTimer;
}
