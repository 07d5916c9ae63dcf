// Stand-in for BepInEx's ConfigFile: the settings bound to one .cfg file. It reads the file when made and on
// Reload (keys that no entry binds are kept as OrphanedEntries), writes it on Save ([Section] headers, a
// comment block per entry, "Key = value" lines, orphaned keys kept), and raises SettingChanged and
// ConfigReloaded. Almanac patches the public constructors with Harmony.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's ConfigFile is an IDictionary with Remove, Clear, Keys and Values. This stub can
    /// only enumerate its entries and look them up.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static ConfigFile coreConfig;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool reloading;

        // Not inlined: the constructors must stay real calls so a Harmony patch on them is seen by every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Open(saveOnInit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            Open(saveOnInit);
        }

        // BepInEx's own BepInEx.cfg in the config folder.
        internal static ConfigFile CoreConfig => coreConfig ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), false);

        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public BepInPlugin OwnerMetadata { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public int Count => entries.Count;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        private void Open(bool saveOnInit)
        {
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            // When a key is already bound as another type, BepInEx casts the entry and throws
            // InvalidCastException. This stub throws InvalidOperationException with its own
            // message instead.
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException("Setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            reloading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally
            {
                reloading = false;
            }
            Notify(ConfigReloaded, this, EventArgs.Empty);
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (OwnerMetadata != null)
            {
                text.AppendLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version);
                text.AppendLine("## Plugin GUID: " + OwnerMetadata.GUID);
                text.AppendLine();
            }
            var rows = entries.Select(p => (p.Key, Entry: p.Value, Text: p.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(p => (p.Key, Entry: (ConfigEntryBase)null, Text: p.Value)));
            foreach (var section in rows.GroupBy(row => row.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var row in section)
                {
                    text.AppendLine();
                    row.Entry?.WriteDescription(text);
                    text.AppendLine(row.Key.Key + " = " + row.Text);
                }
                text.AppendLine();
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !reloading) Save();
            Notify(SettingChanged, sender, new SettingChangedEventArgs(changedEntry));
        }

        // Runs each handler on its own; one that throws is logged as an error with its exception as the data.
        internal static void Notify(Delegate handlers, object sender, EventArgs args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(sender, args);
                }
                catch (TargetInvocationException e)
                {
                    Logger.Log(LogLevel.Error, e.InnerException);
                }
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
