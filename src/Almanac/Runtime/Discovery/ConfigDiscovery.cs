/*
 * Tracks BepInEx ConfigFile instances and feeds their entries into a ConfigIndex. Initialize uses
 * Harmony to hook every public ConfigFile constructor, so each new file is queued with its
 * declared plugin or the assemblies that called it. Discover scans loaded plugins, their
 * ConfigFile fields, the core config, registered data files and the .cfg files on disk. Remember
 * subscribes to each live file's change and reload events, and those handlers only enqueue
 * notices. Tick drains both queues, refreshes index entries and raises Changed, and while visible
 * it polls every half second for changes in entry count. Initialize must run before Discover, and
 * only one initialized instance may be active at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZalraRia.Almanac.Index;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Almanac.Runtime.Discovery
{
    /// <summary>
    /// Only the two queues are concurrent collections; the Harmony postfix and the event handlers
    /// write only to them, while live, browsable and the counters are changed by the instance
    /// methods.
    /// </summary>
    public sealed class ConfigDiscovery : IDisposable
    {
        /// <summary>
        /// The static Harmony callbacks use this weak reference to reach the instance without
        /// keeping it alive; Dispose or a failed Initialize clears it.
        /// </summary>
        private static WeakReference<ConfigDiscovery> active;
        /// <summary>
        /// Harmony carries this from the constructor prefix to the postfix through __state.
        /// Declared is set when the constructor received a BepInPlugin; otherwise Calling lists the
        /// assemblies found on the stack.
        /// </summary>
        private sealed class Origin
        {
            internal PluginIdentity Declared;
            internal Assembly[] Calling = Array.Empty<Assembly>();
            internal object StagingConstruction;
        }

        /// <summary>
        /// Holds a queued file weakly, so a file collected before the queue is drained is simply
        /// dropped.
        /// </summary>
        private sealed class Constructed
        {
            internal readonly WeakReference<ConfigFile> File;
            internal readonly Origin Owner;

            internal Constructed(ConfigFile file, Origin origin)
            {
                File = new WeakReference<ConfigFile>(file);
                Owner = origin;
            }
        }

        /// <summary>
        /// A null Entry marks a whole-file reload rather than a single changed setting.
        /// </summary>
        private sealed class Notice
        {
            internal readonly WeakReference<ConfigFile> File;
            internal readonly WeakReference<ConfigEntryBase> Entry;

            internal Notice(ConfigFile file, ConfigEntryBase entry)
            {
                File = new WeakReference<ConfigFile>(file);
                Entry = entry == null ? null : new WeakReference<ConfigEntryBase>(entry);
            }
        }

        /// <summary>
        /// Count starts at -1, which never equals a real entry count, so the first unforced poll
        /// always refreshes.
        /// </summary>
        private sealed class LiveRecord
        {
            internal readonly WeakReference<ConfigFile> File;
            internal EventHandler<SettingChangedEventArgs> SettingChanged;
            internal EventHandler Reloaded;
            internal int Count = -1;

            internal LiveRecord(ConfigFile file)
            {
                File = new WeakReference<ConfigFile>(file);
            }

            /// <summary>
            /// Removes the exact delegate instances stored on this record; if the file has been
            /// collected there is nothing to remove.
            /// </summary>
            internal void Detach()
            {
                if (File.TryGetTarget(out ConfigFile file))
                {
                    file.SettingChanged -= SettingChanged;
                    file.ConfigReloaded -= Reloaded;
                }
            }
        }

        /// <summary>
        /// Keyed by the normalized full path from Key, so each path has at most one live record,
        /// and the most recent Remember for that path wins.
        /// </summary>
        private readonly Dictionary<string, LiveRecord> live =
            new Dictionary<string, LiveRecord>();
        /// <summary>
        /// Plugins that were never scanned have no entry here and count as browsable.
        /// </summary>
        private readonly Dictionary<string, bool> browsable =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly ConcurrentQueue<Constructed> constructed =
            new ConcurrentQueue<Constructed>();
        private readonly ConcurrentQueue<Notice> notices = new ConcurrentQueue<Notice>();
        /// <summary>
        /// This flag is passed to both ConfigIndex and ConfigPaths.Key when paths are turned into
        /// keys.
        /// </summary>
        private readonly bool windows = Path.DirectorySeparatorChar == '\\';
        private readonly Action<string> warn;
        private readonly CyribexLog log;
        /// <summary>
        /// These trace fields are reset at the start of every Tick and only accumulate while stall
        /// timing is enabled.
        /// </summary>
        private bool traceRefresh;
        private int refreshedFiles;
        private int refreshedEntries;
        private long indexTicks;
        private Harmony patches;
        /// <summary>
        /// Measured in Time.unscaledTime seconds.
        /// </summary>
        private float nextRefresh;
        private bool initialized;
        private bool discovered;

        public event Action<ConfigFile, ConfigEntryBase> Changed;

        public ConfigDiscovery(Action<string> warning = null, CyribexLog logger = null)
        {
            warn = warning;
            log = logger;
            Index = new ConfigIndex(windows);
        }

        public ConfigIndex Index { get; }

        /// <summary>
        /// A guid that was never scanned returns true; a scanned plugin whose type carries
        /// [Browsable(false)] returns false.
        /// </summary>
        public bool IsPluginBrowsable(string guid)
        {
            return !browsable.TryGetValue(guid, out bool result) || result;
        }

        /// <summary>
        /// Repeated calls on the same instance do nothing. It throws only when another instance is
        /// still alive and initialized; a collected or uninitialized earlier instance is replaced.
        /// </summary>
        public void Initialize()
        {
            if (initialized) return;
            if (active != null && active.TryGetTarget(out ConfigDiscovery other) &&
                !ReferenceEquals(other, this) && other.initialized)
                throw new InvalidOperationException("An Almanac discovery adapter is already active.");

            active = new WeakReference<ConfigDiscovery>(this);
            patches = new Harmony("com.cyribex.almanac.discovery");
            try
            {
                ConstructorInfo[] ctors = typeof(ConfigFile).GetConstructors(
                    BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < ctors.Length; i++)
                    patches.Patch(ctors[i],
                        prefix: new HarmonyMethod(typeof(ConfigDiscovery), nameof(Constructing)),
                        postfix: new HarmonyMethod(typeof(ConfigDiscovery), nameof(ConstructedFile)));
                // initialized is set only after every constructor has been patched, and the
                // postfix ignores new files until then.
                initialized = true;
            }
            catch
            {
                // If any patch fails, every patch under this Harmony id is removed and active is
                // cleared before rethrowing, so the instance stays uninitialized and Initialize
                // can be tried again.
                patches.UnpatchAll(patches.Id);
                patches = null;
                active = null;
                throw;
            }
        }

        /// <summary>
        /// This is the Harmony prefix: __args holds the constructor arguments. Every exception is
        /// swallowed so that building a ConfigFile never fails because of this hook, and the origin
        /// keeps whatever was already set, such as an empty Calling.
        /// </summary>
        private static void Constructing(object[] __args, out Origin __state)
        {
            var origin = new Origin
            {
                StagingConstruction =
                    CyribexConfig.CurrentOwnValueStagingConstruction
            };
            __state = origin;
            try
            {
                // A BepInPlugin argument names the owner directly, so the stack walk is skipped.
                if (__args.OfType<BepInPlugin>().FirstOrDefault() is BepInPlugin metadata)
                {
                    origin.Declared = Identity(metadata);
                    return;
                }
                // Walks the stack from the innermost frame outward. It drops frames from this
                // class and its nested types, then assemblies belonging to ConfigFile, Harmony or
                // the core library. For example, plugin A calling library L, which creates the
                // file, yields [L, A].
                StackFrame[] frames = new StackTrace().GetFrames();
                if (frames == null)
                {
                    return;
                }
                origin.Calling = frames
                    .Select(f => f.GetMethod()?.DeclaringType)
                    .Where(t => t != null && t != typeof(ConfigDiscovery) &&
                                t.DeclaringType != typeof(ConfigDiscovery))
                    .Select(t => t.Assembly)
                    .Where(a => a != typeof(ConfigFile).Assembly &&
                                a != typeof(Harmony).Assembly && a != typeof(object).Assembly)
                    .Distinct()
                    .ToArray();
            }
            catch
            {
            }
        }

        /// <summary>
        /// This is the Harmony postfix, and it only enqueues the file; indexing waits for
        /// DrainConstructed. If no instance is active and initialized, the file is not recorded.
        /// </summary>
        private static void ConstructedFile(ConfigFile __instance, Origin __state)
        {
            if (active != null && active.TryGetTarget(out ConfigDiscovery discovery) &&
                discovery.initialized)
                discovery.constructed.Enqueue(new Constructed(__instance, __state));
        }

        private static ZalraRia.Almanac.Index.PluginIdentity Identity(BepInPlugin metadata)
        {
            return new ZalraRia.Almanac.Index.PluginIdentity(
                metadata.GUID, metadata.Name, metadata.Version.ToString());
        }

        /// <summary>
        /// The innermost assembly that hosts exactly one loaded plugin gives the owner. An assembly
        /// hosting several plugins is ambiguous, and the method returns null at once rather than
        /// looking further out. For example, with [L, A], where L hosts no plugin and A hosts one,
        /// the result is A.
        /// </summary>
        private ZalraRia.Almanac.Index.PluginIdentity CallingOwner(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                PluginInfo[] owners = Chainloader.PluginInfos.Values
                    .Where(p => p.Instance != null && p.Instance.GetType().Assembly == assembly)
                    .ToArray();
                if (owners.Length == 1) return Identity(owners[0].Metadata);
                if (owners.Length > 1) return null;
            }
            return null;
        }

        /// <summary>
        /// Uses the full path, so relative and absolute forms of the same file map to one live
        /// record.
        /// </summary>
        private string Key(string path)
        {
            return ConfigPaths.Key(Path.GetFullPath(path), windows);
        }

        /// <summary>
        /// Takes a snapshot of each entry's section, key and setting type name, falling back to
        /// Name when FullName is null.
        /// </summary>
        private static ConfigEntryInfo[] Infos(ConfigFile file)
        {
            return file.Select(p => new ConfigEntryInfo(
                p.Key.Section, p.Key.Key, p.Value.SettingType.FullName ?? p.Value.SettingType.Name)).ToArray();
        }

        /// <summary>
        /// Sources are added in a fixed order: plugin configs, plugin fields, the core config, data
        /// files, disk files, and then queued hooked files. Each step runs inside Try, so one
        /// failure produces a warning and the scan continues.
        /// </summary>
        public void Discover()
        {
            if (!initialized) throw new InvalidOperationException("Initialize discovery first.");
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToArray())
            {
                BaseUnityPlugin plugin = info.Instance;
                if (plugin == null) continue;
                ZalraRia.Almanac.Index.PluginIdentity owner = Identity(info.Metadata);
                Type type = plugin.GetType();
                // Inherited attributes count too. All over an empty sequence is true, so only an
                // explicit Browsable(false) hides a plugin.
                browsable[owner.Guid] = type.GetCustomAttributes(typeof(BrowsableAttribute), true)
                    .OfType<BrowsableAttribute>().All(a => a.Browsable);
                Try(() =>
                {
                    Index.AddPluginConfig(owner, plugin.Config.ConfigFilePath, Infos(plugin.Config));
                    Remember(plugin.Config);
                });

                // Walks up the base types with DeclaredOnly so that private fields of base classes
                // are seen; static fields are read with a null target.
                for (Type scan = type; scan != null && scan != typeof(object); scan = scan.BaseType)
                {
                    FieldInfo[] fields = scan.GetFields(BindingFlags.Instance | BindingFlags.Static |
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (!typeof(ConfigFile).IsAssignableFrom(field.FieldType)) continue;
                        Try(() =>
                        {
                            var file = field.GetValue(field.IsStatic ? null : plugin) as ConfigFile;
                            if (file == null) return;
                            Index.AddFieldScanFile(owner, file.ConfigFilePath, Infos(file));
                            Remember(file);
                        });
                    }
                }
            }

            Try(() =>
            {
                // CoreConfig is read by reflection as a static property; if it is absent or null,
                // this step is skipped.
                var core = AccessTools.Property(typeof(ConfigFile), "CoreConfig")
                    ?.GetValue(null) as ConfigFile;
                if (core != null)
                {
                    Index.AddCoreConfig(core.ConfigFilePath, Infos(core));
                    Remember(core);
                }
            });

            // The product id is looked up in Chainloader.PluginInfos; a missing id throws inside
            // Try, so only that registration is skipped.
            foreach (var data in CyribexDataFiles.Registered)
                Try(() => Index.AddDataFile(new ZalraRia.Almanac.Index.DataFileRegistration(
                    Identity(Chainloader.PluginInfos[data.ProductId].Metadata), data.Path, data.Name)));

            Try(() =>
            {
                // Every *.cfg under the config path is added recursively, including files already
                // added from other sources.
                foreach (string path in Directory.GetFiles(Paths.ConfigPath, "*.cfg", SearchOption.AllDirectories))
                    Index.AddDiskFile(path);
            });

            // Handles files constructed before Discover ran, then force-refreshes every live file
            // so orphaned keys are also recorded.
            DrainConstructed();
            foreach (LiveRecord record in live.Values.ToArray())
                if (record.File.TryGetTarget(out ConfigFile file))
                    Try(() => Refresh(file, true));
            // discovered gates the visible poll in Tick.
            discovered = true;
        }

        /// <summary>
        /// Returns true when a different instance is already live for the same path, that instance
        /// is a plugin's main Config, and this one is not. In that case a second file opened on a
        /// plugin's config path does not replace the plugin's live record.
        /// </summary>
        private bool ShadowsPluginConfig(ConfigFile file)
        {
            if (!live.TryGetValue(Key(file.ConfigFilePath), out LiveRecord record) ||
                !record.File.TryGetTarget(out ConfigFile current) || ReferenceEquals(current, file))
                return false;
            return IsPluginConfig(current) && !IsPluginConfig(file);
        }

        private static bool IsPluginConfig(ConfigFile file)
        {
            return Chainloader.PluginInfos.Values.Any(p =>
                p.Instance != null && ReferenceEquals(p.Instance.Config, file));
        }

        /// <summary>
        /// If the same instance is already recorded, nothing happens, so events are never
        /// subscribed twice. A different instance for the same path has its old handlers detached
        /// and its record replaced.
        /// </summary>
        private void Remember(ConfigFile file)
        {
            string key = Key(file.ConfigFilePath);
            if (live.TryGetValue(key, out LiveRecord old) &&
                old.File.TryGetTarget(out ConfigFile recorded) && ReferenceEquals(recorded, file)) return;
            if (old != null) old.Detach();

            // The handlers hold this instance and the file only through weak references and only
            // enqueue, so the subscription keeps neither alive.
            var weak = new WeakReference<ConfigDiscovery>(this);
            var subscription = new LiveRecord(file);
            subscription.SettingChanged = (_, args) =>
            {
                if (weak.TryGetTarget(out ConfigDiscovery self) &&
                    subscription.File.TryGetTarget(out ConfigFile sender))
                    self.notices.Enqueue(new Notice(sender, args.ChangedSetting));
            };
            subscription.Reloaded = (_, __) =>
            {
                if (weak.TryGetTarget(out ConfigDiscovery self) &&
                    subscription.File.TryGetTarget(out ConfigFile sender))
                    self.notices.Enqueue(new Notice(sender, null));
            };
            file.SettingChanged += subscription.SettingChanged;
            file.ConfigReloaded += subscription.Reloaded;
            live[key] = subscription;
        }

        private void DrainConstructed()
        {
            // The count is taken first, so items that are re-queued as pending are not dequeued
            // again in the same pass. Items added during the pass wait for the next drain.
            int count = constructed.Count;
            while (count-- > 0 && constructed.TryDequeue(out Constructed created))
            {
                if (CyribexConfig.IsOwnValueStagingConstructionPending(
                    created.Owner.StagingConstruction))
                {
                    // Still being staged: look at it again on the next drain.
                    constructed.Enqueue(created);
                    continue;
                }
                if (!created.File.TryGetTarget(out ConfigFile file)) continue;
                // Files that CyribexConfig.IsOwnValueStaging reports are skipped entirely.
                if (CyribexConfig.IsOwnValueStaging(file)) continue;
                if (ShadowsPluginConfig(file)) continue;
                Try(() =>
                {
                    // The index receives both the declared identity and the owner inferred from
                    // the stack, and a forced refresh follows.
                    Index.AddHookedFile(file.ConfigFilePath, created.Owner.Declared,
                        CallingOwner(created.Owner.Calling), Infos(file));
                    Remember(file);
                    Refresh(file, true);
                });
            }
        }

        /// <summary>
        /// Returns null when the path was never remembered or its file has been collected.
        /// </summary>
        public ConfigFile LiveFile(string path)
        {
            return live.TryGetValue(Key(path), out LiveRecord record) &&
                   record.File.TryGetTarget(out ConfigFile file)
                ? file
                : null;
        }

        public IReadOnlyList<ConfigEntryBase> Entries(string path)
        {
            return LiveFile(path)?.Select(p => p.Value).ToArray() ?? Array.Empty<ConfigEntryBase>();
        }

        /// <summary>
        /// Reads the non-public OrphanedEntries property through reflection and copies it with
        /// ToArray. It returns an empty map when the file is not live or the property is missing.
        /// </summary>
        public IReadOnlyDictionary<EntryKey, string> Orphans(string path)
        {
            ConfigFile file = LiveFile(path);
            var result = new Dictionary<EntryKey, string>();
            if (file == null) return result;
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(file)
                as IDictionary<ConfigDefinition, string>;
            if (orphans != null)
                foreach (KeyValuePair<ConfigDefinition, string> pair in orphans.ToArray())
                    result[new EntryKey(pair.Key.Section, pair.Key.Key)] = pair.Value;
            return result;
        }

        public void Refresh(string path)
        {
            ConfigFile file = LiveFile(path);
            if (file != null) Try(() => Refresh(file, true));
        }

        /// <summary>
        /// Returns false when the path is not in the index. Without force, it also returns false
        /// when the entry count has not changed since the last refresh. For example, a recorded
        /// count of 12 against a current 13 refreshes. Value changes reach the index only through
        /// notices.
        /// </summary>
        private bool Refresh(ConfigFile file, bool force = false)
        {
            if (Index.Find(file.ConfigFilePath) == null) return false;
            LiveRecord record = live[Key(file.ConfigFilePath)];
            if (!force && record.Count == file.Count) return false;
            // Timing is taken only while tracing, and the finally block adds the elapsed ticks
            // even if the update throws.
            long started = traceRefresh ? Stopwatch.GetTimestamp() : 0;
            try
            {
                Index.UpdateEntries(file.ConfigFilePath, Infos(file));
                Index.AddOrphanedKeys(file.ConfigFilePath, Orphans(file.ConfigFilePath).Keys);
                record.Count = file.Count;
                if (traceRefresh)
                {
                    refreshedFiles++;
                    refreshedEntries += file.Count;
                }
                return true;
            }
            finally
            {
                if (traceRefresh) indexTicks += Stopwatch.GetTimestamp() - started;
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. Each call drains queued constructions, then handles
        /// queued notices, and then, only when visible, runs the count poll.
        /// </summary>
        public void Tick(bool visible)
        {
            if (!initialized) return;
            var timing = new StallTiming(log);
            int pendingConstructed = timing.Enabled ? constructed.Count : 0;
            int pendingNotices = timing.Enabled ? notices.Count : 0;
            long tickStarted = timing.Enabled ? Stopwatch.GetTimestamp() : 0;
            long constructedDone = tickStarted;
            long noticesDone = tickStarted;
            // Tracing is switched on for this tick only, and the finally block switches it off
            // again.
            traceRefresh = timing.Enabled;
            refreshedFiles = refreshedEntries = 0;
            indexTicks = 0;
            try
            {
                DrainConstructed();
            if (timing.Enabled) constructedDone = Stopwatch.GetTimestamp();
            while (notices.TryDequeue(out Notice notice))
                if (notice.File.TryGetTarget(out ConfigFile file))
                    Try(() =>
                    {
                        // A notice is ignored when its file has since been replaced as the live
                        // file for its path. The entry passed to Changed is null for reloads or
                        // when the entry has been collected.
                        if (!ReferenceEquals(LiveFile(file.ConfigFilePath), file)) return;
                        Refresh(file, true);
                        Changed?.Invoke(file, notice.Entry != null && notice.Entry.TryGetTarget(out ConfigEntryBase entry) ? entry : null);
                    });
            if (timing.Enabled) noticesDone = Stopwatch.GetTimestamp();

            // Polls at most every 0.5 seconds of unscaled time, and only after Discover; returning
            // here still runs the finally block.
            if (!visible || !discovered || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            foreach (LiveRecord record in live.Values.ToArray())
                if (record.File.TryGetTarget(out ConfigFile file))
                    Try(() =>
                    {
                        // Without force, Changed is raised with a null entry only when the entry
                        // count changed.
                        if (Refresh(file))
                            Changed?.Invoke(file, null);
                    });
            }
            finally
            {
                traceRefresh = false;
                // A timing line is written only when this tick had queued work or refreshed
                // something, so idle ticks produce no log line.
                if (timing.Enabled && (pendingConstructed != 0 || pendingNotices != 0 || refreshedFiles != 0))
                {
                    long indexDone = Stopwatch.GetTimestamp();
                    timing.Finish().Complete("Almanac.discovery",
                        "open=" + visible.ToString() +
                        " constructedQueued=" + pendingConstructed.ToString() +
                        " noticesQueued=" + pendingNotices.ToString() +
                        " refreshes=" + refreshedFiles.ToString() +
                        " entries=" + refreshedEntries.ToString() +
                        " constructedMs=" + StallTiming.Ms(constructedDone - tickStarted) +
                        " noticesMs=" + StallTiming.Ms(noticesDone - constructedDone) +
                        " pollMs=" + StallTiming.Ms(indexDone - noticesDone) +
                        " indexMs=" + StallTiming.Ms(indexTicks));
                }
            }
        }

        /// <summary>
        /// Swallows any exception and reports its type and message through warn; when warn is null
        /// the exception is dropped silently.
        /// </summary>
        private void Try(Action action)
        {
            try { action(); }
            catch (Exception exception) { warn?.Invoke("Configuration discovery: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Removes the patches, detaches every handler, empties both queues and drops Changed
        /// subscribers.
        /// </summary>
        public void Dispose()
        {
            initialized = discovered = false;
            patches?.UnpatchAll(patches.Id);
            patches = null;
            foreach (LiveRecord record in live.Values) record.Detach();
            live.Clear();
            browsable.Clear();
            while (constructed.TryDequeue(out _))
            {
            }

            while (notices.TryDequeue(out _))
            {
            }

            Changed = null;
            // active is cleared only if it still points at this instance, so disposing an older
            // instance does not disable a newer active one.
            if (active != null && active.TryGetTarget(out ConfigDiscovery self) && ReferenceEquals(self, this))
                active = null;
        }
    }
}
