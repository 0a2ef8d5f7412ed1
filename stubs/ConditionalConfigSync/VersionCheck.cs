// Stand-in for the ConditionalConfigSync library: working, the version a sync instance advertises; one process, so
// nothing to compare against.
using System.Collections.Generic;

namespace ConditionalConfigSync
{
    public class VersionCheck
    {
        public static readonly HashSet<VersionCheck> versionChecks = new HashSet<VersionCheck>();

        public VersionCheck(string name)
        {
            Name = name;
            DisplayName = name;
            versionChecks.Add(this);
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        public bool ModRequired { get; set; }
    }
}
