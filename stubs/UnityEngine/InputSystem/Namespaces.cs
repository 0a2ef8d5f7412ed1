// Stand-in for the Unity engine (Input System package): src imports these namespaces with using
// directives but uses none of their members; one plain type in each lets the namespace exist.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
    }
}
