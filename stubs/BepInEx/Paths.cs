// Stand-in for BepInEx: working, the folders BepInEx uses; the host sets them to a working folder of its choice.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");

        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }
}
