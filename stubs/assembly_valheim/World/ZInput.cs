// Stand-in for the game (Valheim): plain. ZInput, the game's input: named buttons with their state, keys and gamepad state,
// all held in fields that the host can set.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public enum InputSource
    {
        KeyboardMouse,
        Joystick
    }

    public class ButtonDef
    {
        public string m_name;
        public InputSource Source;
        public InputAction ButtonAction = new InputAction();
        public string m_actionPath = "";
        public float m_repeatDelay;
        public float m_repeatInterval;
        public bool m_down;
        public bool m_pressed;
        public bool m_up;
        public float m_pressedTimer;
        public float m_lastPressedTimer;

        public string GetActionPath(bool gamepad)
        {
            return m_actionPath;
        }
    }

    public static ZInput instance;

    public static bool s_IsRebindActive;

    public static InputLayout InputLayout = InputLayout.Default;

    public static event Action OnInputLayoutChanged;

    public static Dictionary<KeyCode, Key> s_keyCodeToKeyMap = new Dictionary<KeyCode, Key>();
    public static Dictionary<KeyCode, int> s_keyCodeToMouseButtonMap = new Dictionary<KeyCode, int>();
    public static Dictionary<KeyCode, int> s_keyCodeToGamepadButtonMap = new Dictionary<KeyCode, int>();

    /// <summary>Keys held, pressed this frame and released this frame; the host sets them.</summary>
    public static HashSet<KeyCode> s_keysHeld = new HashSet<KeyCode>();
    public static HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    public static HashSet<KeyCode> s_keysUp = new HashSet<KeyCode>();

    public static bool s_gamepadActive;
    public static bool s_gamepadEnabled = true;
    public static bool s_mouseActive = true;
    public static float s_joyRightStickY;

    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public ZInput()
    {
        instance = this;
    }

    /// <summary>One frame of input: each button's timers advance by dt.</summary>
    public void InternalUpdate(float dt)
    {
        // Only the timers move here, and m_pressed, m_down and m_up come from the host; the game's
        // ZInput reads them from each button's input action every frame.
        foreach (ButtonDef button in m_buttons.Values)
        {
            if (button.m_pressed)
            {
                button.m_pressedTimer += dt;
                button.m_lastPressedTimer = 0f;
            }
            else
            {
                button.m_pressedTimer = 0f;
                button.m_lastPressedTimer += dt;
            }
        }
    }

    /// <summary>One fixed step of input: a held button was last pressed now.</summary>
    public void InternalUpdateFixed(float dt)
    {
        foreach (ButtonDef button in m_buttons.Values)
        {
            if (button.m_pressed)
            {
                button.m_lastPressedTimer = 0f;
            }
        }
    }

    public ButtonDef GetButtonDef(string name)
    {
        return m_buttons.TryGetValue(name, out ButtonDef button) ? button : null;
    }

    private static ButtonDef FindButton(string name)
    {
        return instance?.GetButtonDef(name);
    }

    public static bool GetButton(string name)
    {
        ButtonDef button = FindButton(name);
        return button != null && button.m_pressed;
    }

    public static bool GetButtonDown(string name)
    {
        ButtonDef button = FindButton(name);
        return button != null && button.m_down;
    }

    public static bool GetButtonUp(string name)
    {
        ButtonDef button = FindButton(name);
        return button != null && button.m_up;
    }

    public static float GetButtonPressedTimer(string name)
    {
        ButtonDef button = FindButton(name);
        return button != null ? button.m_pressedTimer : 0f;
    }

    public static float GetButtonLastPressedTimer(string name)
    {
        ButtonDef button = FindButton(name);
        return button != null ? button.m_lastPressedTimer : 0f;
    }

    public static string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        ButtonDef button = FindButton(name);
        return button != null ? button.m_actionPath : emptyStringOnMissing ? "" : name;
    }

    public static void ResetButtonStatus(string name)
    {
        ButtonDef button = FindButton(name);
        if (button != null)
        {
            button.m_down = false;
            button.m_pressed = false;
            button.m_up = false;
        }
    }

    public static void ResetAllButtonStates()
    {
        if (instance == null)
        {
            return;
        }
        foreach (string name in instance.m_buttons.Keys)
        {
            ResetButtonStatus(name);
        }
    }

    public void UpdateGamepadInputLayout(bool force)
    {
        OnInputLayoutChanged?.Invoke();
    }

    public void ChangeInputLayout(InputLayout inputLayout)
    {
        InputLayout = inputLayout;
        OnInputLayoutChanged?.Invoke();
    }

    public static bool ShouldAcceptInputFromSource(InputSource source)
    {
        return source == InputSource.Joystick ? s_gamepadActive : s_mouseActive;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return s_keysHeld.Contains(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return s_keysDown.Contains(key);
    }

    public static bool GetKeyUp(KeyCode key, bool logWarning = true)
    {
        return s_keysUp.Contains(key);
    }

    public static bool IsKeyCodeValid(KeyCode key)
    {
        return key != KeyCode.None;
    }

    public static bool IsGamepadActive()
    {
        return s_gamepadActive;
    }

    public static bool IsExclusiveGamepadActive()
    {
        return s_gamepadActive && !s_mouseActive;
    }

    public static bool IsGamepadEnabled()
    {
        return s_gamepadEnabled;
    }

    public static bool IsMouseActive()
    {
        return s_mouseActive;
    }

    public static float GetJoyRightStickY()
    {
        return s_joyRightStickY;
    }
}
