// Stand-in for the Unity engine (Input System package: InputDevice, Gamepad, Mouse): plain. The host
// sets Gamepad.current / Mouse.current and the values of their controls.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        public InputDevice(string name) : base(name)
        {
        }
    }

    public class Gamepad : InputDevice
    {
        private static readonly string[] ButtonNames =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth",
            "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "select", "start", "leftStickPress", "rightStickPress"
        };

        private static readonly string[] DirectionNames = { "up", "down", "left", "right" };

        public Gamepad() : base("Gamepad")
        {
            foreach (string button in ButtonNames)
            {
                AddChild(new ButtonControl(button));
            }
            foreach (string group in new[] { "dpad", "leftStick", "rightStick" })
            {
                // The dpad and both sticks are plain InputDevice holders with only up, down, left
                // and right buttons. In the Input System they are DpadControl and StickControl,
                // which also have x and y axes and can be read as a Vector2.
                InputDevice holder = AddChild(new InputDevice(group));
                foreach (string direction in DirectionNames)
                {
                    holder.AddChild(new ButtonControl(direction));
                }
            }
        }

        public static Gamepad current { get; set; }
    }

    public class Mouse : InputDevice
    {
        public Mouse() : base("Mouse")
        {
            scroll = AddChild(new Vector2Control("scroll"));
        }

        public static Mouse current { get; set; }

        public Vector2Control scroll { get; }
    }
}
