// Stand-in for the Unity engine (Input System package: Key, InputAction, InputBinding): plain. src
// names Key (through a using-alias) and counts an action's bindings; the host fills the list.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None
    }

    public struct InputBinding
    {
    }

    public class InputAction
    {
        public List<InputBinding> bindings { get; } = new List<InputBinding>();
    }
}
