/*
 * Builds named snapshots of config values from discovered files, then checks them against the live
 * entries, writes chosen values, and can undo the last manual apply. Capture walks the discovery
 * index and keeps only editable entries that are live, visible and not server-synced. Preview and
 * both apply paths classify each stored value through PreviewOne. ApplyRows rechecks every row,
 * backs up each touched file, writes through EntryWriter, verifies the results and rolls back in
 * reverse if anything fails. Profiles are saved as JSON and read back with a parser found by
 * reflection. The undo list and the applying flag are shared state, and every public entry point
 * must run on the thread that constructed the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.Writing;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Almanac.Runtime.Profiles
{
    /// <summary>Safely captures, previews, applies, saves, and reverts values for retained config entries.</summary>
    public sealed class ConfigProfiles
    {
        /// <summary>
        /// Size limits: the profile's byte total (1 MiB, as the error messages say), the entry
        /// count, and the characters in any one string field. Encode, Decode, Quote, Field and
        /// ProfileFiles each check these.
        /// </summary>
        private const int MaxBytes = 1048576;
        private const int MaxEntries = 8192;
        private const int MaxString = 65536;
        /// <summary>
        /// Writes UTF-8 with no byte-order mark. Passing true for throwOnInvalidBytes makes
        /// decoding of malformed bytes throw instead of inserting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
        private readonly ConfigDiscovery discovery;
        private readonly EntryWriter writer;
        private readonly Func<ConfigEntryBase, NativeWriteFacts> resolve;
        private readonly Func<ConfigEntryBase, bool> hidden;
        private readonly Func<int> backupCount;
        private readonly Action<string> warning;
        private readonly string configRoot;
        private readonly string version;
        private readonly string build;
        /// <summary>
        /// All profile reads and writes, and every config backup copy, go through this object. It
        /// writes each file to a temporary file first and then replaces or moves it into place.
        /// </summary>
        private readonly ProfileFiles files = new();
        /// <summary>
        /// Holds the rows written by the last successful manual apply. It is cleared by a
        /// successful undo and by any failed apply or undo. An apply that writes nothing leaves it
        /// unchanged.
        /// </summary>
        private List<ProfilePreviewRow> undo;
        /// <summary>
        /// Set for the whole of ApplyRows and reset in its finally block. While it is set, Apply
        /// and Undo return a failure instead of running, so nested calls made during a write are
        /// refused.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Records the constructing thread's id so that ThreadCheck can compare later callers
        /// against it.
        /// </summary>
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>Occurs after a native entry write has been confirmed.</summary>
        public event Action<ConfirmedEntryWrite> Written;

        /// <summary>Creates profile services rooted at a BepInEx configuration directory.</summary>
        public ConfigProfiles(ConfigDiscovery discovery, Func<ConfigEntryBase, NativeWriteFacts> resolve, string configDirectory, string almanacVersion, string gameBuild, Func<int> backupCount = null, Func<ConfigEntryBase, bool> hidden = null, Action<string> warning = null)
        {
            this.discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
            this.resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
            // The writer receives a wrapped resolver. For an entry the capture policy forbids,
            // such as a server-synced value while connected as a client, it reports the entry as
            // not editable with a fixed reason, and keeps the other facts as they are.
            writer = new EntryWriter(entry =>
            {
                var facts = this.resolve(entry) ?? new();
                if (!EntryWritePolicy.MayCaptureForProfile(facts.ConnectedAsClient, facts.EntrySynced))
                    return new() { Known = facts.Known, Editable = false, Reason = "Profiles never push server-provided values.", ConnectedAsClient = facts.ConnectedAsClient, FileHasSyncedEntries = facts.FileHasSyncedEntries, EntrySynced = facts.EntrySynced };
                return facts;
            }, warning);
            // Re-raises the writer's confirmations as this class's Written event. The
            // null-conditional call means it does nothing when there are no subscribers.
            writer.Written += change => Written?.Invoke(change);
            // Normalised to a full path so that FileKey computes the same relative keys however
            // the directory was passed in.
            configRoot = Path.GetFullPath(configDirectory);
            version = almanacVersion ?? "";
            build = gameBuild ?? "";
            // Keeps 10 backups when no callback is supplied. Prune clamps whatever the callback
            // returns to between 1 and 100.
            this.backupCount = backupCount ?? (() => 10);
            this.hidden = hidden;
            this.warning = warning;
            ProfilesDirectory = Path.Combine(configRoot, "Cyribex", "almanac", "profiles");
            BackupsDirectory = Path.Combine(configRoot, "Cyribex", "almanac", "backups");
        }
        /// <summary>Stable local profile directory.</summary>
        public string ProfilesDirectory { get; }
        /// <summary>Stable local backup directory.</summary>
        public string BackupsDirectory { get; }
        /// <summary>Most recent manual apply can be reverted while all changed entries remain current.</summary>
        public bool CanUndo => undo is { Count: > 0 };

        /// <summary>Captures the current raw values for the selected safe subset.</summary>
        public ConfigProfile Capture(string name, ProfileSelection selection = null, bool defaults = false)
        {
            ThreadCheck();
            // A Defaults capture ignores the given name, because the result is always named
            // "Defaults".
            if (!defaults)
                NameCheck(name);
            selection ??= new();
            var values = new List<ProfileValue>();
            // Iterates array snapshots of the files and of each file's entries rather than the
            // live collections.
            foreach (var file in discovery.Index.Files.ToArray())
            {
                // Skips files whose entries are not editable. It also skips files with no owner,
                // unless they are the core config file. A null file filter includes every file.
                if (!file.EntriesEditable || (file.Owner is null && file.Kind != FileKind.CoreConfig) || selection.File?.Invoke(file) == false)
                    continue;
                foreach (var entry in discovery.Entries(file.Path).ToArray())
                {
                    if (!Live(entry) || hidden?.Invoke(entry) == true || selection.Entry?.Invoke(file, entry) == false)
                        continue;
                    var facts = resolve(entry) ?? new();
                    // An entry whose sync state is unknown, or whose value comes from a server, is
                    // never captured.
                    if (!facts.Known || !EntryWritePolicy.MayCaptureForProfile(facts.ConnectedAsClient, facts.EntrySynced))
                        continue;
                    var native = new NativeEntry(entry);
                    var attributes = native.Attributes;
                    // Skips entries whose tags failed to parse, so their attributes are never
                    // trusted.
                    if (native.Tags.Errors.Count != 0)
                        continue;
                    // Non-browsable entries are always skipped. Advanced entries are included only
                    // with IncludeAdvanced, and an entry counts as advanced if it is marked so or
                    // its whole file is.
                    if (attributes.Browsable == false || (!selection.IncludeAdvanced && (file.AllEntriesAdvanced || attributes.IsAdvanced == true)))
                        continue;
                    var type = TypeName(entry);
                    // Matches keybind settings by full type name and leaves them out unless
                    // IncludeKeybinds is set.
                    if (!selection.IncludeKeybinds && type is ("UnityEngine.KeyCode" or "BepInEx.Configuration.KeyboardShortcut"))
                        continue;
                    var current = native.RawSerialized();
                    // reset is the reset target from the attributes and the default value,
                    // serialised the same way as current. It is compared ordinally for
                    // OnlyChangedFromDefault, and a Defaults capture stores it in place of the
                    // current value.
                    var reset = TomlTypeConverter.ConvertToString(Presentation.ResetTarget(attributes, entry.DefaultValue), entry.SettingType);
                    if (selection.OnlyChangedFromDefault && string.Equals(current, reset, StringComparison.Ordinal))
                        continue;
                    // The stored identity is the owner GUID, or the core group key for the core
                    // file, plus the owner version, the root-relative file key, section, key and
                    // type name.
                    values.Add(new(file.Owner?.Guid ?? ConfigIndex.CoreGroupKey, file.Owner?.Version ?? "", FileKey(file.Path), entry.Definition.Section, entry.Definition.Key, type, defaults ? reset : current));
                    // Checked after each add, so the exception fires when the count reaches one
                    // more than MaxEntries.
                    if (values.Count > MaxEntries) throw new InvalidOperationException("A profile has too many entries.");
                }
            }
            var result = new ConfigProfile(defaults ? "Defaults" : name, version, build, values, defaults);
            // The encoded text is discarded. Encode runs only to enforce the size limits and
            // duplicate-identity rule, so a profile that could not be saved fails here instead.
            Encode(result);
            return result;
        }

        /// <summary>Builds a plan by resolving identities against the current index.</summary>
        public ProfilePreview Preview(ConfigProfile profile)
        {
            ThreadCheck();
            if (profile is null) throw new ArgumentNullException(nameof(profile));
            return new(this, profile, profile.Values.Select(PreviewOne));
        }
        /// <summary>
        /// Resolves a stored value to exactly one live entry and classifies it as MissingPlugin,
        /// UnknownKey, TypeChanged, Locked, InvalidValue, Same or Apply. Preview, Undo and
        /// ApplyRows all call it again and again to detect drift.
        /// </summary>
        private ProfilePreviewRow PreviewOne(ProfileValue value)
        {
            // Files are matched to the stored plugin through LegacyPluginIds.Same. The core config
            // file counts under the core group key, and any other ownerless file gets an empty id.
            var pluginFiles = discovery.Index.Files.Where(f => f.EntriesEditable && LegacyPluginIds.Same(f.Owner?.Guid ?? (f.Kind == FileKind.CoreConfig ? ConfigIndex.CoreGroupKey : ""), value.Plugin)).ToArray();
            if (pluginFiles.Length == 0) return new(value, ProfileOutcome.MissingPlugin, "Plugin is not indexed.");
            // Both file keys pass through LegacyPluginIds.CurrentFile and are compared ignoring
            // case. Section and key must match exactly.
            var matches = pluginFiles.Where(f => string.Equals(LegacyPluginIds.CurrentFile(FileKey(f.Path)), LegacyPluginIds.CurrentFile(value.File), StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => discovery.Entries(f.Path)).Where(e => e.Definition.Section == value.Section && e.Definition.Key == value.Key).ToArray();
            // Needs a single match. For example, two files of one plugin that map to the same key
            // and share a section and key give "Entry identity is ambiguous".
            if (matches.Length != 1) return new(value, ProfileOutcome.UnknownKey, matches.Length == 0 ? "No live matching entry." : "Entry identity is ambiguous.");
            var entry = matches[0];
            try
            {
                if (TypeName(entry) != value.Type) return new(value, ProfileOutcome.TypeChanged, "The setting type changed.");
                var native = new NativeEntry(entry);
                var file = discovery.Index.Find(entry.ConfigFile.ConfigFilePath);
                var restart = native.Attributes.RequiresRestart || file?.AllEntriesRequireRestart == true;
                var reason = LockReason(entry, native);
                // Hidden entries are reported as Locked before any current text is read, so their
                // rows carry no values.
                if (hidden?.Invoke(entry) == true || native.Attributes.Browsable == false)
                    return new(value, ProfileOutcome.Locked, "The setting is hidden.");
                var currentText = native.RawSerialized();
                if (reason != null)
                    return new(value, ProfileOutcome.Locked, reason, null, currentText, null, null, restart);
                // writerText is the text handed to the writer, and parsed.Serialized is the
                // canonical form after the entry parses it. The row is Same when that form already
                // equals the current text, and Apply otherwise.
                var writerText = WriterText(native, value.Value);
                var parsed = native.Parse(writerText);
                if (!parsed.Valid)
                    return new(value, ProfileOutcome.InvalidValue, parsed.Error, null, currentText, null, null, restart);
                return new(value, string.Equals(currentText, parsed.Serialized, StringComparison.Ordinal) ? ProfileOutcome.Same : ProfileOutcome.Apply, null, entry, currentText, writerText, parsed.Serialized, restart, parsed.WasClamped);
            }
            catch (Exception error) { return new(value, ProfileOutcome.InvalidValue, error.GetBaseException().Message); }
        }
        /// <summary>
        /// Returns null when the entry may be written. Otherwise it returns the first reason found,
        /// in this order: file replaced, sync state unknown, server-provided, read-only, not
        /// editable, no owner write path.
        /// </summary>
        private string LockReason(ConfigEntryBase entry, NativeEntry native)
        {
            if (!Live(entry)) return "The native config file was replaced.";
            var facts = resolve(entry) ?? new();
            var attributes = native.Attributes;
            if (!facts.Known) return "Sync state unknown.";
            if (!EntryWritePolicy.MayCaptureForProfile(facts.ConnectedAsClient, facts.EntrySynced))
                return "Profiles never push server-provided values.";
            if (native.Tags.Errors.Count != 0 || attributes.ReadOnly == true || attributes.CharterReadOnly || attributes.GenericReadOnly)
                return "The mod marks this setting read-only.";
            if (!facts.Editable) return facts.Reason ?? "Locked.";
            if (facts.RequiresOwnerWrite && facts.OwnerWrite == null) return "No verified owner write path.";
            return null;
        }
        /// <summary>
        /// Converts the stored TOML text to a value of the setting type. When the editor codec uses
        /// the mod's delegates, the value is re-serialised with the mod's ObjToStr, and a null
        /// result becomes an empty string. Otherwise the TOML text is passed through unchanged.
        /// </summary>
        private static string WriterText(NativeEntry native, string toml)
        {
            var value = TomlTypeConverter.ConvertToValue(toml, native.Entry.SettingType);
            return EditorSelector.Codec(native.Shape, native.Attributes) == CodecChoice.ModDelegates ? (string)native.Attributes.ObjToStr.DynamicInvoke(new object[] { value }) ?? "" : toml;
        }

        /// <summary>Applies a freshly checked plan, making a per-file backup once before writing.</summary>
        public ProfileApplyResult Apply(ProfilePreview preview, Func<ProfilePreviewRow, bool> selected = null)
        {
            ThreadCheck();
            // Rows hold entry references resolved by this instance, so a preview made by another
            // controller is rejected.
            if (preview is null || !ReferenceEquals(preview.Owner, this))
                throw new ArgumentException("Preview belongs to another profile controller.", nameof(preview));
            if (applying) return Failure("A profile operation is already in progress.");
            // Only rows previewed as Apply and accepted by the optional filter are requested.
            // Every other row counts toward the skipped total.
            var requested = preview.Rows.Where(r => r.Outcome == ProfileOutcome.Apply && (selected == null || selected(r))).ToList();
            return ApplyRows(requested, preview.Rows.Count - requested.Count, false);
        }
        /// <summary>Restores a manual apply only when changed entries still have the same identities and raw values.</summary>
        public ProfileApplyResult Undo()
        {
            ThreadCheck();
            if (applying) return Failure("A profile operation is already in progress.");
            if (undo == null) return Failure("No profile apply is available to undo.");
            var requested = new List<ProfilePreviewRow>();
            // Replays the last apply in reverse, asking to write each row's previous Current text.
            // Each row must still preview as Apply on the same entry object, and the entry's value
            // must still equal what the apply wrote. If any row fails this, the whole undo is
            // refused.
            foreach (var row in undo.AsEnumerable().Reverse())
            {
                var value = new ProfileValue(row.Value.Plugin, row.Value.PluginVersion, row.Value.File, row.Value.Section, row.Value.Key, row.Value.Type, row.Current);
                var again = PreviewOne(value);
                if (again.Outcome != ProfileOutcome.Apply || !ReferenceEquals(again.Entry, row.Entry) || again.Current != row.Target)
                    return Failure("Undo refused: an entry changed, was replaced, or is now locked.");
                requested.Add(again);
            }
            // With isUndo set, a locked row aborts the undo instead of being skipped, and a
            // successful undo clears the undo list.
            return ApplyRows(requested, 0, true);
        }
        /// <summary>
        /// Works in phases: recheck every row, back up each file, recheck again and write each row,
        /// verify all written values, then record the undo. Any exception after a write triggers a
        /// reverse rollback.
        /// </summary>
        private ProfileApplyResult ApplyRows(List<ProfilePreviewRow> requested, int skipped, bool isUndo)
        {
            var plan = new List<ProfilePreviewRow>();
            var written = new List<ProfilePreviewRow>();
            var backups = new List<string>();
            applying = true;
            try
            {
                foreach (var request in requested)
                {
                    var row = PreviewOne(request.Value);
                    // During a normal apply, a row that has become locked is skipped and counted.
                    // Any other change in outcome, entry, current text or target aborts before any
                    // backup or write.
                    if (!isUndo && row.Outcome == ProfileOutcome.Locked) { skipped++; continue; }
                    if (row.Outcome != ProfileOutcome.Apply || !ReferenceEquals(row.Entry, request.Entry) || row.Current != request.Current || row.Target != request.Target)
                        return new(false, 0, skipped, backups, "Profile preview changed; review it again.");
                    plan.Add(row);
                }
                // Backs up each distinct config path once, comparing paths case-insensitively and
                // skipping paths whose file is missing. This happens before the first write, so
                // the copies hold the pre-apply contents.
                foreach (var file in plan.Select(r => r.Entry.ConfigFile.ConfigFilePath).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!File.Exists(file)) continue;
                    var backup = BackupPath(file);
                    files.Copy(file, backup);
                    backups.Add(backup);
                    Prune(file);
                }
                foreach (var row in plan)
                {
                    // Checks the row again just before its write, so a change caused by an earlier
                    // write in this loop stops the apply and rolls it back.
                    var again = PreviewOne(row.Value);
                    if (again.Outcome != ProfileOutcome.Apply || !ReferenceEquals(again.Entry, row.Entry) || again.Current != row.Current || again.Target != row.Target)
                        throw new InvalidOperationException("A planned entry changed during profile apply.");
                    var result = writer.TryWrite(row.Entry, again.Input);
                    // A refused write, or one still pending authority, counts as a failure and
                    // goes to rollback.
                    if (!result.Accepted || result.PendingAuthority) throw new InvalidOperationException(result.Error ?? "The mod refused a profile value.");
                    written.Add(row);
                }
                // Re-reads every written entry after all writes. If a later write caused a mod to
                // change an earlier value, the whole apply fails and rolls back.
                foreach (var row in written)
                    if (!Live(row.Entry) || new NativeEntry(row.Entry).RawSerialized() != row.Target)
                        throw new InvalidOperationException("The mod changed an earlier profile value.");
                // A successful undo clears the list. A manual apply that wrote something stores a
                // copy of its written rows.
                if (isUndo) undo = null;
                else if (written.Count != 0) undo = written.ToList();
                return new(true, written.Count, skipped, backups);
            }
            catch (Exception error)
            {
                // Rolls back in reverse order. A row's previous text is restored only if the entry
                // is still writable and still holds this apply's value. Each row that cannot be
                // restored is recorded by plugin, section and key, and the remaining rows are
                // still attempted.
                var rollbackFailures = new List<string>();
                foreach (var row in written.AsEnumerable().Reverse())
                {
                    try
                    {
                        var native = new NativeEntry(row.Entry);
                        var reason = LockReason(row.Entry, native);
                        if (reason != null || native.RawSerialized() != row.Target)
                            throw new InvalidOperationException(reason ?? "Current value differs from this profile's write.");
                        var result = writer.TryWrite(row.Entry, WriterText(native, row.Current));
                        if (!result.Accepted || result.PendingAuthority)
                            throw new InvalidOperationException(result.Error ?? "Restoration was refused.");
                    }
                    catch (Exception restoreError)
                    {
                        rollbackFailures.Add($"{row.Value.Plugin} [{row.Value.Section}] {row.Value.Key}: {restoreError.GetBaseException().Message}");
                    }
                }
                undo = null;
                return new(false, written.Count, skipped, backups, error.GetBaseException().Message, rollbackFailures);
            }
            finally { applying = false; }
        }
        /// <summary>
        /// Result for a refusal made before any work was done: no writes, no skips and no backups.
        /// </summary>
        private static ProfileApplyResult Failure(string error) => new(false, 0, 0, Array.Empty<string>(), error);
        /// <summary>
        /// An entry is live only if its path still maps to the same ConfigFile object and that file
        /// still lists this exact entry object. A reloaded file therefore makes the old entries not
        /// live.
        /// </summary>
        private bool Live(ConfigEntryBase entry) => ReferenceEquals(discovery.LiveFile(entry.ConfigFile.ConfigFilePath), entry.ConfigFile) && discovery.Entries(entry.ConfigFile.ConfigFilePath).Any(e => ReferenceEquals(e, entry));
        private static string TypeName(ConfigEntryBase entry) => entry.SettingType.FullName ?? entry.SettingType.Name;
        /// <summary>
        /// Returns the path relative to the config root, using forward slashes. For example,
        /// "sub/a.cfg" under the root stays "sub/a.cfg", while a file outside the root or on
        /// another drive becomes "external/a.cfg".
        /// </summary>
        private string FileKey(string path)
        {
            var relative = Path.GetRelativePath(configRoot, Path.GetFullPath(path)).Replace('\\', '/');
            return relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? "external/" + Path.GetFileName(path) : relative;
        }

        /// <summary>Lists valid saved profile names.</summary>
        public IReadOnlyList<string> List()
        {
            ThreadCheck();
            // Lists file names that pass ValidName, sorted ignoring case and capped at 1024 names.
            return !Directory.Exists(ProfilesDirectory)
                ? Array.Empty<string>()
                : Directory.GetFiles(ProfilesDirectory, "*.json").Select(Path.GetFileNameWithoutExtension).Where(ValidName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(1024).ToArray();
        }
        /// <summary>Loads a saved profile with the shared strict Crucible JSON parser.</summary>
        public ConfigProfile Load(string name)
        {
            ThreadCheck();
            NameCheck(name);
            // The profile's name comes from the requested name, not from the file's contents.
            return Decode(files.ReadAllText(ProfilePath(name)), name);
        }
        /// <summary>Saves or replaces a profile atomically; an existing file gets Almanac's backup.</summary>
        public SafeWriteResult Save(ConfigProfile profile)
        {
            ThreadCheck();
            // Defaults is always computed from the entries, so saving it is refused.
            if (profile.IsDefaults) throw new InvalidOperationException("Defaults is computed and cannot be saved.");
            NameCheck(profile.Name);
            var path = ProfilePath(profile.Name);
            // Encode validates the profile again, and SafeFileWriter receives a freshly allocated
            // backup path for the target file.
            var result = SafeFileWriter.Write(files, path, Encode(profile), BackupPath(path));
            Prune(path);
            return result;
        }
        /// <summary>Imports another bounded profile file (overwriting only when requested).</summary>
        public SafeWriteResult Import(string path, string name, bool overwrite = false)
        { ThreadCheck(); NameCheck(name); if (File.Exists(ProfilePath(name)) && !overwrite) throw new IOException("A profile with this name already exists."); return Save(Decode(files.ReadAllText(Path.GetFullPath(path)), name)); }
        /// <summary>Exports canonical profile JSON atomically (overwriting only when requested).</summary>
        public SafeWriteResult Export(ConfigProfile profile, string path, bool overwrite = false)
        {
            ThreadCheck();
            path = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Export requires a .json path.", nameof(path));
            // Refuses a destination that is itself a discovered config file, comparing full paths
            // ignoring case.
            if (discovery.Index.Files.Any(f => string.Equals(Path.GetFullPath(f.Path), path, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A discovered mod file cannot be a profile export destination.");
            if (File.Exists(path) && !overwrite) throw new IOException("The export destination already exists.");
            var result = SafeFileWriter.Write(files, path, Encode(profile), BackupPath(path));
            Prune(path);
            return result;
        }
        private string ProfilePath(string name) => Path.Combine(ProfilesDirectory, name + ".json");
        /// <summary>
        /// A valid name has 1 to 64 characters, no leading or trailing whitespace, no invalid
        /// file-name characters, no slashes and no trailing dot. It must also not be "." or "..",
        /// or Defaults in any case. For example, "my.pvp" passes, while "pvp " and "defaults" fail.
        /// </summary>
        private static bool ValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 64 && name.Trim() == name && name != "." && name != ".." && !name.Equals("Defaults", StringComparison.OrdinalIgnoreCase) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains('/') && !name.Contains('\\') && !name.EndsWith(".", StringComparison.Ordinal);
        private static void NameCheck(string name) { if (!ValidName(name)) throw new ArgumentException("Choose a profile name of 1-64 characters without path separators; Defaults is reserved.", nameof(name)); }
        /// <summary>
        /// Compares the caller's thread id with the one recorded when the instance was constructed.
        /// </summary>
        private void ThreadCheck() { if (Thread.CurrentThread.ManagedThreadId != thread) throw new InvalidOperationException("Profiles must run on their owning thread."); }
        private string BackupPath(string path)
        {
            var directory = BackupFolder(path);
            Directory.CreateDirectory(directory);
            var time = DateTime.UtcNow;
            // The code treats this list as the existing backups for this file name, with the
            // newest stamp last. More than 100 of them blocks new backups until pruning has
            // succeeded.
            var backups = BackupNaming.ToPrune(Path.GetFileName(path), Directory.GetFiles(directory).Select(Path.GetFileName), 0);
            if (backups.Count > 100)
                throw new IOException("Backup retention must succeed before more backups can be created.");
            var last = backups.LastOrDefault();
            var name = Path.GetFileName(path);
            var dot = name.LastIndexOf('.');
            // The stamp is read starting one character after the file name's last dot, or after
            // the whole name when it has no dot. For "settings.cfg" it starts at index 9.
            var stampStart = (dot > 0 ? dot : name.Length) + 1;
            // If the newest stamp is at or after one second before now, the new stamp becomes one
            // second after it. For example, a newest stamp of 12:00:00 with the time now 12:00:00
            // gives 12:00:01, so a quick succession of backups never reuses a stamp.
            if (last is { Length: > 0 } && last.Length >= stampStart + BackupNaming.StampFormat.Length && DateTime.TryParseExact(last.Substring(stampStart, BackupNaming.StampFormat.Length), BackupNaming.StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var lastTime) && lastTime >= time.AddSeconds(-1))
                time = lastTime.AddSeconds(1);
            // Tries up to 100 one-second steps and takes the first name that does not exist yet.
            for (var offset = 0; offset < 100; offset++)
            {
                var candidate = Path.Combine(directory, BackupNaming.Name(path, time.AddSeconds(offset)));
                if (!File.Exists(candidate))
                    return candidate;
            }
            throw new IOException("The bounded backup namespace is full for this timestamp.");
        }
        private string BackupFolder(string path)
        {
            string identity;
            // Names the backup folder by the lowercase hex SHA-256 of the uppercased full path.
            // Paths that differ only in case therefore share one folder.
            using (var sha = SHA256.Create())
                identity = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            return Path.Combine(BackupsDirectory, identity);
        }
        private void Prune(string path)
        {
            try
            {
                var directory = BackupFolder(path);
                if (!Directory.Exists(directory)) return;
                // Clamps the configured retention count to between 1 and 100 before pruning.
                var count = Math.Max(1, Math.Min(100, backupCount()));
                var names = Directory.GetFiles(directory).Select(Path.GetFileName);
                foreach (var stale in BackupNaming.ToPrune(Path.GetFileName(path), names, count))
                    File.Delete(Path.Combine(directory, stale));
            }
            catch (Exception error)
            {
                try { warning?.Invoke("Profile backup retention failed: " + error.GetBaseException().Message); } catch { }
            }
        }

        /// <summary>
        /// Writes fixed-order JSON: schema 1, the two version strings, then one seven-field string
        /// object for each entry. Duplicate identities are rejected.
        /// </summary>
        private static string Encode(ConfigProfile profile)
        {
            if (profile.Values.Count > MaxEntries) throw new FormatException("A profile has too many entries.");
            var builder = new StringBuilder("{\"schema\":1,\"almanacVersion\":").Append(Quote(profile.AlmanacVersion)).Append(",\"gameBuild\":").Append(Quote(profile.GameBuild)).Append(",\"entries\":[");
            var first = true; var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in profile.Values)
            {
                if (!identities.Add(Identity(value))) throw new FormatException("Duplicate profile entry identity.");
                if (!first) builder.Append(',');
                first = false;
                builder.Append("{\"plugin\":").Append(Quote(value.Plugin)).Append(",\"pluginVersion\":").Append(Quote(value.PluginVersion)).Append(",\"file\":").Append(Quote(value.File)).Append(",\"section\":").Append(Quote(value.Section)).Append(",\"key\":").Append(Quote(value.Key)).Append(",\"type\":").Append(Quote(value.Type)).Append(",\"value\":").Append(Quote(value.Value)).Append('}');
                // builder.Length counts UTF-16 characters, so this stops growth early, and the
                // final check counts the actual UTF-8 bytes.
                if (builder.Length > MaxBytes) throw new FormatException("Profile exceeds the strict JSON limit.");
            }
            builder.Append("]}\n");
            var result = builder.ToString();
            if (Encoding.UTF8.GetByteCount(result) > MaxBytes) throw new FormatException("Profile exceeds 1 MiB.");
            return result;
        }
        private static string Quote(string value)
        {
            // The length limit applies to the raw string before escaping, so a string can grow
            // past it once escaped.
            if (value.Length > MaxString) throw new FormatException("A profile string is too long.");
            var builder = new StringBuilder().Append('"');
            foreach (var ch in value)
                if (ch == '"' || ch == '\\') builder.Append('\\').Append(ch); else if (ch < ' ' || char.IsSurrogate(ch)) builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture)); else builder.Append(ch);
            return builder.Append('"').ToString();
        }
        private static ConfigProfile Decode(string json, string name)
        {
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new FormatException("Profile exceeds 1 MiB.");
            // Finds the parser by reflection in the assembly that contains ConfigConverter.
            // Exceptions thrown inside it arrive wrapped and are reported as FormatException.
            var parser = typeof(ConfigConverter).Assembly.GetType("ZalraRia.Cyribex.Crucible.MiniJson")?.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static);
            if (parser == null) throw new InvalidOperationException("The Crucible strict JSON reader is unavailable.");
            object value;
            try { value = parser.Invoke(null, new object[] { json }); }
            catch (TargetInvocationException error) { throw new FormatException(error.GetBaseException().Message, error); }
            var root = value as Dictionary<string, object> ?? throw new FormatException("A profile is a JSON object.");
            // Requires the schema to arrive as the number 1 in double form. Root keys other than
            // those read here are ignored.
            if (!root.TryGetValue("schema", out var schema) || !(schema is double d) || d != 1) throw new FormatException("Unsupported profile schema.");
            if (!root.TryGetValue("entries", out var raw) || !(raw is List<object> entries) || entries.Count > MaxEntries) throw new FormatException("Invalid profile entries.");
            var values = new List<ProfileValue>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in entries)
            {
                var row = item as Dictionary<string, object> ?? throw new FormatException("An entry must be a JSON object.");
                var entry = new ProfileValue(Field(row, "plugin"), Field(row, "pluginVersion"), Field(row, "file"), Field(row, "section"), Field(row, "key"), Field(row, "type"), Field(row, "value"));
                // The plugin, file, key and type fields may not be empty, but section and value
                // may be.
                if (entry.Plugin.Length == 0 || entry.File.Length == 0 || entry.Key.Length == 0 || entry.Type.Length == 0) throw new FormatException("Entry identity is incomplete.");
                if (!seen.Add(Identity(entry))) throw new FormatException("Duplicate profile entry identity.");
                values.Add(entry);
            }
            return new(name, Field(root, "almanacVersion"), Field(root, "gameBuild"), values, false);
        }
        /// <summary>
        /// Throws naming the field when it is missing, is not a string, or is longer than
        /// MaxString.
        /// </summary>
        private static string Field(Dictionary<string, object> row, string key) { if (!row.TryGetValue(key, out var raw) || !(raw is string value) || value.Length > MaxString) throw new FormatException("Invalid profile field: " + key); return value; }
        /// <summary>
        /// Quoting each part makes the boundaries unambiguous: plugin "a" with file "bc" differs
        /// from plugin "ab" with file "c". The file is uppercased, so file keys differing only in
        /// case collide, while section and key stay case-sensitive.
        /// </summary>
        private static string Identity(ProfileValue value) => Quote(value.Plugin) + Quote(value.File.ToUpperInvariant()) + Quote(value.Section) + Quote(value.Key);
        private sealed class ProfileFiles : IFileOps
        {
            public bool Exists(string path) => File.Exists(path);
            public string ReadAllText(string path)
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Checks the size from the stream length before reading. The reader detects a
                // byte-order mark and throws on malformed UTF-8.
                if (stream.Length > MaxBytes) throw new IOException("Profile exceeds 1 MiB.");
                using var reader = new StreamReader(stream, Utf8, true);
                return reader.ReadToEnd();
            }
            public void WriteAllText(string path, string text)
            {
                if (Utf8.GetByteCount(text) > MaxBytes) throw new IOException("Profile exceeds 1 MiB.");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file has a random name in the same directory and is created with
                // CreateNew. It is flushed to disk and then published, and the finally block
                // removes it if it is still there.
                var temporary = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
                try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var data = Utf8.GetBytes(text); stream.Write(data, 0, data.Length); stream.Flush(true); } Publish(temporary, path); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            public void Copy(string source, string destination)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                var temporary = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
                // Refuses to back up a source file larger than 16 MiB. The copy is flushed to disk
                // before it is published.
                try { using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length > 16 * 1024 * 1024) throw new IOException("A config backup exceeds 16 MiB."); using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None); input.CopyTo(output); output.Flush(true); } Publish(temporary, destination); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            /// <summary>
            /// Replaces an existing destination without keeping a replaced-file copy, or moves the
            /// temporary file into place when no destination exists.
            /// </summary>
            private static void Publish(string temporary, string path) { if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
            public void Delete(string path) => File.Delete(path);
        }
    }
}
