// Stand-in for BepInEx: working, the attribute that names a plug-in (GUID, name, version).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version such as "1.2.3-beta" keeps "-beta" as VersionExtra.
            string text = Version ?? string.Empty;
            int extra = text.IndexOfAny(new[] { '-', '+' });
            this.Version = System.Version.TryParse(extra < 0 ? text : text.Substring(0, extra), out System.Version parsed) ? parsed : null;
            VersionExtra = extra < 0 ? string.Empty : text.Substring(extra);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }

        public string VersionExtra { get; protected set; }
    }
}
