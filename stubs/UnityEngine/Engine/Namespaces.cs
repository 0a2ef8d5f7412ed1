// Stand-in for the Unity engine: namespaces that src names only in `using` lines. No type of them is called,
// so each holds one internal marker, which is enough for the namespace to exist.
namespace UnityEngine.Rendering
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.AI
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Scripting
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    internal static class NamespaceMarker
    {
    }
}

namespace Unity.Profiling
{
    internal static class NamespaceMarker
    {
    }
}
