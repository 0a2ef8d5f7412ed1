// Stand-in for BepInEx: working, what is known of a loaded plug-in; the host fills Chainloader.PluginInfos with these.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string Location { get; set; }

        public override string ToString()
        {
            return Metadata?.Name + " " + Metadata?.Version;
        }
    }
}
