// Stand-in for BepInEx: working, small helpers.
using System.Text;

namespace BepInEx
{
    public static class Utility
    {
        public static Encoding UTF8NoBom { get; } = new UTF8Encoding(false);
    }
}
