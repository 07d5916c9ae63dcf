/*
 * Keeps one record per changed setting and appends every confirmed change to a size-capped
 * journal.log under the config directory. Confirmed writes arrive through the writer's Written
 * event or RecordConfirmed. Writes that still need owner confirmation are queued as PendingWrite
 * and promoted by Tick once their callback confirms and the live value matches. Reset is two-step:
 * PreviewReset computes targets and skip reasons, and ApplyReset re-validates against a fresh
 * preview before writing through Apply. Undo returns each record to the value it held before its
 * first recorded change. Tick, the write path, reset and undo call Check, which pins the journal
 * to its constructing thread and rejects use after Dispose.
 */
using BepInEx.Configuration;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Index;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ZalraRia.Almanac.Runtime.Changes;

/// <summary>
/// Restart comes from a restart attribute, a core config file or a matching description phrase.
/// Live means an outside SettingChanged subscriber exists. Maybe means neither.
/// </summary>
public enum RestartClass
{
    Live,
    Maybe,
    Restart
}

public sealed class ChangeJournal : IDisposable
{
    private readonly EntryWriter writer;
    private readonly CyribexLog? log;
    private readonly ConfigDiscovery discovery;
    private readonly Func<ConfigEntryBase, NativeWriteFacts> resolve;
    private readonly AlmanacPreferences preferences;
    private readonly string path;
    /// <summary>
    /// Keyed by Id (full path, section and key joined by NUL), compared ordinally; Written caps it
    /// at 4096 rows.
    /// </summary>
    private readonly Dictionary<string, ChangeRecord> records = new(StringComparer.Ordinal);
    /// <summary>
    /// Writes awaiting owner confirmation, capped at 4096 by Apply and drained by Tick.
    /// </summary>
    private readonly List<PendingWrite> pending = [];
    private bool disposed;
    /// <summary>
    /// Captured at construction; Check rejects calls from any other thread.
    /// </summary>
    private readonly int thread = Thread.CurrentThread.ManagedThreadId;
    public event Action? Changed;
    public ChangeJournal(EntryWriter writer, ConfigDiscovery discovery,
        Func<ConfigEntryBase, NativeWriteFacts> resolver, string configdir,
        AlmanacPreferences prefs, CyribexLog? logger = null)
    {
        log = logger;
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
        this.discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        resolve = resolver ?? throw new ArgumentNullException(nameof(resolver));
        preferences = prefs ?? throw new ArgumentNullException(nameof(prefs));
        // Resolved to an absolute path once, so a later change of working directory does not move
        // the journal.
        path = Path.Combine(Path.GetFullPath(configdir), "Cyribex", "almanac", "journal.log");
        // Dispose detaches this handler again.
        writer.Written += Written;
    }

    /// <summary>
    /// Feeds a write confirmed elsewhere through the same record-and-append path as the writer's
    /// event.
    /// </summary>
    public void RecordConfirmed(ConfirmedEntryWrite change) => Written(change);

    public string? Warning { get; private set; }
    public IReadOnlyList<ChangeRecord> Records
    {
        // Snapshot sorted newest first; unlike Count, it includes rows whose Changed is false.
        get => [.. records.Values.OrderByDescending(row => row.Time)];
    }
    public int Count => records.Values.Count(row => row.Changed);
    public int RestartCount => records.Values.Count(row => row.Changed && row.Restart == RestartClass.Restart);
    public int MaybeCount => records.Values.Count(row => row.Changed && row.Restart == RestartClass.Maybe);
    public int PendingCount => pending.Count;

    public void Tick()
    {
        Check();
        var pendingChanged = false;
        // Iterates a copy so writes can be removed from pending inside the loop.
        foreach (var write in pending.ToArray())
        {
            var session = Cyribex.Crucible.Plugin.Session;
            // Drops the write without confirming it if the entry was collected or unregistered, or
            // if the session's world, generation or id differs from what was captured when it was
            // queued.
            if (!write.Entry.TryGetTarget(out var entry) || !Current(entry) ||
                session.WorldId != write.World || session.Generation != write.Generation ||
                !Equals(session.SessionId, write.Epoch))
            {
                pending.Remove(write);
                pendingChanged = true;
                continue;
            }
            try
            {
                // A write stays queued and is retried on the next Tick while Confirm returns false
                // or the live serialized value is not yet the expected After.
                if (!write.Confirm() ||
                    new NativeEntry(entry).RawSerialized() != write.After)
                    continue;
                pending.Remove(write);
                pendingChanged = true;
                Written(new ConfirmedEntryWrite(entry, write.Before, write.After, "OwnerAmend"));
            }
            catch
            {
                // Any exception from Confirm or serialization drops the write instead of retrying
                // it.
                pending.Remove(write);
                pendingChanged = true;
            }
        }
        // Listeners are notified at most once per Tick, however many writes were removed.
        if (pendingChanged) Notify();
    }

