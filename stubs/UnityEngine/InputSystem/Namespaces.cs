// Stand-in for the Unity engine (Input System package): namespaces that src names only in `using`
// lines. No type of them is called, so each holds one internal marker, which is enough for the
// namespace to exist.
namespace UnityEngine.InputSystem.UI
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    internal static class NamespaceMarker
    {
    }
}
