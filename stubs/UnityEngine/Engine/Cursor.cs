// Stand-in for the Unity engine (CursorLockMode): the values src names.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }
}
