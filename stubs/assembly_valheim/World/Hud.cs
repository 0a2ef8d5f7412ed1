// Stand-in for the game (Valheim): plain. Hud, the player's on-screen display (bars, crosshair).
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public static bool s_userHidden;
    public static bool s_pieceSelectionVisible;
    public static bool s_inRadial;

    public GameObject m_rootObject;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_staminaBar2Slow;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public GuiBar m_stealthBar;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateHealth(player);
        UpdateStamina(player, Time.deltaTime);
        UpdateCrosshair(player, player.GetAttackDrawPercentage());
    }

    public bool IsVisible()
    {
        return m_rootObject != null && m_rootObject.activeSelf;
    }

    public static bool IsUserHidden()
    {
        return s_userHidden;
    }

    public static bool IsPieceSelectionVisible()
    {
        return s_pieceSelectionVisible;
    }

    public static bool InRadial()
    {
        return s_inRadial;
    }

    /// <summary>
    /// This method and the three below it are empty in this stub, so no bar or crosshair ever
    /// changes, whereas the game's Hud updates them from the player each frame.
    /// </summary>
    public void UpdateHealth(Player player)
    {
    }

    public void UpdateStamina(Player player, float dt)
    {
    }

    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
    }

    public void StaminaBarEmptyFlash()
    {
    }
}
