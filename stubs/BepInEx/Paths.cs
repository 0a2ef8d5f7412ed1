// Stand-in for BepInEx: working, the folder of the config files; the host sets them to a working folder of its choice.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
