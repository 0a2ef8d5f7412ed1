// Stand-in for BepInEx (BepInEx.Bootstrap): working, the table of loaded plug-ins by GUID; empty until the host fills it.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
