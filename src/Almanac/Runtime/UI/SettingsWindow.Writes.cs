/*
 * Handles the write side of the settings window. Locked turns an entry's tags, sync facts and
 * dependencies into a lock reason. Reset and WriteValue serialize a value and pass it to Write,
 * which sends it to the writer and stores per-entry results in writes. Status reads those results
 * and polls pending owner writes for confirmation. Rebuild times model rebuilding.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Almanac.Writing;
namespace ZalraRia.Almanac.Runtime.UI;

public sealed partial class SettingsWindow : System.IDisposable
{
    /// <summary>
    /// Reasons are checked in order: tag errors, read-only tags, unknown sync, not editable,
    /// missing owner path, then dependencies. An empty string means the entry is editable.
    /// </summary>
    static string Locked(NativeEntry entry, NativeWriteFacts facts)
    {
        var attributes = entry.Attributes;
        if (entry.Tags.Errors.Count > 0) return string.Join("; ", entry.Tags.Errors);
        if (attributes.ReadOnly == true || attributes.CharterReadOnly || attributes.GenericReadOnly)
            return LockReasonPolicy.ForReadOnlyTag(facts.EntrySynced, facts.Known, facts.Editable, facts.Reason, "The mod marks this setting read-only.");
        if (!facts.Known) return facts.Reason ?? "Sync state unknown";
        if (!facts.Editable) return facts.Reason ?? "This setting is locked here.";
        // An owner write is needed when the facts require it or when a connected client edits a
        // synced entry. Without a verified OwnerWrite, the edit is blocked.
        if ((facts.RequiresOwnerWrite || (facts.ConnectedAsClient && facts.EntrySynced)) && facts.OwnerWrite == null) return "No verified owner write path.";
        var dependency = EntryDependencies.Evaluate(entry.Entry);
        if (!dependency.Visible || !dependency.Enabled) return dependency.Reason;
        return "";
    }

    /// <summary>
    /// The ModDelegates codec uses the mod's own ObjToStr delegate, with a null result becoming "".
    /// Any other codec converts through TOML using the entry's setting type.
    /// </summary>
    string Serialize(NativeEntry entry, object value) => EditorSelector.Codec(entry.Shape, entry.Attributes) switch
    {
        CodecChoice.ModDelegates => (string)entry.Attributes.ObjToStr.DynamicInvoke(value) ?? "",
        _ => TomlTypeConverter.ConvertToString(value, entry.Entry.SettingType),
    };

    string Status(NativeEntry entry)
    {
        if (!writes.TryGetValue(entry.Entry, out var state))
            return "";
        if (state.Pending)
        {
            var confirmed = false;
            // A throwing confirmation callback counts as unconfirmed.
            try { confirmed = state.Confirmed?.Invoke() == true; } catch { }
            if (confirmed)
            {
                state.Pending = false;
                state.Message = "";
                state.MessageKey = "Applied";
                // The journal pairs the value captured at submit time with the current raw value.
                journal?.RecordConfirmed(new(entry.Entry, state.Before, entry.RawSerialized(), "OwnerReceipt"));
            }
            else if (Time.unscaledTime - state.Submitted > 30f)
            {
                // Only the message changes after 30 seconds. Pending stays true, so later calls
                // keep polling.
                state.MessageKey = "Not confirmed yet.";
            }
        }
        // A MessageKey is localized through text and takes priority over the raw Message.
        return state.MessageKey.Length > 0 ? text(state.MessageKey) : state.Message;
    }

    void Write(NativeEntry entry, string value)
    {
        // The write is silently dropped for hidden or non-browsable entries, or when the owning
        // plugin is not reported browsable.
        if (Hidden(entry.Entry) || entry.Tags.Attributes.Browsable == false || discovery.IsPluginBrowsable(discovery.Index.Find(entry.Entry.ConfigFile.ConfigFilePath)?.Owner?.Guid ?? "") != true)
        {
            return;
        }

        var before = entry.RawSerialized();
        var result = writer.TryWrite(entry.Entry, value);
        // Resubmitting the value that is already pending keeps the first record, including its
        // Before and Submitted, instead of restarting the wait.
        if (writes.TryGetValue(entry.Entry, out var previous)
            && previous.Pending
            && result.Decision?.Verdict == WriteVerdict.Write
            && result.Serialized == previous.Requested)
        {
            _ = Status(entry);
            dirty = true;
            return;
        }

        // Refusals that carry an error or reason get an empty key, so Status shows that text. A
        // refusal with neither shows "Edit refused".
        writes[entry.Entry] = new()
        {
            Before = before,
            Requested = result.Serialized ?? "",
            Pending = result.PendingAuthority,
            Confirmed = result.IsConfirmed,
            Submitted = Time.unscaledTime,
            Error = !result.Accepted && !result.PendingAuthority,
            Message = result.Error ?? result.Decision?.Reason ?? "",
            MessageKey = result.PendingAuthority ? "Waiting for the owner..."
                : !result.Accepted ? result.Error != null || result.Decision?.Reason != null ? "" : "Edit refused"
                : result.WasClamped ? "Applied within the allowed range" : "Applied",
        };
        if (result.Accepted)
            Acknowledge(entry.Entry);
        // Every view refreshes, since one write can change what other views display.
        foreach (var view in views.Values)
            view.RefreshEffective();
        dirty = true;
    }

    void Reset(NativeEntry entry)
    {
        // Entries whose custom drawer failed are not reset.
        if (failedDrawers.Contains(entry.Entry))
        {
            writes[entry.Entry] = new() { Error = true, MessageKey = "Reset skipped: this entry's custom drawer failed." };
            dirty = true;
            return;
        }
        WriteValue(entry, Attributes.Presentation.ResetTarget(entry.Attributes, entry.Entry.DefaultValue));
    }

    void WriteValue(NativeEntry entry, object value)
    {
        try { Write(entry, Serialize(entry, value)); }
        catch (System.Exception error)
        {
            // Serialization and write failures are shown with the innermost exception's message.
            writes[entry.Entry] = new() { Error = true, Message = error.GetBaseException().Message };
            dirty = true;
        }
    }

    void Rebuild()
    {
        var timing = new StallTiming(log);
        var presentationBefore = revision;
        // Counters are zeroed so the timing line reflects this rebuild only.
        timingFiles = timingEntries = timingRows = 0;
        // The finally block still reports timing when RebuildModel throws.
        try { RebuildModel(); }
        finally
        {
            if (timing.Enabled)
            {
                timing.Finish().Complete("Almanac.model", "open=" + IsOpen
                    + " productPage=" + essentialView
                    + " files=" + timingFiles
                    + " entries=" + timingEntries
                    + " rows=" + timingRows
                    + " presentationChanged=" + (revision != presentationBefore));
            }
        }
    }
}
