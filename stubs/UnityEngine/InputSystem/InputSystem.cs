// Stand-in for the Unity engine (Input System package: InputSystem, InputSettings): plain settings the
// host can change.
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();

        // Scroll delta one mouse-wheel notch produces; read by name (src looks it up by reflection).
        public static float scrollWheelDeltaPerTick { get; set; } = 1f;
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior
        {
            UniformAcrossBrowsers
        }

        public float buttonReleaseThreshold { get; set; } = 0.75f;

        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; }
    }
}
