/*
 * Merges config files found through several discovery routes into one IndexedFile per path key,
 * built from ConfigPaths.Normalize and upper-cased when paths are case-insensitive. Each Add
 * method goes through Get, records its route on the file, offers an owner at a fixed rank and
 * merges entries, so the highest-ranked owner wins whatever the call order. Files keeps the order
 * in which files were first discovered, while Groups rebuilds the sidebar grouping from each
 * file's GroupKey every time it is read. ConfigPaths provides the shared path normalization and
 * name helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Index
{
    /// <summary>
    /// Keyed store of discovered files. Findings for the same normalized path merge into one file.
    /// </summary>
    public sealed class ConfigIndex
    {
        /// <summary>
        /// Fixed group keys, which IndexedFile.GroupKey returns for core and unbound disk files.
        /// </summary>
        public const string CoreGroupKey = "bepinex:core";
        public const string DiskGroupKey = "disk:unbound";
        public const string DiskGroupName = "Files on disk";

        // Higher rank wins.
        private const int RankCalling = 1;
        /// <summary>
        /// Every rank is above the zero an IndexedFile starts with, and an equal rank keeps the
        /// owner already set, because OfferOwner needs a strictly higher rank.
        /// </summary>
        private const int RankFieldScan = 2;
        private const int RankDeclared = 3;
        private const int RankInstance = 4;

        private readonly bool caseInsensitive;
        /// <summary>
        /// byKey and order always hold the same files and only grow, through Get; order fixes the
        /// sequence of Files and of files within each GroupBy.
        /// </summary>
        private readonly Dictionary<string, IndexedFile> byKey = new();
        private readonly List<IndexedFile> order = new();

        /// <summary>
        /// Paths are case-insensitive by default, so "c:/A.cfg" and "C:/a.cfg" share one entry.
        /// </summary>
        public ConfigIndex(bool caseInsensitivePaths = true)
        {
            caseInsensitive = caseInsensitivePaths;
        }

        public IReadOnlyList<IndexedFile> Files => order;

        /// <summary>
        /// Looks up only and never creates; an unknown path gives null.
        /// </summary>
        public IndexedFile? Find(string path)
        {
            return byKey.TryGetValue(ConfigPaths.Key(path, caseInsensitive), out var file) ? file : null;
        }

        public void AddPluginConfig(PluginIdentity plugin, string path, IEnumerable<ConfigEntryInfo> entries)
        {
            var file = Get(path);
            // The PluginInstance route also replaces the stored path with this spelling.
            file.AddRoute(DiscoveryRoute.PluginInstance, path);
            file.OfferOwner(plugin ?? throw new ArgumentNullException(nameof(plugin)), RankInstance);
            file.AddEntries(entries);
        }

        public void AddHookedFile(string path, PluginIdentity? declaredOwner, PluginIdentity? callingPlugin, IEnumerable<ConfigEntryInfo> entries)
        {
            var file = Get(path);
            file.AddRoute(DiscoveryRoute.ConstructorHook, path);
            // Either identity may be null and is then ignored; when both are given, the declared
            // owner (rank 3) beats the calling plugin (rank 1).
            file.OfferOwner(declaredOwner, RankDeclared);
            file.OfferOwner(callingPlugin, RankCalling);
            file.AddEntries(entries);
        }

        public void AddFieldScanFile(PluginIdentity? holder, string path, IEnumerable<ConfigEntryInfo> entries)
        {
            var file = Get(path);
            file.AddRoute(DiscoveryRoute.FieldScan, path);
            file.OfferOwner(holder, RankFieldScan);
            file.AddEntries(entries);
        }

        /// <summary>
        /// No owner is offered; the CoreConfig route alone makes Kind CoreConfig, whatever other
        /// routes the file has.
        /// </summary>
        public void AddCoreConfig(string path, IEnumerable<ConfigEntryInfo> entries)
        {
            var file = Get(path);
            file.AddRoute(DiscoveryRoute.CoreConfig, path);
            file.AddEntries(entries);
        }

        /// <summary>A *.cfg found by the disk sweep. Only meaningful for files the live index does not know.</summary>
        public void AddDiskFile(string path)
        {
            // Non-.cfg paths are dropped silently. Adding the disk route to a file already known
            // through a live route leaves its Kind unchanged, because live routes take precedence.
            if (!ConfigPaths.HasExtension(path, ".cfg"))
            {
                return;
            }

            Get(path).AddRoute(DiscoveryRoute.DiskScan, path);
        }

        /// <summary>Keys a rebuilt file holds for settings the current instance no longer owns.</summary>
        public void AddOrphanedKeys(string path, IEnumerable<EntryKey> keys)
        {
            (Find(path) ?? throw new InvalidOperationException("Unknown file: " + path)).SetOrphans(keys);
        }

        /// <summary>
        /// The path must end in .yml or .yaml. The first registration is kept: the same product
        /// registering again does nothing, and a different product GUID throws.
        /// </summary>
        public void AddDataFile(DataFileRegistration registration)
        {
            if (registration is null)
            {
                throw new ArgumentNullException(nameof(registration));
            }

            if (!ConfigPaths.HasExtension(registration.Path, ".yml", ".yaml"))
            {
                throw new ArgumentException("Only YAML data files can be registered: " + registration.Path, nameof(registration));
            }

            var existing = Find(registration.Path);
            if (existing?.Registration is not null)
            {
                if (existing.Registration.Product.Guid != registration.Product.Guid)
                {
                    throw new InvalidOperationException("Data file already registered by " + existing.Registration.Product.Guid + ": " + registration.Path);
                }

                return;
            }

            // A file already known through other routes gets the registration added; otherwise a
            // new file is created.
            var file = existing ?? Get(registration.Path);
            file.AddRoute(DiscoveryRoute.DataFileRegistry, registration.Path);
            file.SetRegistration(registration);
        }

        /// <summary>Adds new settings to an existing file. The bool reports whether anything changed.</summary>
        public bool UpdateEntries(string path, IEnumerable<ConfigEntryInfo> entries)
        {
            // Throws for an unknown path; returns true only when at least one setting key was new,
            // since duplicates are skipped.
            return (Find(path) ?? throw new InvalidOperationException("Unknown file: " + path)).AddEntries(entries);
        }

        /// <summary>
        /// Computed again on every read, so it reflects files and routes added since the last read.
        /// </summary>
        public IReadOnlyList<IndexGroup> Groups
        {
            get
            {
                var grouped = new List<IndexGroup>();
                foreach (var files in order.GroupBy(f => f.GroupKey))
                {
                    // Within a group, plugin-instance files come first, then other non-data files,
                    // then data files, each tier sorted by normalized path. For example, A.cfg
                    // from an instance, B.cfg from a hook and C.yml registered come out as A, B,
                    // C.
                    var ordered = files
                        .OrderBy(f => f.Routes.Contains(DiscoveryRoute.PluginInstance) ? 0 : 1)
                        .ThenBy(f => f.Kind == FileKind.DataFile ? 1 : 0)
                        .ThenBy(f => ConfigPaths.Normalize(f.Path), StringComparer.Ordinal)
                        .ToList();

                    // GroupBy never yields an empty group, so ordered always has a first element.
                    var first = ordered[0];
                    GroupKind kind;
                    string name;
                    // The group kind and name come from the first ordered file. The data-file case
                    // applies only when every file in the group is a data file; otherwise the
                    // group is named after the first non-null owner, or after the first file's
                    // name when there is no owner.
                    switch (first.Kind)
                    {
                        case FileKind.CoreConfig:
                            kind = GroupKind.Core;
                            name = "BepInEx";
                            break;
                        case FileKind.UnboundConfig:
                            kind = GroupKind.DiskFiles;
                            name = DiskGroupName;
                            break;
                        case FileKind.DataFile when ordered.All(f => f.Kind == FileKind.DataFile):
                            kind = GroupKind.Plugin;
                            name = first.Registration!.Product.Name;
                            break;
                        default:
                            var owner = ordered.Select(f => f.Owner).FirstOrDefault(o => o is not null);
                            kind = owner is null ? GroupKind.Unattributed : GroupKind.Plugin;
                            name = owner?.Name ?? ConfigPaths.FileName(first.Path);
                            break;
                    }

                    grouped.Add(new IndexGroup(files.Key, kind, name, ordered));
                }

                // Groups sort by GroupKind value, then by name ignoring case, with the key as an
                // ordinal tie-break so the order stays stable.
                return grouped
                    .OrderBy(g => g.Kind)
                    .ThenBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(g => g.Key, StringComparer.Ordinal)
                    .ToList();
            }
        }

        /// <summary>
        /// Creates the file on first sight and keeps the path spelling given then, until a
        /// PluginInstance route replaces it; a null or empty path throws.
        /// </summary>
        private IndexedFile Get(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path is required", nameof(path));
            }

            var key = ConfigPaths.Key(path, caseInsensitive);
            if (byKey.TryGetValue(key, out var found))
            {
                return found;
            }

            var file = new IndexedFile(path);
            byKey.Add(key, file);
            order.Add(file);
            return file;
        }
    }

    /// <summary>Path identity. Ordinal comparisons routinely miss the same file on Windows.</summary>
    public static class ConfigPaths
    {
        /// <summary>
        /// Turns backslashes into '/', keeps a leading "//" or "/" root, drops empty and "."
        /// segments and resolves ".." against the previous segment. A ".." is kept when there is
        /// nothing to remove, when the previous segment is itself "..", or when it is a drive such
        /// as "C:". Examples: "C:\x\.\y\..\z.cfg" gives "C:/x/z.cfg", "\\srv\share" gives
        /// "//srv/share", and "../a/" gives "../a".
        /// </summary>
        public static string Normalize(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            var pathText = path!.Replace('\\', '/');
            var root = pathText.StartsWith("//", StringComparison.Ordinal) ? "//" :
                pathText.StartsWith("/", StringComparison.Ordinal) ? "/" : "";

            var segments = new List<string>();
            foreach (var segment in pathText.Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                {
                    continue;
                }

                if (segment == ".." && segments.Count > 0 && segments[segments.Count - 1] != ".." && !IsDrive(segments[segments.Count - 1]))
                {
                    segments.RemoveAt(segments.Count - 1);
                    continue;
                }

                segments.Add(segment);
            }

            return root + string.Join("/", segments);
        }

        public static string Key(string? path, bool caseInsensitive)
        {
            var normalized = Normalize(path);
            // Upper-casing with the invariant culture makes paths that differ only in case produce
            // the same key.
            return caseInsensitive ? normalized.ToUpperInvariant() : normalized;
        }

        public static bool Same(string? a, string? b, bool caseInsensitive) => Key(a, caseInsensitive) == Key(b, caseInsensitive);

        /// <summary>
        /// Gives the text after the last '/', or "" for a null or empty path.
        /// </summary>
        public static string FileName(string? path)
        {
            var normalized = Normalize(path);
            var slash = normalized.LastIndexOf('/');
            return slash < 0 ? normalized : normalized.Substring(slash + 1);
        }

        public static bool HasExtension(string? path, params string[] extensions)
        {
            var name = FileName(path);
            foreach (var extension in extensions)
            {
                // Case-insensitive, and some name must come before the extension, so a file named
                // just ".cfg" does not match.
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && name.Length > extension.Length)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any two-character segment that ends in ':' counts as a drive.
        /// </summary>
        private static bool IsDrive(string segment) => segment.Length == 2 && segment[1] == ':';
    }
}
