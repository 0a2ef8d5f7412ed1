// Stand-in for BepInEx (BepInEx.Configuration): working, the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is refused here; BepInEx also throws for names with '=', brackets, quotes
            // or spaces at either end.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
