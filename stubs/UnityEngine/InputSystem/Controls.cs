// Stand-in for the Unity engine (Input System package: UnityEngine.InputSystem.Controls): plain value
// controls whose value the host sets.
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name) : base(name)
        {
        }
    }

    public class ButtonControl : AxisControl
    {
        public ButtonControl(string name) : base(name)
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name)
        {
        }
    }
}
