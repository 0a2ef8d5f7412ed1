// Stand-in for the game (Valheim): plain. The game's namespaces GUIFramework and Valheim.UI: src imports them (using)
// but names none of their types, so each holds only an internal anchor that makes the namespace exist.
namespace GUIFramework
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Valheim.UI
{
    internal static class NamespaceAnchor
    {
    }
}
