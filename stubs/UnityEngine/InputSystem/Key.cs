// Stand-in for the Unity engine (Input System package: Key, InputAction). src names them (through
// using-aliases) but reads no member.
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None
    }

    public class InputAction
    {
    }
}