    private void Written(ConfirmedEntryWrite change)
    {
        Check();
        var id = Id(change.Entry);
        var restart = Classify(change.Entry);
        // A new row is created when no record exists, its weak target was collected, or a
        // different entry object now owns the same id. Otherwise the existing row keeps its
        // original before-value and only the latest value, time, route and class move forward.
        if (!records.TryGetValue(id, out var row) ||
            !row.Entry.TryGetTarget(out var old) || old != change.Entry)
        {
            // At 4096 rows the oldest row by Time is evicted before inserting; this is a linear
            // scan.
            if (records.Count >= 4096)
                records.Remove(records.OrderBy(pair => pair.Value.Time).First().Key);
            row = new(change.Entry, change.Before, change.After, change.Route, restart);
            records[id] = row;
        }
        else
        {
            row.LastValue = change.After;
            row.Time = DateTime.UtcNow;
            row.Route = change.Route;
            row.Restart = restart;
        }
        // A journal failure only sets Warning; the in-memory record and the notification still
        // happen.
        try { Append(row, change.Before); }
        catch (Exception e) { Warning = "The setting changed, but journal writing failed: " + e.GetBaseException().Message; }
        Notify();
    }

    /// <summary>
    /// Checks run in order and the first match wins: restart attribute or core config file, then
    /// description phrases, then outside subscribers.
    /// </summary>
    public RestartClass Classify(ConfigEntryBase entry)
    {
        var native = new NativeEntry(entry);
        var file = discovery.Index.Find(entry.ConfigFile.ConfigFilePath);
        var coreConfig = file?.Kind == FileKind.CoreConfig;
        if (native.Attributes.RequiresRestart || coreConfig)
            return RestartClass.Restart;
        // Phrases are split on comma, semicolon or newline, and empty pieces are dropped. They are
        // not trimmed here: "restart, reload" yields "restart" and " reload".
        var phrases = preferences.RestartPhrases.Value.Split([',', ';', '\n'],
            StringSplitOptions.RemoveEmptyEntries);
        // Uses the description from the native attributes first, then the entry's own description,
        // then an empty string.
        if (SettingNotes.Classify(native.Attributes.Description ?? entry.Description.Description ?? "", phrases) ==
            ChangeTiming.RestartGame)
            return RestartClass.Restart;
        return HasOutsideSubscriber(entry) || HasOutsideSubscriber(entry.ConfigFile)
            ? RestartClass.Live : RestartClass.Maybe;
    }

