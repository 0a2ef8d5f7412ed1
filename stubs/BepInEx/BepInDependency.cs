// Stand-in for BepInEx: working, the attribute that names a plug-in another one needs (hard) or can use (soft).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }

        public Version MinimumVersion { get; protected set; }
    }
}
