/*
 * Builds the help and tooltip text, change highlights, collapse-all control, plain-text file
 * editor and preset rows for the settings window. RefreshLocalizedChrome re-captions the fixed
 * buttons and then refreshes the toolbar help and collapse-all label, so every caption follows the
 * current language. Mark compares each entry's serialized value with its reset default and its
 * value from before the session. Presets are listed by AddPresetRows, drawn by BindPreset and
 * applied by OpenPreset after a preview and a confirmation. Most actions that change what is shown
 * set the shared dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Almanac.Files;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI;

public sealed partial class SettingsWindow : IDisposable
{
  /// <summary>
  /// Builds a tooltip as newline-joined lines: description, owner, current value, default, range,
  /// unit, scope note, timing note, key conflict, then the caller's reason. Optional lines are
  /// added only when they have content.
  /// </summary>
  string SettingHelp(NativeEntry native, string description, string current, string reason)
  {
    description = EntryPresentation.Resolve(native, CrucibleUiPlugin.Language, text).Help;
    var parts = new List<string> { string.IsNullOrWhiteSpace(description) ? text("This mod did not supply a description.") : description };
    var file = discovery.Index.Find(native.Entry.ConfigFile.ConfigFilePath);
    parts.Add(SettingOwner(native));
    parts.Add(text("Current") + ": " + current);
    // The default is the attribute reset target converted to TOML text. If that conversion throws,
    // the Default line is left out and the rest of the help is still built.
    try { parts.Add(text("Default") + ": " + TomlTypeConverter.ConvertToString(ZalraRia.Almanac.Attributes.Presentation.ResetTarget(native.Attributes, native.Entry.DefaultValue), native.Entry.SettingType)); } catch { }
    if (native.Shape.HasRange) parts.Add(text("Range") + ": " + native.Shape.RangeMin.ToString("G", CultureInfo.InvariantCulture) + " - " + native.Shape.RangeMax.ToString("G", CultureInfo.InvariantCulture));
    if (!string.IsNullOrWhiteSpace(native.Attributes.Unit)) parts.Add(text("Unit") + ": " + native.Attributes.Unit);
    var facts = Facts(native.Entry);
    // When the facts are not known, scope stays null, so no scope line is added.
    var scope = facts.Known ? facts.DeclaredScope : null;
    if (scope == ConfigScope.Local) parts.Add(text("Each player sets this for themselves. It applies on this computer and is saved with your profile."));
    else if (scope == ConfigScope.Server) parts.Add(text("Set by the host; applies to everyone on the server. Your own value returns when you play alone."));
    else if (scope == ConfigScope.LockedCheat) parts.Add(text("Cheat set by the host; it works only where the server allows it, otherwise a safe value is used."));
    var timing = TimingNote(native, file);
    if (timing.Length > 0) parts.Add(timing);
    var conflict = NativeKeyConflicts.Describe(native.Entry.BoxedValue);
    if (conflict.Length > 0) parts.Add(conflict);
    if (!string.IsNullOrWhiteSpace(reason)) parts.Add(reason);
    return string.Join("\n", parts);
  }
  /// <summary>
  /// When an action is given, it comes first, with a blank line between it and the explanation.
  /// </summary>
  void Help(GameObject control, string title, string explanation, string action = "")
  {
    KitTooltip.Set(control, title, action.Length == 0 ? explanation : action + "\n\n" + explanation);
  }
  /// <summary>
  /// The matching is case-sensitive, so the lowercase ids and the capitalised "Filters", "Pin" and
  /// "Files" must match the button names exactly. Any other id gives an empty help string.
  /// </summary>
  string ToolbarHelp(string id)
  {
    return id switch
    {
      "profiles" => text("Save, preview, import or restore groups of settings. Applying a profile still checks each mod's permissions."),
      "convert" => text("Preview settings imported from supported mods before applying them. The producing mod validates each conversion."),
      "logging" => text("Choose console messages and log detail. These controls affect logging, not gameplay."),
      "data" => text("Edit data files registered by installed mods. Each mod validates and saves its own files."),
      "keybinds" => text("Show keyboard shortcuts and shared-key conflicts. This replaces the current filters."),
      "Filters" => text("Narrow the visible settings. Selected filters must all match; clear every selection to show all settings."),
      "Pin" => text("Pin or unpin the selected mod at the top of the list. This only changes your local display order."),
      "Files" => text("Manage the selected mod's configuration files, including reload, backups, reset and text editing. Permissions still apply."),
      _ => ""
    };
  }
  void RefreshToolbarHelp()
  {
    foreach (var button in tools)
    {
      // Strips the five-character "Tool_" prefix, so "Tool_Pin" becomes "Pin". Names without the
      // prefix are used as they are.
      var id = button.name.StartsWith("Tool_", StringComparison.Ordinal) ? button.name.Substring(5) : button.name;
      var label = button.GetComponentInChildren<TMP_Text>(true)?.text ?? id;
      if (id == "Pin")
      {
        // PinnedPlugins holds a comma-separated list, and each trimmed item is compared with the
        // selected plugin. With no preferences the list is an empty string, so nothing counts as
        // pinned.
        var pinned = (preferences?.PinnedPlugins.Value ?? "").Split(',').Any(value => LegacyPluginIds.Same(value.Trim(), selected));
        label = text(pinned ? "Unpin" : "Pin");
        var caption = button.GetComponentInChildren<TMP_Text>(true); if (caption != null) caption.text = label;
        // Pinning needs a selected plugin, so the button is disabled while the selection is empty.
        button.interactable = selected.Length > 0;
      }
      // The caption shows how many filters are active, for example "Filters (2)" with two
      // selected, and plain "Filters" with none.
      if (id == "Filters") { label = text("Filters") + (filters.Count > 0 ? " (" + filters.Count + ")" : ""); var caption = button.GetComponentInChildren<TMP_Text>(true); if (caption != null) caption.text = label; }
      var help = ToolbarHelp(id);
      // Lists the active filters by their readable labels through FilterLabel.
      if (id == "Filters" && filters.Count > 0) help += "\n" + text("Active filters") + ": " + string.Join(", ", filters.Select(FilterLabel));
      Help(button.gameObject, label, help);
    }
  }
  /// <summary>
  /// The ids and labels are parallel arrays matched by index, so "restart" at index 4 gives
  /// "Restart required". An unknown id is returned as it is, without translation.
  /// </summary>
  string FilterLabel(string id) { var ids = new[] { "changed", "session", "locked", "synced", "restart", "keybinds", "cyribex", "errors" }; var labels = new[] { "Changed from default", "Changed this session", "Locked", "Synced", "Restart required", "Keybinds", "Cyribex", "Errors" }; var at = Array.IndexOf(ids, id); return at >= 0 ? text(labels[at]) : id; }
  void LocalizedCaption(Button button, string key)
  {
    var caption = button?.GetComponentInChildren<TMP_Text>(true);
    if (caption != null) caption.text = text(key);
  }
  void RefreshLocalizedChrome()
  {
    // Re-runs the stored formatter so that an action message already on screen switches to the new
    // language.
    if (actionMessageText != null) actionMessage = actionMessageText();
    LocalizedCaption(close, "Close");
    if (close != null) Help(close.gameObject, text("Close"), text("Close the settings window. Accepted changes are already applied; changes requiring a restart are summarized first."));
    advanced?.SetLabels(text("Advanced on"), text("Advanced off"));
    advanced?.Tooltip(text("Advanced"), text("Show specialist settings. Search can still find matching advanced settings when this switch is off."));
    if (search != null)
    {
      if (search.Input.placeholder is TMP_Text hint) hint.text = text("Search settings");
      Help(search.Input.gameObject, text("Search settings"), text("Match all search words, quote an exact phrase, or exclude a word with a leading minus sign."));
    }
    foreach (var button in tools)
    {
      if (button == null) continue;
      // Pin and Filters are not captioned here because RefreshToolbarHelp sets their captions from
      // their state.
      switch (button.name.StartsWith("Tool_", StringComparison.Ordinal) ? button.name.Substring(5) : button.name)
      {
        case "profiles": LocalizedCaption(button, "Profiles"); break;
        case "convert": LocalizedCaption(button, "Convert"); break;
        case "logging": LocalizedCaption(button, "Logging"); break;
        case "data": LocalizedCaption(button, "Data"); break;
        case "keybinds": LocalizedCaption(button, "Keybinds"); break;
        case "Files": LocalizedCaption(button, "Files"); break;
      }
    }
    // This must run after the captions are set, because RefreshToolbarHelp reads each button's
    // caption to use as its tooltip title.
    RefreshToolbarHelp();
    // Passes the current sections again so that only the collapse-all label and visibility are
    // refreshed.
    RefreshCollapseAll(selectedSections);
  }
  /// <summary>
  /// Gets the mark from three texts: the current serialized value, the reset default and the value
  /// from before the session. The before-session value comes from the journal record that matches
  /// the path, section and key. Without a journal it comes from the in-memory session map. Any
  /// exception gives ChangeMark.Default, which means no highlight.
  /// </summary>
  ChangeMark Mark(NativeEntry native)
  {
    try
    {
      var entry = native.Entry;
      var current = native.RawSerialized();
      var defaultText = TomlTypeConverter.ConvertToString(ZalraRia.Almanac.Attributes.Presentation.ResetTarget(native.Attributes, entry.DefaultValue), entry.SettingType);
      var previous = journal?.Records.FirstOrDefault(row => row.Path == entry.ConfigFile.ConfigFilePath && row.Section == entry.Definition.Section && row.Key == entry.Definition.Key)?.BeforeSession;
      if (journal == null && session.TryGetValue(entry, out var memory)) previous = memory;
      return ChangeMarks.Of(current, defaultText, previous);
    }
    catch { return ChangeMark.Default; }
  }
  /// <summary>
  /// Highlighting is off only when the preference is explicitly false. With no preferences at all,
  /// marks are still coloured.
  /// </summary>
  internal Color MarkColor(NativeEntry native) { if (preferences?.HighlightChanges.Value == false) return Color.white; var mark = Mark(native); return mark == ChangeMark.Modified ? ModifiedColor : mark == ChangeMark.ChangedThisSession ? SessionColor : Color.white; }
  internal string MarkText(NativeEntry native) { if (preferences?.HighlightChanges.Value == false) return ""; var mark = Mark(native); return mark == ChangeMark.Modified ? " · " + text("Changed from default") : mark == ChangeMark.ChangedThisSession ? " · " + text("Changed this session") : ""; }
  /// <summary>
  /// Creates the collapse-all button and its tooltip, then registers it for keyboard focus.
  /// </summary>
  void BuildCollapseAll(RectTransform panel)
  {
    collapseAll = AlmanacButtons.Create(panel, "CollapseAll", text("Collapse all"), ToggleCollapseAll, Vector2.zero, new Vector2(130f, 28f));
    Help(collapseAll.gameObject, text("Collapse all"), text("Collapse or expand every settings section for the selected mod. Search results remain expanded."));
    window.Focusable(collapseAll, 4, 0);
  }

  /// <summary>
  /// If every section is collapsed, all of them expand. Otherwise all of them collapse, so a mix
  /// such as one collapsed out of three becomes all three collapsed.
  /// </summary>
  void ToggleCollapseAll()
  {
    if (selectedSections.Length == 0) return;
    var every = selectedSections.All(collapsed.Contains);
    if (every) foreach (var section in selectedSections) collapsed.Remove(section);
    else foreach (var section in selectedSections) collapsed.Add(section);
    dirty = true;
  }

  /// <summary>
  /// Stores the sections for ToggleCollapseAll. The button is shown only when there are at least
  /// two sections and no search is running, and it reads "Expand all" only when every section is
  /// collapsed.
  /// </summary>
  void RefreshCollapseAll(IEnumerable<string> sections)
  {
    selectedSections = sections.ToArray();
    if (collapseAll == null) return;
    collapseAll.gameObject.SetActive(selectedSections.Length > 1 && !Searching);
    var label = collapseAll.GetComponentInChildren<TMP_Text>(true);
    if (label != null) label.text = text(selectedSections.Length > 0 && selectedSections.All(collapsed.Contains) ? "Expand all" : "Collapse all");
  }

  /// <summary>
  /// Opens a file's visible entries as editable cfg text. The file must be in the index and live,
  /// and its owner must be browsable.
  /// </summary>
  void EditAsText(string path)
  {
    var file = discovery.Index.Find(path);
    if (file == null || discovery.LiveFile(path) == null || !discovery.IsPluginBrowsable(file.Owner?.Guid ?? ""))
    {
      SetActionText("This file is not a live configuration.");
      return;
    }
    // Remembers which entries were offered, keyed by section and key joined with a newline, so
    // that applying can find only those entries.
    var shown = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
    var rows = new List<CfgRow>();
    foreach (var entry in discovery.Entries(path))
    {
      try
      {
        var native = new NativeEntry(entry);
        // Hidden, non-browsable and failed-drawer entries are never offered. An entry that throws
        // while its row is built is skipped silently.
        if (Hidden(entry) || native.Attributes.Browsable == false || failedDrawers.Contains(entry)) continue;
        var locked = Locked(native, Facts(entry));
        shown[entry.Definition.Section + "\n" + entry.Definition.Key] = entry;
        // Locked rows carry a note giving the lock reason in the rendered text.
        rows.Add(new CfgRow(entry.Definition.Section, entry.Definition.Key, native.RawSerialized(), locked.Length > 0 ? text("Locked") + ": " + locked : null));
      }
      catch { }
    }
    if (rows.Count == 0) { SetActionText("No editable settings in this file."); return; }
    var title = text("Edit as text") + ": " + Path.GetFileName(path);
    // The first callback validates while typing and returns up to three plan errors joined
    // together. An empty string means the text is valid.
    KitAlmanacTextEditor.Open(window, title, CfgText.Render(rows), value =>
    {
      var plan = CfgText.Plan(rows, CfgText.Parse(value));
      return plan.Errors.Count > 0 ? string.Join("\n", plan.Errors.Take(3)) : "";
    }, value =>
    {
      // Parses and plans again on save. The first error is thrown so that the editor reports it
      // and nothing is written.
      var plan = CfgText.Plan(rows, CfgText.Parse(value));
      if (plan.Errors.Count > 0) throw new InvalidOperationException(plan.Errors[0]);
      var applied = 0; var skipped = 0;
      foreach (var change in plan.Changes)
      {
        if (!shown.TryGetValue(change.Section + "\n" + change.Key, out var entry)) { skipped++; continue; }
        var live = new NativeEntry(entry);
        // A change is skipped if its entry was not offered, has become hidden or locked, or now
        // holds a value other than the one shown when the editor opened. That last check stops a
        // later outside change from being overwritten.
        if (Hidden(entry) || Locked(live, Facts(entry)).Length > 0 || live.RawSerialized() != change.Before) { skipped++; continue; }
        Write(live, change.Value);
        // A write that recorded an error counts as skipped rather than applied.
        if (writes.TryGetValue(entry, out var write) && write.Error) skipped++; else applied++;
      }
      // A formatter is used so that the Applied and Skipped counts are rebuilt in the current
      // language.
      SetActionFormatter(() => text("Applied") + ": " + applied + " · " + text("Skipped") + ": " + skipped);
      dirty = true;
    }, syntax: AlmanacSyntax.Options(SyntaxKind.Cfg, window, title));
  }

  string PresetScope(AlmanacPresetChoice choice) => text(choice.Scope == ConfigScope.Local ? "Preset scope: Local" : "Preset scope: Host");
  /// <summary>
  /// Shows the owning group's display name when one matches the product, and the product id when
  /// none does.
  /// </summary>
  string PresetSummary(AlmanacPresetChoice choice) => string.Format(text("Preset owner: {0}"), discovery.Index.Groups.FirstOrDefault(group => group.Key == choice.Product)?.DisplayName ?? choice.Product) + " · " + PresetScope(choice);
  string PresetHelp(AlmanacPresetChoice choice) => PresetSummary(choice) + "\n" + text("Preview every listed change before applying. Only these settings are written; other preferences stay saved.");

  /// <summary>
  /// Adds one row for each catalogued preset of the group that matches the search. The search text
  /// covers the group name, title and help. Each row's id, title, help and availability reason are
  /// appended to the fingerprint.
  /// </summary>
  void AddPresetRows(IndexGroup group, List<RowModel> rows, StringBuilder fingerprint)
  {
    foreach (var choice in AlmanacPresetCatalog.For(group.Key))
    {
      var title = text(choice.Label);
      var help = PresetHelp(choice);
      if (!Matches(group.DisplayName + " " + title + " " + help)) continue;
      var reason = PresetAvailability(choice);
      rows.Add(new RowModel { Key = "preset:" + choice.Id, Title = title, Info = help, Reason = reason, Preset = choice });
      fingerprint.Append(choice.Id).Append(title).Append(help).Append(reason);
    }
  }

  /// <summary>
  /// Availability is checked again at bind time. An unavailable preset gets a disabled button, and
  /// its reason replaces the help in both the tooltip and the label below. Widths never go below
  /// 100, so a 300-wide row gives a 284-wide button.
  /// </summary>
  void BindPreset(RectTransform rect, RowModel row)
  {
    UnbindFeature(rect);
    var choice = row.Preset;
    var button = AlmanacButtons.Create(rect, "Preset_" + choice.Id, row.Title, () => OpenPreset(choice), Vector2.zero, new Vector2(Mathf.Max(100f, rect.rect.width - 16f), 32f));
    var availability = PresetAvailability(choice);
    var helpText = availability.Length > 0 ? availability : row.Info;
    button.interactable = availability.Length == 0;
    Help(button.gameObject, row.Title, helpText);
    Label(rect, "PresetHelp", availability.Length > 0 ? helpText : PresetSummary(choice), new Vector2(8f, -36f), new Vector2(Mathf.Max(100f, rect.rect.width - 16f), 36f), 14f);
    window.Focusable(button, 1, row.Index + 2);
  }

  /// <summary>
  /// A host-scope preset needs Crucible to be ready and this session to be a ready authority. After
  /// that the preset is previewed against the live entries, and any thrown error is turned into a
  /// readable reason; success returns an empty string.
  /// </summary>
  string PresetAvailability(AlmanacPresetChoice choice)
  {
    if (choice.Scope == ConfigScope.Server && (!Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Session.IsAuthority || !Cyribex.Crucible.Plugin.Session.AuthorityReady)) return text("Host presets must be applied on the owning host.");
    try { choice.Preview(PresetEntries(choice.Product)); return ""; }
    catch (Exception error) { return PresetFailureText(error); }
  }

  ConfigEntryBase[] PresetEntries(string product)
  {
    // Collects the entries from every file of the product's groups when the product is browsable.
    // Hidden and non-browsable entries are left out.
    return discovery.Index.Groups.Where(group => group.Key == product && discovery.IsPluginBrowsable(group.Key)).SelectMany(group => group.Files).SelectMany(file => discovery.Entries(file.Path)).Where(entry => !Hidden(entry) && new NativeEntry(entry).Attributes.Browsable != false).ToArray();
  }

  void PresetFailed(Exception error) { log?.Warning("Preset operation refused or failed: " + error); SetActionLiteral(PresetFailureText(error)); dirty = true; }

  /// <summary>
  /// Binding failures map to missing, ambiguous or mismatch messages. Ownership conflicts map to
  /// the host message, and every other error maps to a generic request to refresh the preview.
  /// </summary>
  string PresetFailureText(Exception error)
  {
    if (error is PresetBindingException binding) return binding.Failure == PresetBindingFailure.Missing ? text("Preset unavailable: a required setting is missing.") : binding.Failure == PresetBindingFailure.Ambiguous ? text("Preset unavailable: a setting has multiple bindings.") : text("Preset unavailable: a binding owner, file or scope does not match.");
    return text(error is ConfigPresetException conflict && conflict.Failure == ConfigPresetFailure.OwnershipConflict ? "Host presets must be applied on the owning host." : "Preset could not be applied. Refresh the preview.");
  }

  /// <summary>
  /// Previews the preset, shows each change as "label: before → after" and waits for confirmation.
  /// The window, selection and product filter are captured at preview time so that the confirm
  /// callback can detect changes made in the meantime.
  /// </summary>
  void OpenPreset(AlmanacPresetChoice choice)
  {
    if (!IsOpen) return;
    try
    {
      var preview = choice.Preview(PresetEntries(choice.Product));
      var parent = window; var selection = selected; var filterAtPreview = productFilter;
      var message = PresetHelp(choice) + "\n\n" + string.Join("\n", preview.Rows.Select(row => { var display = EntryPresentation.Resolve(new NativeEntry(row.Entry), presentationLanguage, text); return display.Label + ": " + PresetValue(row.Entry, row.Before) + " → " + PresetValue(row.Entry, row.After); }));
      KitAlmanacTextEditor.Confirm(window, text(choice.Label), message, () =>
      {
        try
        {
          var live = PresetEntries(choice.Product);
          // Refuses to apply if the window was disposed, closed or replaced, if the selection or
          // filter changed, or if any previewed entry is no longer present by reference among the
          // live entries.
          if (disposed || !IsOpen || !ReferenceEquals(parent, window) || selected != selection || productFilter != filterAtPreview || preview.Rows.Any(row => !live.Any(entry => ReferenceEquals(entry, row.Entry)))) throw new InvalidOperationException("Preset page or live entries changed after preview.");
          // The success message needs both synchronization and verification. A completion error is
          // only logged, because the preset has already been published.
          var result = preview.Apply(); SetActionText(result.Synchronized && result.Verified ? "Preset applied and saved." : "Preset published; verification or synchronization failed.");
          if (result.CompletionError != null) log?.Warning("Preset published but completion failed: " + result.CompletionError);
          foreach (var row in preview.Rows) Acknowledge(row.Entry);
          // Each affected file is refreshed once, even when several rows share it.
          foreach (var path in preview.Rows.Select(row => row.Entry.ConfigFile.ConfigFilePath).Distinct()) discovery.Refresh(path);
          dirty = true; lastFingerprint = "";
        }
        catch (Exception error) { PresetFailed(error); }
      });
    }
    catch (Exception error) { PresetFailed(error); }
  }

  /// <summary>
  /// A boolean setting whose text parses as a bool is shown as On or Off. Any other value goes
  /// through text unchanged in form.
  /// </summary>
  string PresetValue(ConfigEntryBase entry, string serialized) => entry.SettingType == typeof(bool) && bool.TryParse(serialized, out var flag) ? text(flag ? "On" : "Off") : text(serialized);

  public bool EssentialView => essentialView;

  /// <summary>
  /// Does nothing when the essential view is already off. Otherwise it leaves the essential view
  /// and marks the window for rebuild.
  /// </summary>
  public void ShowAllSettings()
  {
    if (!essentialView) return;
    essentialView = false;
    lastFingerprint = "";
    dirty = true;
  }

  public void ToggleServerRows(string group)
  {
    // Remove returns false when the group was not expanded, and the group is then added, so each
    // call flips its state.
    if (!serverExpanded.Remove(group)) serverExpanded.Add(group);
    lastFingerprint = "";
    dirty = true;
  }

  /// <summary>
  /// Describes each shown row as "kind|id|title". The kind is picked in this order: preset, action,
  /// feature, heading, world, info, server row, file only, then setting. A setting row uses
  /// section/key as its id, for example "setting|General/Speed|Speed".
  /// </summary>
  public IReadOnlyList<string> VisibleRows()
  {
    return shownRows.Select(row =>
    {
      var kind = row.Preset != null ? "preset" : row.Action.Length > 0 ? row.Action : row.FeatureId.Length > 0 ? "feature" : row.Header || row.WorldHeading ? "heading" : row.World is not null ? "world" : row.Native == null ? "info" : row.ServerSet ? "server-row" : row.FileOnly ? "file-only" : "setting";
      var id = row.Native != null ? row.Native.Entry.Definition.Section + "/" + row.Native.Entry.Definition.Key : row.Key;
      return kind + "|" + id + "|" + row.Title;
    }).ToArray();
  }

  public IReadOnlyList<string> ServerRowControls()
  {
    // Lists each server-set view as its row key followed by its usable controls, joined with
    // commas.
    return views.Values.Where(view => view.ServerSet).Select(view => view.RowKey + "|" + string.Join(",", view.UsableControls())).ToArray();
  }
}
