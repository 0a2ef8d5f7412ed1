// Stand-in for BepInEx (BepInEx.Configuration): working, a plug-in's settings, kept in memory and saved to /
// reloaded from its .cfg file ([Section] headers, "Key = Value" lines, "##" description comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        private readonly BepInPlugin _ownerMetadata;

        private readonly object _ioLock = new object();

        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // Keys read from the file that no bound entry claims; they are written back on Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries.Keys.ToList();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            ConfigDefinition definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("The setting " + definition + " is already bound with the type " + existing.SettingType);
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (OrphanedEntries.TryGetValue(definition, out string saved))
                {
                    try
                    {
                        entry.LoadSerializedValue(saved);
                    }
                    catch (Exception ex)
                    {
                        ConfigLog.LogWarning("Config value of setting \"" + definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + saved);
                    }
                    OrphanedEntries.Remove(definition);
                }
                _entries[definition] = entry;
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>
        /// Nothing is raised when the reload ends, unlike BepInEx, whose ConfigFile fires its
        /// ConfigReloaded event then.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string section = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals < 0)
                        {
                            continue;
                        }
                        ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                        string value = line.Substring(equals + 1).Trim();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            try
                            {
                                entry.SetSerializedValue(value);
                            }
                            catch (Exception ex)
                            {
                                ConfigLog.LogWarning("Config value of setting \"" + definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value);
                            }
                        }
                        else
                        {
                            OrphanedEntries[definition] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, Utility.UTF8NoBom))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version + _ownerMetadata.VersionExtra);
                        writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                        writer.WriteLine();
                    }
                    var rows = _entries.Select(pair => new { pair.Key, Entry = pair.Value, Value = pair.Value.GetSerializedValue() })
                        .Concat(OrphanedEntries.Select(pair => new { pair.Key, Entry = (ConfigEntryBase)null, pair.Value }));
                    foreach (var section in rows.GroupBy(row => row.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        // Keys are sorted ordinally within each section here; BepInEx writes them
                        // in the order the entries come out of its dictionary.
                        foreach (var row in section.OrderBy(row => row.Key.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            row.Entry?.WriteDescription(writer);
                            writer.WriteLine(row.Key.Key + " = " + row.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // A throwing handler stops the remaining handlers and the save, and its exception
            // reaches the caller; BepInEx calls each handler on its own and logs any exception it
            // throws.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock)
            {
                return _entries.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
