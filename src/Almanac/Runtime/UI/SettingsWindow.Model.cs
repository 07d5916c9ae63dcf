/*
 * Rebuilds the settings window's view model. It walks the ordered plugin groups and turns
 * features, presets, disk files, config entries, orphan keys, server-folded entries and world
 * entries into RowModel lists, appending everything that affects the display to one fingerprint
 * string. If that fingerprint matches the previous call, it returns before touching any widget.
 * Otherwise it increments revision and rebuilds the plugin list and the settings list, reusing
 * cached virtual rows by key. It then prunes the settingRows and rowModels caches and rewrites the
 * footer counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI
{
    public sealed partial class SettingsWindow : System.IDisposable
    {
        private void RebuildModel()
        {
            // Conflict data is refreshed first, so the Describe calls made for keybind rows later
            // in this method see current values.
            ZalraRia.Almanac.Runtime.UI.NativeKeyConflicts.Refresh();
            var groups = new List<(IndexGroup Group, List<RowModel> Rows)>();
            // The seed holds every view input. Filters and collapsed keys are sorted first, so two
            // sets with the same members give the same fingerprint whatever their insertion order.
            var fingerprintBuilder = new System.Text.StringBuilder(presentationLanguage + "|" + selected + "|" + queryText + "|" + string.Join(",", filters.OrderBy(value => value)) + "|" + showAdvanced + "|" + TierFingerprint() + "|" + rightWidth + "|" + string.Join(",", collapsed.OrderBy(value => value)));
            foreach (IndexGroup group in OrderedGroups())
            {
                // Skipped groups add nothing to the fingerprint or to the row lists.
                if (!InProductScope(group) || !discovery.IsPluginBrowsable(group.Key))
                    continue;
                var rows = new List<RowModel>();
                var serverRows = new List<RowModel>();
                if (essentialView && group.Key == productFilter) rows.Add(AllSettingsRow(group));
                AddFeatureRows(group, rows, fingerprintBuilder);
                AddPresetRows(group, rows, fingerprintBuilder);
                // Records where the file-derived rows begin, after any all-settings, feature and
                // preset rows, so AddServerRows can place server rows relative to them.
                int hostStart = rows.Count;
                foreach (IndexedFile file in group.Files)
                {
                    ++timingFiles;
                    // Unbound configs and data files yield at most one informational row, and
                    // never per-entry rows.
                    if (file.Kind is FileKind.UnboundConfig or FileKind.DataFile)
                    {
                        if (!essentialView) // raw data files are for the Advanced view
                        {
                        if (file.Kind == FileKind.UnboundConfig && preferences?.ShowUnboundFiles.Value == false) continue;
                        if (file.Kind == FileKind.UnboundConfig)
                        {
                            // Path, last-write ticks and length enter the fingerprint, so an
                            // on-disk edit forces a rebuild. If reading the metadata throws, that
                            // file simply adds nothing.
                            try { FileInfo info = new(file.Path); fingerprintBuilder.Append(file.Path).Append(info.LastWriteTimeUtc.Ticks).Append(info.Exists ? info.Length : 0L); }
                            catch { }
                        }
                        // Disk file rows appear only when no filter is active and the search
                        // matches.
                        if (filters.Count == 0 && Matches(group.DisplayName + " " + group.Key + " " + file.Path))
                            rows.Add(new RowModel { Key = "disk:" + file.Path, Title = file.DisplayName, File = file, Info = file.Kind == FileKind.UnboundConfig ? text("Unbound configuration (read-only)") : text("Registered data file: open it from the data tool") });
                        }
                        continue;
                    }
                    var hostRows = new List<RowModel>();
                    foreach (ConfigEntryBase entry in discovery.Entries(file.Path))
                    {
                        ++timingEntries;
                        // Any exception while building one entry drops only that entry's row; the
                        // empty catch below swallows it.
                        try
                        {
                            var native = new Editing.NativeEntry(entry);
                            Editing.NativeWriteFacts writeFacts = Facts(entry);
                            string reason = Locked(native, writeFacts);
                            bool hidden = Hidden(entry);
                            var presentation = EntryPresentation.Resolve(native, presentationLanguage, text);
                            string title = presentation.Label, raw = "", codecError = "", help = presentation.Help;
                            if (hidden || native.Attributes.Browsable == false) continue;
                            // A successful read clears a cached converter error. The write state
                            // is removed too, but only when it is not pending and its message is
                            // exactly that cached error.
                            try
                            {
                                raw = native.Text();
                                if (codecErrors.TryGetValue(entry, out string cachedCodecError))
                                {
                                    codecErrors.Remove(entry);
                                    if (writes.TryGetValue(entry, out WriteState state) && !state.Pending && state.Message == cachedCodecError)
                                        writes.Remove(entry);
                                }
                            }
                            catch (Exception exception)
                            {
                                // A failing converter does not hide the row: it becomes read-only,
                                // and the error text doubles as its raw value.
                                codecError = exception.GetBaseException().Message;
                                raw = text("Read-only: value converter failed") + " | " + codecError;
                            }
                            // The current raw value and the lock reason are part of the searchable
                            // text, so a user can find entries by value or by why they are locked.
                            bool match = Matches(group.DisplayName + " " + group.Key + " " + entry.Definition.Section + " " + entry.Definition.Key + " " + title + " " + presentation.Section + " " + help + " " + raw + " " + reason);
                            SettingTier tier = Tier(group, entry);
                            if (!match || !TierShows(tier, native, file, match, null))
                                continue;
                            // A pending write keeps its pending state and is only flagged as an
                            // error. Otherwise a fresh error-only write state replaces any
                            // existing one.
                            if (codecError.Length > 0)
                            {
                                codecErrors[entry] = codecError;
                                if (writes.TryGetValue(entry, out WriteState failed) && failed.Pending) failed.Error = true;
                                else writes[entry] = new WriteState { Error = true, Message = codecError };
                            }
                            // The first time an entry is seen, its serialized value is stored as
                            // the session baseline. The footer compares against it when no journal
                            // exists.
                            if (!session.ContainsKey(entry)) session[entry] = SafeRaw(entry);
                            // Modified means the serialized current value differs from the reset
                            // target converted to TOML text. Any exception counts as unmodified.
                            bool modified; try { modified = native.RawSerialized() != TomlTypeConverter.ConvertToString(ZalraRia.Almanac.Attributes.Presentation.ResetTarget(native.Attributes, entry.DefaultValue), entry.SettingType); } catch { modified = false; }
                            if (!PassFilters(native, writeFacts, modified, reason, group)) continue;
                            // Keys have the form "entry:<path>|<section>|<key>". When conversion
                            // failed, the row carries no native entry, only its attributes.
                            var model = new RowModel { Key = "entry:" + file.Path + "|" + entry.Definition.Section + "|" + entry.Definition.Key, Title = title, Native = codecError.Length > 0 ? null : native, Attributes = native.Attributes, Section = entry.Definition.Section, ShownSection = presentation.Section, CodecError = codecError, File = file, Info = help, Reason = reason, FileOnly = tier == SettingTier.FileOnly };
                            // Server-folded entries bypass section grouping. Their title is
                            // prefixed with the shown section, and they go to serverRows for
                            // AddServerRows. Only key, raw value and label enter the fingerprint.
                            if (ServerFolds(writeFacts)) { model.ServerSet = true; model.Title = presentation.Section + " / " + title; serverRows.Add(model); fingerprintBuilder.Append(model.Key).Append(raw).Append(presentation.Label); continue; }
                            hostRows.Add(model);
                            fingerprintBuilder.Append(model.Key).Append(raw).Append(reason).Append(Status(native)).Append(presentation.Label).Append(presentation.Section).Append(presentation.Help);
                        }
                        catch { }
                    }
                    // Rows without a native entry fall back to their stored attributes, or to
                    // empty EntryAttributes, and to their stored section when computing the
                    // heading.
                    foreach (IGrouping<string, RowModel> section in hostRows.GroupBy(row => ZalraRia.Almanac.Attributes.Presentation.Heading(row.Native?.Attributes ?? row.Attributes ?? new ZalraRia.Almanac.Attributes.EntryAttributes(), row.Native?.Entry.Definition.Section ?? row.Section)))
                    {
                        // The heading key is unique per file and heading, and it is what the
                        // collapsed set stores.
                        string sectionKey = "heading:" + file.Path + "|" + section.Key;
                        string sectionTitle = EntryPresentation.SectionTitle(text(section.Key), section.Select(row => row.ShownSection));
                        rows.Add(new RowModel { Key = sectionKey, Title = essentialView ? sectionTitle : (file.DisplayName + " / " + sectionTitle), Section = section.Key, File = file, Header = true });
                        // The header row is always added. While searching, collapsed sections are
                        // expanded so that matching entries stay visible.
                        if (Searching || !collapsed.Contains(sectionKey))
                            rows.AddRange(ZalraRia.Almanac.Attributes.Presentation.Sort(section, row => row.Native?.Attributes.Order ?? row.Attributes?.Order, row => row.Title));
                    }
                    // Orphan keys are listed only in the Advanced view, with showAdvanced on, no
                    // filters and a search match.
                    foreach (KeyValuePair<EntryKey, string> orphan in discovery.Orphans(file.Path))
                    {
                        if (!essentialView && showAdvanced && filters.Count == 0 && Matches(group.DisplayName + " " + orphan.Key + " " + orphan.Value))
                            rows.Add(new RowModel { Key = "orphan:" + file.Path + "|" + orphan.Key, Title = text("Unused key") + " " + orphan.Key, Info = orphan.Value + "\n" + text("No plugin bound this key; read-only.") });
                    }
                }
                AddServerRows(group, rows, serverRows, hostStart);
                AddWorldRows(group, rows, fingerprintBuilder);
                // A group with no rows survives only when ShowEmptyPlugins is true and its name or
                // key matches the search.
                if (rows.Count <= 0 && (preferences?.ShowEmptyPlugins.Value != true || !Matches(group.DisplayName + " " + group.Key))) continue;
                groups.Add((group, rows)); timingRows += rows.Count;
                // This runs after every row builder, so feature, preset, server and world rows
                // also affect the fingerprint.
                foreach (RowModel row in rows) fingerprintBuilder.Append(row.Key).Append(row.Title).Append(row.Info);
            }
            MergeCompanions(groups);
            // If the selected group disappeared, selection falls back to the first group. With no
            // groups, the default tuple has a null Group and selection becomes "".
            if (groups.All(item => item.Group.Key != selected)) selected = groups.FirstOrDefault().Group?.Key ?? "";
            string fingerprint = fingerprintBuilder.Append(selected).Append(string.Join("|", groups.Select(g => g.Group.Key + ":" + g.Rows.Count))).ToString();
            // Everything below runs only when something visible changed. The bumped revision is
            // passed to both SetRows calls.
            if (fingerprint == lastFingerprint) return; lastFingerprint = fingerprint; revision++;
            var plugRows = new List<KitVirtualRow>(); string family = "";
            for (int i = 0; i < groups.Count; i++)
            {
                // A copy of i is taken because a for-loop variable is shared by all closures.
                // Without it, every BindPlugin callback would see the final count.
                var item = groups[i]; int index = i;
                // A family header is inserted whenever adjacent groups differ in family. For
                // example, groups com.cyribex.a, com.cyribex.b and x.y give a "family:Cyribex#0"
                // header, two plugin rows, then a "family:Other plugins#2" header; the index
                // suffix keeps repeated headers unique.
                bool cyribex = item.Group.Key.StartsWith("com.cyribex.", StringComparison.Ordinal);
                string nextFamily = cyribex ? "Cyribex" : "Other plugins";
                if (nextFamily != family) { family = nextFamily; string label = cyribex ? text("Cyribex") : text("Other plugins"); plugRows.Add(new KitVirtualRow("family:" + nextFamily + "#" + i, 30f, rect => BindInfo(rect, label, ""), Clear)); }
                plugRows.Add(new KitVirtualRow(item.Group.Key, 40f, rect => BindPlugin(rect, item.Group, index), Clear));
            }
            plugins.SetRows(plugRows, revision);
            // With no match this is the default tuple, so the null-conditionals produce the
            // fallback heading and an empty row list.
            var current = groups.FirstOrDefault(g => g.Group.Key == selected);
            heading.text = current.Group?.DisplayName ?? text("No matching settings");
            RefreshCollapseAll(current.Rows?.Where(row => row.Header).Select(row => row.Key) ?? Enumerable.Empty<string>());
            var setRows = new List<KitVirtualRow>(); List<RowModel> shown = current.Rows ?? new List<RowModel>();
            if (filters.Contains("keybinds"))
            {
                // The keybinds filter replaces the selected group's rows with every native row
                // from all groups. It rewrites Title on those shared RowModel objects to add the
                // group name. Sorting case-insensitively by serialized value places identical
                // chords next to each other.
                shown = groups.SelectMany(g => g.Rows.Where(r => r.Native != null).Select(r => { r.Title = g.Group.DisplayName + " / " + r.Title; return r; })).OrderBy(r => r.Native.RawSerialized(), StringComparer.OrdinalIgnoreCase).ToList();
                foreach (RowModel row in shown) row.NativeConflict = ZalraRia.Almanac.Runtime.UI.NativeKeyConflicts.Describe(row.Native.Entry.BoxedValue);
                heading.text = text("Keybinds (shared chords are informational)");
            }
            foreach (RowModel row in shown)
            {
                // The checks run in order: preset, tier action, feature, world, world heading,
                // file info, then ordinary setting. The first match wins.
                if (row.Preset != null) { row.Index = setRows.Count; setRows.Add(new KitVirtualRow(row.Key, 76f, rect => BindPreset(rect, row), UnbindFeature)); continue; }
                if (row.Action.Length > 0) { row.Index = setRows.Count; setRows.Add(new KitVirtualRow(row.Key, 76f, rect => BindTierAction(rect, row), UnbindFeature)); continue; }
                if (row.FeatureId.Length > 0) { row.Index = setRows.Count; setRows.Add(new KitVirtualRow(row.Key, 76f, rect => BindFeature(rect, row), UnbindFeature)); continue; }
                if (row.World != null)
                {
                    row.Index = setRows.Count; rowModels[row.Key] = row;
                    // The height is 144 when the right panel is narrower than 620, otherwise 112,
                    // plus 40 for ranged values. For example, width 500 with a range gives 184.
                    float rowHeight = (rightWidth < 620f ? 144 : 112) + (new Editing.NativeEntry(row.World.Config).Shape.HasRange ? 40 : 0);
                    // A cached row is reused unless its height changed. The binder reads
                    // rowModels[key] at bind time, so a reused row still shows the newest model.
                    if (!settingRows.TryGetValue(row.Key, out KitVirtualRow cached) || cached.Height != rowHeight)
                    {
                        string key = row.Key;
                        settingRows[key] = cached = new KitVirtualRow(key, rowHeight, rect => BindWorld(rect, rowModels[key]), UnbindWorld);
                    }
                    setRows.Add(cached); continue;
                }
                if (row.WorldHeading) { setRows.Add(new KitVirtualRow(row.Key, 62f, rect => BindInfo(rect, row.Title, row.Info), Clear)); continue; }
                // An unbound file's info row is followed by the rows from AddDiskRows. These rows
                // get no Index and no rowModels entry.
                if (row.File?.Kind is FileKind.UnboundConfig or FileKind.DataFile) { setRows.Add(new KitVirtualRow(row.Key, 62f, rect => BindInfo(rect, row.Title, row.Info), Clear)); if (row.File.Kind == FileKind.UnboundConfig) AddDiskRows(setRows, row.File); continue; }
                row.Index = setRows.Count;
                rowModels[row.Key] = row;
                float height = RowHeight(row);
                if (!settingRows.TryGetValue(row.Key, out KitVirtualRow setting) || setting.Height != height)
                {
                    string key = row.Key;
                    settingRows[key] = setting = new KitVirtualRow(key, height, rect => BindSetting(rect, rowModels[key]), UnbindSetting);
                }
                setRows.Add(setting);
            }
            settings.SetRows(setRows, revision);
            // The scroll resets to the top only when the selected group changed.
            if (lastSelected != selected) { settings.Scroll.verticalNormalizedPosition = 1f; lastSelected = selected; }
            shownRows = shown.ToArray();
            // Displayed keys are limited to non-header rows that carry a native or world entry.
            displayedKeys = setRows.Where(row => rowModels.TryGetValue(row.Key, out RowModel model) && !model.Header && (model.Native != null || model.World != null)).Select(row => row.Key).ToArray();
            var retained = new HashSet<string>(setRows.Select(row => row.Key));
            // Cached rows and models for keys no longer shown are dropped, so the caches never
            // outgrow the current list.
            foreach (string key in settingRows.Keys.Where(key => !retained.Contains(key)).ToArray()) { settingRows.Remove(key); rowModels.Remove(key); }
            foreach (string key in rowModels.Keys.Where(key => !retained.Contains(key)).ToArray()) rowModels.Remove(key);
            // World writes count as pending only while their summary is empty and their watch is
            // pending.
            int pending = writes.Values.Count(w => w.Pending) + worldWrites.Values.Count(w => w.Summary.Length == 0 && w.Watch.Pending);
            // When a journal exists, its count wins. Otherwise the count is the number of entries
            // whose current value differs from the session baseline.
            int changed = journal?.Count ?? session.Count(pair => SafeRaw(pair.Key) != pair.Value);
            this.footer.text = text("Changes are applied through each mod's owner") + " | " + text("Settings changed this session") + ": " + changed + (pending > 0 ? " | " + text("Pending owner responses") + ": " + pending : "") + (journal?.RestartCount > 0 ? " | " + text("Need a restart") + ": " + journal.RestartCount : "") + (actionMessage.Length > 0 ? " | " + actionMessage : "");
            RefreshToolbarHelp();
        }

        /// <summary>
        /// An unreadable entry yields "", so its baseline and current value compare equal while
        /// both reads keep failing.
        /// </summary>
        private static string SafeRaw(ConfigEntryBase entry) { try { return new Editing.NativeEntry(entry).RawSerialized(); } catch { return ""; } }
    }
}
