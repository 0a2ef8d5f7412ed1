// Stand-in for the game (Valheim): plain. Settings, the settings window, and its parts that src reads.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Settings : MonoBehaviour
{
    public static Settings instance;

    private GameObject m_settingsPanel;
    private Button m_okButton;
    private TabHandler m_tabHandler;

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
}

public class SettingsTooltip : MonoBehaviour
{
    private GameObject m_tooltip;
}

public class GameplaySettings : MonoBehaviour
{
    private Toggle m_toggleRun;
    private TMP_Text m_language;
}

public class GamepadSettings : MonoBehaviour
{
    private TMP_Text m_vibrationSliderLabel;
}

namespace Valheim.SettingsGui
{
    public class AudioSettings : MonoBehaviour
    {
        private Slider m_volumeSlider;
    }

    public class GraphicsSettings : MonoBehaviour
    {
        private Button m_graphicPresetLeft;
        private Button m_graphicPresetRight;
        private TMP_Dropdown m_resolutionDropdown;
        private Scrollbar m_resolutionListScroll;
    }
}