    /// <summary>
    /// Walks the type hierarchy for an instance field named SettingChanged; the first type that
    /// declares one decides the result.
    /// </summary>
    private static bool HasOutsideSubscriber(object target)
    {
        var ownAssembly = typeof(ChangeJournal).Assembly;
        var configAssembly = typeof(ConfigFile).Assembly;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField("SettingChanged", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field == null) continue;
            try
            {
                // A callback counts as outside when its declaring assembly is neither BepInEx's
                // config assembly nor this one; a callback with no declaring type also counts. A
                // reflection failure counts as no subscriber.
                return field.GetValue(target) is Delegate callbacks &&
                    callbacks.GetInvocationList().Any(callback =>
                        callback.Method.DeclaringType?.Assembly != configAssembly &&
                        callback.Method.DeclaringType?.Assembly != ownAssembly);
            }
            catch { return false; }
        }
        return false;
    }

    /// <summary>
    /// Entries already at their default appear in neither list. Lock checks, invalid defaults and
    /// exceptions become skips with reasons. The preview remembers this journal as its owner.
    /// </summary>
    public ResetPreview PreviewReset(IEnumerable<ConfigEntryBase> entries)
    {
        Check();
        var items = new List<ResetItem>();
        var skips = new List<ChangeSkip>();
        foreach (var entry in Selection(entries))
        {
            try
            {
                var native = new NativeEntry(entry);
                if (Editable(entry, native, true) is { } lockReason)
                {
                    skips.Add(new(entry, lockReason));
                    continue;
                }
                // The default is rendered to text through the entry's codec and parsed back. This
                // makes the comparison and the later write use the same serialized form a user
                // edit would.
                var defaultValue = Presentation.ResetTarget(native.Attributes, entry.DefaultValue);
                var text = Text(native, defaultValue);
                var parsed = native.Parse(text);
                if (!parsed.Valid)
                {
                    skips.Add(new(entry, parsed.Error ?? "Default is invalid."));
                    continue;
                }
                var before = native.RawSerialized();
                if (before != parsed.Serialized)
                    items.Add(new(entry, before, parsed.Serialized, text));
            }
            catch (Exception e) { skips.Add(new(entry, e.GetBaseException().Message)); }
        }
        return new(this, [.. items], [.. skips]);
    }

    /// <summary>
    /// The first pass validates every item and throws before any write, so a stale preview writes
    /// nothing. The second pass re-checks each item just before writing and skips it instead of
    /// throwing.
    /// </summary>
    public ChangeActionResult ApplyReset(ResetPreview preview)
    {
        Check();
        if (preview == null || !ReferenceEquals(preview.Owner, this))
            throw new ArgumentException("Reset preview belongs to another journal.", nameof(preview));
        var result = new ChangeActionResult();
        result.skips.AddRange(preview.Skipped);
        foreach (var item in preview.Items)
        {
            if (!Current(item.Entry) ||
                new NativeEntry(item.Entry).RawSerialized() != item.Before)
                throw new InvalidOperationException("An entry changed; preview reset again.");
            // A fresh single-entry preview must give the same value and text; this catches
            // defaults, converters or locks that changed since the preview.
            var proof = PreviewReset([item.Entry]);
            if (proof.Items.Count != 1 || proof.Items[0].Value != item.Value ||
                proof.Items[0].Text != item.Text)
                throw new InvalidOperationException("A default, converter or lock changed; preview reset again.");
        }
        foreach (var item in preview.Items)
        {
            if (Current(item.Entry) &&
                new NativeEntry(item.Entry).RawSerialized() == item.Before)
                Apply(item.Entry, item.Text, result);
            else
                result.skips.Add(new(item.Entry, "The entry changed during reset; preview again."));
        }
        return result;
    }

    /// <summary>
    /// Undoes every changed row whose entry is still alive; collected entries are filtered out
    /// before selection.
    /// </summary>
    public ChangeActionResult Undo() => Undo(records.Values
        .Where(row => row.Changed)
        .Select(row => row.Entry.TryGetTarget(out var entry) ? entry : null)
        .Where(entry => entry != null)!);

    public ChangeActionResult Undo(IEnumerable<ConfigEntryBase> entries)
    {
        Check();
        var result = new ChangeActionResult();
        foreach (var entry in Selection(entries))
        {
            // Entries without a changed record are ignored silently; they are neither skipped nor
            // counted as failed.
            if (!records.TryGetValue(Id(entry), out var row) || !row.Changed)
                continue;
            try
            {
                var native = new NativeEntry(entry);
                var lockReason = Editable(entry, native, false);
                // Even an unlocked entry is skipped unless the record still owns this exact object
                // and its live value equals the last recorded value.
                if (lockReason == null && (!row.Entry.TryGetTarget(out var owner) ||
                    owner != entry || native.RawSerialized() != row.LastValue))
                    lockReason = "The entry changed outside this session edit; undo was skipped.";
                if (lockReason != null)
                {
                    result.skips.Add(new(entry, lockReason));
                    continue;
                }
                // The serialized pre-session value is converted back to a typed value, then
                // rendered through the entry's codec, as a reset target is.
                var value = TomlTypeConverter.ConvertToValue(row.BeforeSession, entry.SettingType);
                Apply(entry, Text(native, value), result);
            }
            catch (Exception e)
            {
                // Exceptions count as Failed; lock and drift skips above do not.
                result.Failed++;
                result.skips.Add(new(entry, e.GetBaseException().Message));
            }
        }
        return result;
    }

    private void Apply(ConfigEntryBase entry, string text, ChangeActionResult result)
    {
        // Refuses new writes at 4096 queued confirmations instead of growing pending without
        // bound.
        if (pending.Count >= 4096)
        {
            result.Failed++;
            result.skips.Add(new(entry, "Too many unconfirmed session edits."));
            return;
        }
        // Captured before writing, so a later confirmation can report the true before-value.
        var before = new NativeEntry(entry).RawSerialized();
        var write = writer.TryWrite(entry, text);
        // Counted as Pending even when no callback or serialized value is returned; in that case
        // nothing is queued and Tick will never confirm it.
        if (write.PendingAuthority)
        {
            result.Pending++;
            if (write.IsConfirmed != null && write.Serialized != null)
            {
                pending.Add(new(entry, before, write.Serialized, write.IsConfirmed));
                Notify();
            }
        }
        else if (write.Accepted)
        {
            result.Accepted++;
        }
        else
        {
            result.Failed++;
            // Falls back from the writer's error to the decision reason, then to a generic
            // message.
            result.skips.Add(new(entry, write.Error ?? write.Decision?.Reason ?? "The write was refused."));
        }
    }

    /// <summary>
    /// Returns null when writable, otherwise the first failing reason in check order. The reset
    /// flag adds the reset-button check.
    /// </summary>
    private string? Editable(ConfigEntryBase entry, NativeEntry native, bool reset)
    {
        if (!Current(entry)) return "The native entry is no longer registered.";
        var facts = resolve(entry);
        var attributes = native.Attributes;
        if (!facts.Known || !facts.Editable) return facts.Reason ?? "The entry is locked.";
        if (native.Tags.Errors.Count != 0 || attributes.ReadOnly == true ||
            attributes.CharterReadOnly || attributes.GenericReadOnly)
            return "The mod marks this entry read-only.";
        // An owner write path is required when the facts demand one, or when connected as a client
        // to a synced entry.
        if ((facts.RequiresOwnerWrite || (facts.ConnectedAsClient && facts.EntrySynced)) &&
            facts.OwnerWrite == null)
            return "No verified owner write path.";
        if (reset && !Presentation.ShowsResetButton(attributes))
            return "The mod hides the reset button.";
        return null;
    }

    /// <summary>
    /// Uses reference identity, so a re-created entry with the same file, section and key is not
    /// current.
    /// </summary>
    private bool Current(ConfigEntryBase entry) => discovery.Entries(entry.ConfigFile.ConfigFilePath)
        .Any(current => ReferenceEquals(current, entry));
    /// <summary>
    /// The mod's ObjToStr delegate is used when the codec selects mod delegates, and a null result
    /// becomes empty. Otherwise the TOML converter renders the value.
    /// </summary>
    private static string Text(NativeEntry native, object? value) => EditorSelector.Codec(native.Shape, native.Attributes) ==
        CodecChoice.ModDelegates ? (string?)native.Attributes.ObjToStr!.DynamicInvoke(value) ?? "" :
        TomlTypeConverter.ConvertToString(value, native.Entry.SettingType);

    private static ConfigEntryBase[] Selection(IEnumerable<ConfigEntryBase> entries)
    {
        if (entries == null) throw new ArgumentNullException(nameof(entries));
        // Taking 4097 detects an oversized selection without enumerating the whole sequence; 5000
        // entries stop at 4097 and throw.
        var selected = entries.Distinct().Take(4097).ToArray();
        if (selected.Length > 4096 || selected.Any(entry => entry == null))
            throw new ArgumentException("Select at most 4096 actual entries.", nameof(entries));
        return selected;
    }
    /// <summary>
    /// NUL separators stop collisions between sections or keys that contain dots: with ".", "a.b"
    /// plus "c" and "a" plus "b.c" would both give "a.b.c".
    /// </summary>
    private static string Id(ConfigEntryBase entry) => Path.GetFullPath(entry.ConfigFile.ConfigFilePath) +
        "\0" + entry.Definition.Section + "\0" + entry.Definition.Key;

    private void Append(ChangeRecord row, string before)
    {
        var timing = new StallTiming(log);
        long flush = 0, read = 0, write = 0;
        int retained = 0, appended = 0;
        bool ok = false;
        try
        {
            // JournalSizeKb is clamped to 64–8192 KiB, so a setting of 10 gives 65536 bytes.
            int limit = Math.Max(64, Math.Min(8192, preferences.JournalSizeKb.Value)) * 1024;
            var sensitive = Sensitive(row.Section + "." + row.Key);
            // Sensitive keys keep their path, section, key and route, but both values are
            // redacted.
            var fields = sensitive
                ? "[redacted]\t[redacted]"
                : Escape(before) + "\t" + Escape(row.LastValue);
            var line = row.Time.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                Escape(row.Path) + "\t" + Escape(row.Section) + "\t" + Escape(row.Key) + "\t" +
                Escape(row.Route) + "\t" + fields + "\n";
            var lineBytes = Encoding.UTF8.GetBytes(line);
            // A single line larger than the whole limit is replaced by its timestamp and a marker.
            if (lineBytes.Length > limit)
                lineBytes = Encoding.UTF8.GetBytes(row.Time.ToString("O", CultureInfo.InvariantCulture) +
                    "\t[entry too large]\n");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            appended = lineBytes.Length;
            long readStart = timing.Enabled ? Stopwatch.GetTimestamp() : 0;
            bool truncated = false;
            byte[] old = [];
            if (File.Exists(path))
            {
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                int space = (int)Math.Min(source.Length, limit - lineBytes.Length);
                truncated = source.Length > space;
                old = new byte[space];
                source.Position = source.Length - space;
                int count = 0;
                while (count < space)
                {
                    int n = source.Read(old, count, space - count);
                    if (n == 0) break;
                    count += n;
                }
                // Shrinks the buffer if the file ended early during the read.
                if (count != space) Array.Resize(ref old, count);
            }
            if (timing.Enabled) read = Stopwatch.GetTimestamp() - readStart;
            int skip = 0;
            // After truncation the tail starts mid-line, so bytes through the first newline are
            // dropped. If the tail has no newline, nothing old is retained.
            if (truncated && old.Length != 0)
            {
                while (skip < old.Length && old[skip] != 10) skip++;
                if (skip < old.Length) skip++;
            }
            retained = old.Length - skip;
            long writeStart = timing.Enabled ? Stopwatch.GetTimestamp() : 0;
            // Create truncates the file and rewrites the retained tail followed by the new line.
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                file.Write(old, skip, old.Length - skip);
                file.Write(lineBytes, 0, lineBytes.Length);
                long flushStart = timing.Enabled ? Stopwatch.GetTimestamp() : 0;
                if (timing.Enabled) write = flushStart - writeStart;
                // Flush(true) asks the OS to write through to disk, not just to empty the stream
                // buffer.
                try { file.Flush(true); }
                finally { if (timing.Enabled) flush = Stopwatch.GetTimestamp() - flushStart; }
            }
            ok = true;
        }
        finally { if (timing.Enabled) timing.Finish().Complete("Almanac.journal", "complete=" + ok + " retainedBytes=" + retained + " appendedBytes=" + appended + " readMs=" + StallTiming.Ms(read) + " writeMs=" + StallTiming.Ms(write) + " flushMs=" + StallTiming.Ms(flush)); }
    }
    private static bool Sensitive(string key)
    {
        // Keeps lowercase letters and digits only, so "Server.API_Key" becomes "serverapikey" and
        // matches "apikey".
        var normal = new string(key.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return new[] { "password", "passwd", "token", "secret",
            "apikey", "credential", "privatekey" }.Any(normal.Contains);
    }
    /// <summary>
    /// Backslashes are escaped first so later escapes are not doubled. This keeps one record per
    /// line and the tab-separated fields intact.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\r", "\\r")
        .Replace("\n", "\\n").Replace("\t", "\\t").Replace("\0", "\\0");
    private void Notify()
    {
        // Calls each listener separately and swallows its exceptions, so one failing listener does
        // not stop the rest.
        if (Changed != null) foreach (Action callback in Changed.GetInvocationList()) try { callback(); } catch { }
    }
    private void Check()
    {
        if (disposed) throw new ObjectDisposedException(nameof(ChangeJournal));
        if (Thread.CurrentThread.ManagedThreadId != thread)
            throw new InvalidOperationException("Session changes must remain on their owning thread.");
    }

    /// <summary>
    /// Repeat calls do nothing. Dispose skips Check, so it works from any thread. It unsubscribes
    /// before clearing state.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        writer.Written -= Written;
        disposed = true;
        records.Clear();
        pending.Clear();
        Changed = null;
    }

    private sealed class PendingWrite
    {
        /// <summary>
        /// A weak reference, so a queued write does not keep the entry alive; Tick drops the write
        /// once the entry is collected.
        /// </summary>
        internal WeakReference<ConfigEntryBase> Entry;
        internal string Before, After;
        internal Func<bool> Confirm;
        internal long World, Generation;
        internal object? Epoch;
        internal PendingWrite(ConfigEntryBase entry, string before, string after,
            Func<bool> confirm)
        {
            Entry = new(entry);
            Before = before;
            After = after;
            Confirm = confirm;
            // Session world, generation and id are captured at queue time for Tick to compare.
            World = Cyribex.Crucible.Plugin.Session.WorldId;
            Generation = Cyribex.Crucible.Plugin.Session.Generation;
            Epoch = Cyribex.Crucible.Plugin.Session.SessionId;
        }
    }
}
