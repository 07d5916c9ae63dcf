/*
 * Defines the identity and value types that the index shares: plugin identities, ordinal
 * section/key pairs, setting metadata, and YAML data-file registrations. Each constructor maps
 * missing optional text to a fallback, so the properties it sets are not null.
 */
using System;
using System.IO;

namespace ZalraRia.Almanac.Index
{
    /// <summary>A BepInEx-loadable plugin. Name and version are for display.</summary>
    public sealed class PluginIdentity
    {
        /// <summary>
        /// The GUID is required; an empty name falls back to the GUID, and a null version becomes
        /// "".
        /// </summary>
        public PluginIdentity(string guid, string? name, string? version)
        {
            if (string.IsNullOrEmpty(guid))
            {
                throw new ArgumentException("Plugin GUID is required", nameof(guid));
            }

            Guid = guid;
            Name = string.IsNullOrEmpty(name) ? guid : name!;
            Version = version ?? "";
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; }

        public override string ToString() => Name + " (" + Guid + " " + Version + ")";
    }

    /// <summary>
    /// A case-sensitive section/key pair. The constructor turns null parts into "", and hashing
    /// also copes with the null fields of a default instance.
    /// </summary>
    public readonly struct EntryKey : IEquatable<EntryKey>
    {
        public EntryKey(string section, string key)
        {
            Section = section ?? "";
            Key = key ?? "";
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(EntryKey other) =>
            string.Equals(Section, other.Section, StringComparison.Ordinal) &&
            string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object? obj) => obj is EntryKey other && Equals(other);
        /// <summary>
        /// '*' binds tighter than '^', so this is (sectionHash * 397) XOR keyHash.
        /// </summary>
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Section ?? "") * 397 ^ StringComparer.Ordinal.GetHashCode(Key ?? "");
        public override string ToString() => "[" + Section + "] " + Key;
    }

    /// <summary>
    /// Section and Name are views of Key; a null type name is stored as "".
    /// </summary>
    public sealed class ConfigEntryInfo
    {
        public ConfigEntryInfo(string section, string key, string settingTypeName)
        {
            Key = new EntryKey(section, key);
            SettingTypeName = settingTypeName ?? "";
        }

        public EntryKey Key { get; }
        public string Section => Key.Section;
        public string Name => Key.Key;
        public string SettingTypeName { get; }
        public override string ToString() => Key + " : " + SettingTypeName;
    }

    public sealed class DataFileRegistration
    {
        public DataFileRegistration(PluginIdentity product, string path, string? displayName)
        {
            Product = product ?? throw new ArgumentNullException(nameof(product));
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path is required", nameof(path));
            }

            Path = path;
            // Without a display name, the file-name part of the path is shown.
            DisplayName = string.IsNullOrEmpty(displayName) ? System.IO.Path.GetFileName(path) : displayName!;
        }

        public PluginIdentity Product { get; }
        public string Path { get; }
        public string DisplayName { get; }
    }
}
