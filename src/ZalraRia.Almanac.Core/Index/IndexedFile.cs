/*
 * Builds up everything known about one path across discovery routes: routes, best-ranked owner,
 * settings, their sections, orphaned keys and an optional data-file registration. Only
 * ConfigIndex, within this assembly, changes it. Kind is derived on each read with the precedence
 * core, then live, then data file, then unbound, and editability, group key and display name all
 * follow from Kind, so adding a route can move a file to another group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Index
{
    /// <summary>One normalized file, accumulated across several discovery routes.</summary>
    public sealed class IndexedFile
    {
        /// <summary>
        /// Starts at 0, so the first non-null owner offered at any positive rank is accepted.
        /// </summary>
        private int ownerRank;
        private readonly List<ConfigEntryInfo> entries = new();
        /// <summary>
        /// entryKeys mirrors entries so duplicates are found quickly; sections keeps sections in
        /// order of first appearance.
        /// </summary>
        private readonly HashSet<EntryKey> entryKeys = new();
        private readonly List<string> sections = new();
        private readonly List<EntryKey> orphans = new();
        private readonly HashSet<DiscoveryRoute> routes = new();

        internal IndexedFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
        public PluginIdentity? Owner { get; private set; }
        public DataFileRegistration? Registration { get; private set; }
        public IReadOnlyCollection<DiscoveryRoute> Routes => routes;
        public IReadOnlyList<ConfigEntryInfo> Entries => entries;
        public IReadOnlyList<string> Sections => sections;

        /// <summary>Stored keys the live instance no longer owns (retired/disabled features).</summary>
        public IReadOnlyList<EntryKey> OrphanedKeys => orphans;

        /// <summary>
        /// A registered YAML file that was also seen through a live route is reported as
        /// BoundConfig, not DataFile, because live routes are checked first.
        /// </summary>
        public FileKind Kind
        {
            get
            {
                if (routes.Contains(DiscoveryRoute.CoreConfig))
                {
                    return FileKind.CoreConfig;
                }

                if (IsLive)
                {
                    return FileKind.BoundConfig;
                }

                if (Registration is not null)
                {
                    return FileKind.DataFile;
                }

                return FileKind.UnboundConfig;
            }
        }

        /// <summary>
        /// Only bound and core configs allow entry editing; data files are edited as text instead,
        /// and unbound disk files allow neither.
        /// </summary>
        public bool EntriesEditable =>
            Kind is FileKind.BoundConfig or FileKind.CoreConfig;

        public bool TextEditable => Kind == FileKind.DataFile;

        public bool AllEntriesAdvanced => Kind == FileKind.CoreConfig;

        public bool AllEntriesRequireRestart => Kind == FileKind.CoreConfig;

        /// <summary>
        /// Bound files group under their owner's GUID, and data files under their product's GUID,
        /// so a plugin's config and its data files can share a group. Ownerless bound files use
        /// "unknown:" plus the file name, so two such files with the same name share a group.
        /// </summary>
        public string GroupKey => Kind switch
        {
            FileKind.CoreConfig => ConfigIndex.CoreGroupKey,
            FileKind.UnboundConfig => ConfigIndex.DiskGroupKey,
            FileKind.DataFile => Registration!.Product.Guid,
            _ => Owner?.Guid ?? "unknown:" + ConfigPaths.FileName(Path),
        };

        public string DisplayName => Kind == FileKind.DataFile
            ? Registration!.DisplayName
            : ConfigPaths.FileName(Path);

        internal bool IsLive =>
            routes.Contains(DiscoveryRoute.PluginInstance) ||
            routes.Contains(DiscoveryRoute.ConstructorHook) ||
            routes.Contains(DiscoveryRoute.FieldScan);

        /// <summary>
        /// Only a PluginInstance route rewrites Path, so the live instance's spelling is the one
        /// shown.
        /// </summary>
        internal void AddRoute(DiscoveryRoute route, string path)
        {
            routes.Add(route);
            if (route == DiscoveryRoute.PluginInstance)
            {
                Path = path;
            }
        }

        /// <summary>
        /// Null owners are ignored, and an equal or lower rank keeps the current owner.
        /// </summary>
        internal void OfferOwner(PluginIdentity? owner, int rank)
        {
            if (owner is null || rank <= ownerRank)
            {
                return;
            }

            Owner = owner;
            ownerRank = rank;
        }

        internal void SetRegistration(DataFileRegistration registration) => Registration = registration;

        /// <summary>
        /// A null sequence, null items and keys already present are skipped; returns true only when
        /// something was added.
        /// </summary>
        internal bool AddEntries(IEnumerable<ConfigEntryInfo> incoming)
        {
            var added = false;
            if (incoming is null)
            {
                return false;
            }

            foreach (var entry in incoming)
            {
                if (entry is null || !entryKeys.Add(entry.Key))
                {
                    continue;
                }

                entries.Add(entry);
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }

                added = true;
            }

            return added;
        }

        /// <summary>
        /// Replaces the previous list, skipping repeats and keys that are currently live entries.
        /// The check happens only here, so entries added later do not remove a key already listed.
        /// </summary>
        internal void SetOrphans(IEnumerable<EntryKey> keys)
        {
            orphans.Clear();
            foreach (var key in keys)
            {
                if (!orphans.Contains(key) && !entryKeys.Contains(key))
                {
                    orphans.Add(key);
                }
            }
        }

        public override string ToString() => Kind + " " + Path;
    }

    /// <summary>One sidebar group. Core and disk groups have fixed names and keys.</summary>
    public sealed class IndexGroup
    {
        /// <summary>
        /// files arrives already sorted by ConfigIndex.Groups.
        /// </summary>
        internal IndexGroup(string key, GroupKind kind, string displayName, IReadOnlyList<IndexedFile> files)
        {
            Key = key;
            Kind = kind;
            DisplayName = displayName;
            Files = files;
        }

        public string Key { get; }
        public GroupKind Kind { get; }
        public string DisplayName { get; }
        public IReadOnlyList<IndexedFile> Files { get; }

        public override string ToString() => Kind + " " + DisplayName;
    }
}
