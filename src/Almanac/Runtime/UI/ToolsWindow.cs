/*
 * Builds and runs a Unity dialog with four pages: profiles, conversions, logging and data files.
 * All four pages share one virtual list, one name field and one text field. Open or a toolbar
 * button sets the page and calls Render. Render clears the focus and visible-row records, swaps
 * the shared text field's per-page draft, and hands the row list to the builder for the current
 * page. Each builder adds rows through Add or Toggle. Each row carries a bind callback that fills
 * a pooled ToolRow when the list shows it. Initialize must succeed before Render has anything to
 * draw into, and Tick must run each frame for scaling and list updates. Every click goes through
 * Guard, so an exception becomes status text instead of escaping.
 */
using BepInEx.Configuration;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Localization;
using ZalraRia.Almanac.Runtime.Profiles;
using ZalraRia.Almanac.Runtime.Utilities;
using ZalraRia.Almanac.Writing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI
{
    /// <summary>One dialog for settings profiles, supported conversions, logging controls and data files.</summary>
    public sealed class ToolsWindow : IDisposable
    {
        private readonly ConfigProfiles profiles;
        private readonly ConfigDiscovery discovery;
        private readonly Func<string> selectedPlugin;
        private readonly Func<ConfigEntryBase, bool> matchesFilter;
        /// <summary>
        /// Group keys toggled on while the capture scope is hand-picked; Selection checks each file
        /// owner's Guid against this set with ordinal comparison.
        /// </summary>
        private readonly HashSet<string> pickedPlugins = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the shared text field's contents per page, so switching pages restores what was
        /// typed. The data page hides the field and never stores a draft.
        /// </summary>
        private readonly Dictionary<string, string> inputDrafts = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<KitTextField> fields = new List<KitTextField>();
        /// <summary>
        /// Holds "id|title" entries for rows built by Add, returned by VisibleRows. Rows built by
        /// Toggle are not recorded here.
        /// </summary>
        private readonly List<string> shownRows = new List<string>();
        /// <summary>
        /// Row ids in display order, used by NavigateRow. Toggle always adds its id; Add adds it
        /// only when the row has a caption, a click handler and is usable.
        /// </summary>
        private readonly List<string> focusRows = new List<string>();
        /// <summary>
        /// Caches controls for each rect the virtual list hands out, so a reused rect keeps its
        /// title, button and toggle instead of creating new ones.
        /// </summary>
        private readonly Dictionary<RectTransform, ToolRow> rowViews = new Dictionary<RectTransform, ToolRow>();
        /// <summary>
        /// Preview rows chosen for the next Apply. It is filled with every Apply-outcome row by
        /// SetPreview and toggled one row at a time by the user.
        /// </summary>
        private readonly HashSet<ProfilePreviewRow> selected = new HashSet<ProfilePreviewRow>();
        /// <summary>Returns the current Almanac UI size used by the tools window.</summary>
        public Func<float> Scale { get; set; } = () => 1f;
        /// <summary>
        /// inputPage names the page whose text the path field currently holds; it is null after
        /// Release, which forces Render to reload the field.
        /// </summary>
        private string page = "profiles", inputPage;
        private string captureScope = "all";
        private bool includeKeys = true, includeAdvanced = true, changedOnly;
        private KitWindow window;
        private KitVirtualList list;
        private KitTextField name, path;
        private TMP_Text status;
        private ProfilePreview preview;
        private ConfigProfile profile;
        /// <summary>
        /// Incremented on every Render and passed to SetRows, so each row set carries a new number.
        /// </summary>
        private long revision;
        /// <summary>
        /// Previewed conversion plans keyed by registration id. A stored plan makes the Review and
        /// Apply rows appear, and the plan is removed after it is applied.
        /// </summary>
        private readonly Dictionary<string, ConversionPlan> conversionPlans = new Dictionary<string, ConversionPlan>();
        private readonly Func<string, string> translate;
        private readonly ConversionTools conversions = new ConversionTools();
        private readonly DataFileTools data = new DataFileTools();

        /// <summary>Creates the tools window.</summary>
        public ToolsWindow(ConfigProfiles profiles, ConfigDiscovery discovery, Func<string> selectedPlugin = null, Func<ConfigEntryBase, bool> matchesFilter = null, Func<string, string> translate = null)
        {
            // Missing callbacks get defaults: an empty selected-plugin id and identity
            // translation. matchesFilter may stay null, and then the filter scope captures no
            // entries.
            this.profiles = profiles; this.discovery = discovery; this.selectedPlugin = selectedPlugin ?? (() => ""); this.matchesFilter = matchesFilter; this.translate = translate ?? (value => value);
        }

        /// <summary>
        /// Every user-visible English string passes through here for translation.
        /// </summary>
        private string T(string english) => translate(english);
        /// <summary>
        /// Any id other than the three named ones is labelled Data.
        /// </summary>
        private string ToolLabel(string id) => id == "profiles" ? T("Profiles") : id == "convert" ? T("Convert") : id == "logging" ? T("Logging") : T("Data");
        /// <summary>
        /// Any unrecognised scope id is labelled Hand-picked.
        /// </summary>
        private string ScopeLabel(string id) => id == "all" ? T("All plugins") : id == "Cyribex" ? T("Cyribex") : id == "filter" ? T("Current filter") : id == "selected" ? T("Selected plugin") : T("Hand-picked");

        /// <summary>Gets whether the tools window is open.</summary>
        public bool IsOpen => window?.IsOpen ?? false;

        /// <summary>Gets the shared frame of the tools window.</summary>
        public KitWindow Window => window;

        /// <summary>Focuses the content search field, or the toolbar when the page shows no search.</summary>
        public void FocusSearch()
        {
            // The path field is hidden on the data page, so focus falls back to the toolbar there.
            if (path?.Rect.gameObject.activeInHierarchy ?? false)
                EventSystem.current?.SetSelectedGameObject(path.Input.gameObject);
            else
                FocusToolbar();
        }

        /// <summary>Focuses the toolbar so arrow keys move along the top row of buttons.</summary>
        public void FocusToolbar()
        {
            // Initialize names toolbar buttons "Tool" plus the page id, so this finds the first
            // toolbar button, the one for the profiles page.
            Button button = window?.Panel?.Find("Toolprofiles")?.GetComponent<Button>();
            if (button != null) EventSystem.current?.SetSelectedGameObject(button.gameObject);
        }

        /// <summary>Moves focus to the row above or below the focused setting row.</summary>
        public bool NavigateRow(int delta)
        {
            // Works only while focus sits inside the list's content. When focus is elsewhere it
            // returns false so the caller can handle the key.
            if (list == null || focusRows.Count == 0) return false;
            GameObject focused = EventSystem.current?.currentSelectedGameObject;
            if (focused == null || !focused.transform.IsChildOf(list.Content)) return false;
            // The list is ticked before FocusedKey is read and looked up in focusRows.
            list.Tick();
            int current = focusRows.IndexOf(list.FocusedKey);
            if (current < 0) return false;
            // Only the sign of delta counts: -3 moves one row up and 2 moves one row down. With
            // rows [scope, keys, advanced] and keys focused, delta 1 moves to advanced. From the
            // last row it returns false rather than wrapping.
            int next = current + (delta < 0 ? -1 : 1);
            if (next < 0 || next >= focusRows.Count) return false;
            list.Focus(focusRows[next]);
            return true;
        }

        /// <summary>Opens one named Almanac tool.</summary>
        public void Open(string tool)
        {
            // The page is stored before Initialize, so the first Render after creation shows the
            // requested tool.
            page = tool;
            if (!Initialize()) return;
            window.Open(); Render();
        }

        /// <summary>Closes the tools window.</summary>
        public void Close() => window?.Close();

        private bool Initialize()
        {
            // Reuses the existing frame while its panel still exists. Otherwise Release clears any
            // leftover fields, list and pooled rows before the frame is rebuilt.
            if (window?.Panel != null) return true;
            Release();
            window = KitWindow.Create("Almanac tools", new Vector2(1000, 700));
            // KitWindow.Create can return null; Open then does nothing.
            if (window == null) return false;
            RectTransform panel = window.Panel;
            TMP_Text title = Label(panel, "Title", T("Almanac tools"), new Vector2(20, -15), new Vector2(750, 28));
            if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            Button(panel, "Close", T("Close"), Close, new Vector2(895, -15), new Vector2(80, 30));
            string[] pages = { "profiles", "convert", "logging", "data" };
            for (int index = 0; index < pages.Length; index++)
            {
                // Copies id per iteration so each lambda captures its own page. The buttons sit
                // 240 units apart, at x = 20, 260, 500 and 740.
                string id = pages[index]; Button(panel, "Tool" + id, ToolLabel(id), () => { page = id; Render(); }, new Vector2(20 + index * 240, -55), new Vector2(225, 32));
            }
            // Focus grid places the name field at column 0 and the path field at column 1, both on
            // row 2, below the toolbar on row 1.
            name = KitTextField.Create(panel, "ProfileName", KitFieldMode.Free, new Vector2(20, -98), new Vector2(250, 32), T("Profile name"));
            name.Text = T("My settings"); fields.Add(name); window.Focusable(name.Input, 0, 2);
            path = KitTextField.Create(panel, "ProfilePath", KitFieldMode.Free, new Vector2(285, -98), new Vector2(690, 32), T("Import/export JSON path")); fields.Add(path); window.Focusable(path.Input, 1, 2);
            // The virtual list creates row rects through RowRect and fills them later through each
            // row's bind callback.
            list = KitVirtualList.Create(panel, "Tools", new Vector2(955, 495), RowRect);
            Position(list.Root, new Vector2(20, -145));
            // Status line used by Notice for every result and error message.
            status = Label(panel, "Status", "", new Vector2(20, -650), new Vector2(955, 35));
            return true;
        }

        /// <summary>Runs per-frame scaling and list updates.</summary>
        public void Tick()
        {
            // Does nothing while closed, so a closed window costs nothing per frame.
            if (!IsOpen) return;
            ApplyScale();
            list?.Tick();
        }

        private void ApplyScale()
        {
            // Needs a RectTransform parent to measure the available area; without one no scaling
            // is applied.
            RectTransform panel = window.Panel; if (panel == null || !(panel.parent is RectTransform area)) return;
            // Bounds the requested UI size so the 1000 by 700 panel fits the parent area.
            float scale = WindowScale.Bounded(Scale(), 1000, 700, area.rect.width, area.rect.height);
            // The transform is written only when the scale actually changes, not on every frame.
            if (!Mathf.Approximately(panel.localScale.x, scale)) panel.localScale = new Vector3(scale, scale, 1);
        }

        private void Render()
        {
            if (list == null) return;
            // Both lists are rebuilt by the Add and Toggle calls below, so stale ids from the
            // previous page cannot linger.
            focusRows.Clear(); shownRows.Clear();
            List<KitVirtualRow> rows = new List<KitVirtualRow>();
            // On a page change, the outgoing page's text is saved and the incoming page's draft is
            // restored. If no draft exists, profiles defaults to export.json in the profiles
            // directory, logging to the current console filter rules, and convert to empty.
            if (inputPage != page)
            {
                if (inputPage != null && inputPage != "data") inputDrafts[inputPage] = path.Text;
                if (page != "data") path.Text = inputDrafts.TryGetValue(page, out string draft) ? draft : page == "profiles" ? Path.Combine(profiles.ProfilesDirectory, "export.json") : page == "logging" ? CyribexLogging.ConsoleFilter.Format() : "";
                inputPage = page;
            }
            // The name field is only meaningful for profiles, and the path field is hidden on the
            // data page.
            name.Rect.gameObject.SetActive(page == "profiles"); path.Rect.gameObject.SetActive(page != "data");
            KitTooltip.Set(name.Input.gameObject, T("Profile name"), T("Name the profile to save or import. Existing profile names are not overwritten."));
            // One field serves three meanings: an import/export path, conversion choices, or
            // console rules. Its tooltip and placeholder are rewritten to match the page.
            string help = page == "convert" ? T("Enter only the choices requested by the conversion preview, separated by semicolons. Review the complete plan before applying.") : page == "logging" ? T("Enter console filter rules here before choosing Use text. Rules use source=level, separated by semicolons.") : T("Full JSON path for importing or exporting a profile. Existing export files are not overwritten.");
            string placeholderText = page == "convert" ? T("Conversion choices") : page == "logging" ? T("Console rules") : T("Import/export JSON path");
            if (path.Input.placeholder is TMP_Text placeholder) placeholder.text = placeholderText;
            KitTooltip.Set(path.Input.gameObject, placeholderText, help);
            // A page id other than the four known ones produces an empty list.
            if (page == "profiles") ProfileRows(rows); else if (page == "convert") ConversionRows(rows); else if (page == "logging") LoggingRows(rows); else if (page == "data") DataRows(rows);
            list.SetRows(rows, ++revision);
        }

        private void ProfileRows(List<KitVirtualRow> rows)
        {
            // Each click advances the scope in the order all, Cyribex, filter, selected,
            // hand-picked, then back to all. An unknown value has index -1, so it moves to "all".
            Add(rows, "scope", T("Capture:") + " " + ScopeLabel(captureScope), T("Change"), () => { string[] scopes = { "all", "Cyribex", "filter", "selected", "handpicked" }; captureScope = scopes[(Array.IndexOf(scopes, captureScope) + 1) % scopes.Length]; Render(); });
            // One toggle per discovered plugin group, shown only while the hand-picked scope is
            // active.
            if (captureScope == "handpicked") foreach (Almanac.Index.IndexGroup group in discovery.Index.Groups.Where(group => group.Kind == Almanac.Index.GroupKind.Plugin))
                {
                    // HashSet.Add returns false when the key is already present, so a second click
                    // removes it, making this a toggle.
                    string plugin = group.Key; Toggle(rows, "pick:" + plugin, group.DisplayName, pickedPlugins.Contains(plugin), () => { if (!pickedPlugins.Add(plugin)) pickedPlugins.Remove(plugin); Render(); }); }
            Toggle(rows, "keys", T("Include keybinds"), includeKeys, () => { includeKeys = !includeKeys; Render(); });
            Toggle(rows, "advanced", T("Include advanced"), includeAdvanced, () => { includeAdvanced = !includeAdvanced; Render(); });
            Toggle(rows, "changed", T("Capture only changed values"), changedOnly, () => { changedOnly = !changedOnly; Render(); });
            // The captured profile is kept in profile even if saving fails, which makes the Export
            // row usable.
            Add(rows, "capture", T("Save chosen local values as a named profile."), T("Save"), () => { profile = profiles.Capture(name.Text, Selection()); SafeWriteResult saved = profiles.Save(profile); Notice(saved.Success ? T("Profile saved.") : saved.Error ?? T("Save failed.")); Render(); });
            // Only previews a capture; nothing is applied until the Apply row is used.
            Add(rows, "defaults", T("Defaults is computed from currently discovered settings."), T("Preview"), () => SetPreview(profiles.Capture("Defaults", Selection(), true)));
            // The Undo button is enabled only while profiles.CanUndo was true at render time.
            Add(rows, "undo", T("Undo the last applied profile."), T("Undo"), () => ShowApply(profiles.Undo()), profiles.CanUndo);
            Add(rows, "import", T("Import JSON from the path above; an existing name is refused."), T("Import"), () => { SafeWriteResult write = profiles.Import(path.Text, name.Text); Notice(write.Success ? T("Profile imported.") : write.Error ?? T("Import failed.")); Render(); });
            // Enabled only once a profile exists. The throw is caught by Guard and shown as status
            // text. No Render follows an export, because the rows do not change.
            Add(rows, "export", T("Export the current preview's profile; an existing destination is refused."), T("Export"), () => { SafeWriteResult write = profiles.Export(profile ?? throw new InvalidOperationException(T("Preview a profile first.")), path.Text); Notice(write.Success ? T("Profile exported.") : write.Error ?? T("Export failed.")); }, profile != null);
            // One row per saved profile name; choosing it loads and previews that profile.
            foreach (string profileName in profiles.List()) { Add(rows, "load:" + profileName, profileName, T("Preview"), () => SetPreview(profiles.Load(profileName))); }
            // Apply and per-value rows exist only after a preview has been made.
            if (preview == null) return;
            // Passes membership in selected as the filter, so only rows still marked Selected are
            // applied.
            Add(rows, "apply", T("Apply selected preview rows. Remote server values are excluded."), T("Apply"), () => ShowApply(profiles.Apply(preview, row => selected.Contains(row))));
            // A running counter gives every preview row a unique id (preview:0, preview:1, …)
            // across both toggle and plain rows.
            int shown = 0;
            foreach (ProfilePreviewRow row in preview.Rows)
            {
                bool apply = row.Outcome == ProfileOutcome.Apply;
                // Example label: "Plug / General / Speed" on one line, then "Apply: 1 → 2
                // (clamped) " followed by the reason. A null current value shows "?", and a null
                // target falls back to the stored value.
                string label = row.Value.Plugin + " / " + row.Value.Section + " / " + row.Value.Key + "\n" + row.Outcome + ": " + (row.Current ?? "?") + " → " + (row.Target ?? row.Value.Value) + (row.WasClamped ? " (" + T("clamped") + ")" : "") + (row.RequiresRestart ? " (" + T("restart") + ")" : "") + " " + row.Reason;
                // Only Apply-outcome rows can be toggled; the rest are disabled rows captioned
                // with their outcome name.
                if (apply) Toggle(rows, "preview:" + shown++, label, selected.Contains(row), () => { if (!selected.Add(row)) selected.Remove(row); Render(); }, 88f, T("Selected"), T("Excluded"));
                else Add(rows, "preview:" + shown++, label, row.Outcome.ToString(), null, false, 88f);
            }
        }

        /// <summary>
        /// Builds capture rules from the toggles and scope. Files pass when the scope is all or
        /// filter, when a Cyribex-scope owner Guid starts with "com.cyribex.", when the owner Guid
        /// equals the selected plugin, or when the Guid is hand-picked. Entries are narrowed only
        /// by the filter scope, and a file without an owner passes only the all and filter scopes.
        /// </summary>
        private ProfileSelection Selection() => new ProfileSelection
        {
            IncludeKeybinds = includeKeys,
            IncludeAdvanced = includeAdvanced,
            OnlyChangedFromDefault = changedOnly,
            File = file => captureScope == "all" || captureScope == "filter" || (captureScope == "Cyribex" && (file.Owner?.Guid.StartsWith("com.cyribex.", StringComparison.Ordinal) ?? false)) || (captureScope == "selected" && file.Owner?.Guid == selectedPlugin()) || (captureScope == "handpicked" && file.Owner != null && pickedPlugins.Contains(file.Owner.Guid)),
            Entry = (_, entry) => captureScope != "filter" || (matchesFilter?.Invoke(entry) ?? false)
        };

        /// <summary>
        /// Replacing the preview drops the previous selection and preselects every Apply-outcome
        /// row, so Apply uses all suggested changes unless the user deselects some.
        /// </summary>
        private void SetPreview(ConfigProfile value)
        {
            profile = value; preview = profiles.Preview(value); selected.Clear();
            foreach (ProfilePreviewRow row in preview.Rows) if (row.Outcome == ProfileOutcome.Apply) selected.Add(row);
            Notice(T("Review each value, then Apply.")); Render();
        }

        private void ShowApply(ProfileApplyResult result)
        {
            // Re-previews the same profile after applying or undoing, so current values and
            // outcomes reflect the new state; without a profile it just redraws.
            if (profile != null) SetPreview(profile); else Render();
            // Example on success: "Applied: 3 · Skipped: 1", followed by any restoration errors
            // joined with semicolons.
            Notice((result.Success ? T("Applied") + ": " + result.Applied + " · " + T("Skipped") + ": " + result.Skipped : T("Refused") + ": " + result.Error) + (result.RollbackErrors.Count > 0 ? "; " + T("restoration") + ": " + string.Join("; ", result.RollbackErrors) : ""));
        }

        private void ConversionRows(List<KitVirtualRow> rows)
        {
            IReadOnlyList<ConversionOption> options = conversions.List();
            // With nothing registered, a single disabled row is shown and no conversion rows
            // follow.
            if (options.Count == 0) { Add(rows, "none", T("No installed product has registered a conversion."), null, null, true); return; }
            foreach (ConversionOption option in options)
            {
                ConversionRegistration descriptor = option.Registration;
                // Preview stores the plan under the registration id and writes its description to
                // the status line. The button is enabled only when option.Available.
                Add(rows, "conversion:" + descriptor.Id, descriptor.SourceName + " → " + descriptor.ProductId + " " + option.StepAsideNotice, T("Preview"), () => { conversionPlans[descriptor.Id] = conversions.Preview(descriptor); Notice(Describe(conversionPlans[descriptor.Id].Preview)); Render(); }, option.Available);
                if (conversionPlans.TryGetValue(descriptor.Id, out ConversionPlan plan))
                {
                    // Opens the plan description in the text editor with a validator that always
                    // returns empty text and a save callback that does nothing.
                    Add(rows, "review:" + descriptor.Id, T("Review the complete conversion plan and required choices."), T("Review"), () => KitAlmanacTextEditor.Open(window, descriptor.SourceName, Describe(plan.Preview), _ => "", _ => { }, true));
                    // Parses the shared text as "target=source" pairs split on ';', cutting at the
                    // first '='. For example, "a=x; b = y=z" becomes a→x and b→"y=z". Pieces
                    // without '=' or starting with '=' are ignored, and a repeated target keeps
                    // its last value. The plan is discarded afterwards, so another apply needs a
                    // fresh preview.
                    Add(rows, "apply:" + descriptor.Id, T("Apply the reviewed values. Write each choice above as target=source (a key binding as binding:target=shortcut), separated by semicolons."), T("Apply"), () => { Dictionary<string, string> selections = new Dictionary<string, string>(StringComparer.Ordinal); foreach (string pair in path.Text.Split(';')) { int equals = pair.IndexOf('='); if (equals > 0) selections[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim(); } object applied = conversions.Apply(plan, selections); Notice(Describe(applied)); conversionPlans.Remove(descriptor.Id); Render(); }, option.Available, 100f);
                }
            }
        }

        /// <summary>The live step-aside report: what stays off, for which reason, and on whose authority. Read-only.</summary>
        private void CompatibilityRows(List<KitVirtualRow> rows)
        {
            // Header row with no action; the rows below it are likewise display-only.
            Add(rows, "compat", T("Compatibility") + "\n" + T("CyriBex parts that stay off because another installed mod covers them. Remove that mod to use them; this list is read-only."), null, null, true, 64f);
            IReadOnlyList<StepAsideReport> reports;
            // A failure reading the reports becomes one row holding the base exception message,
            // instead of breaking the whole page.
            try { reports = CyribexStepAside.Reports(); }
            catch (Exception ex) { Add(rows, "compat:error", ex.GetBaseException().Message, null, null, true); return; }
            if (reports.Count == 0) { Add(rows, "compat:none", T("Nothing has stepped aside."), null, null, true); return; }
            // Row id joins product, module and source Guid, so each report gets its own row. A
            // whole-product report names the source mod twice in the sentence.
            foreach (StepAsideReport report in reports)
                Add(rows, "compat:" + report.ProductId + "#" + report.ModuleId + "|" + report.Source.Guid, string.Format(report.WholeProduct ? T("{0}: the whole mod is off because {1} is installed.") : T("{0}: {1} is off because {2} is installed."), report.ProductName, report.WholeProduct ? report.Source.Name : report.ModuleName, report.Source.Name), null, null, true);
        }

        private void LoggingRows(List<KitVirtualRow> rows)
        {
            // The logging page opens with the compatibility section, which is built only here.
            CompatibilityRows(rows);
            // Steps to the next verbosity value in enum order and wraps after the last. An
            // unrecognised current level gives index -1 and jumps to the first value.
            Add(rows, "level", T("Cyribex verbosity") + ": " + CyribexLogging.Policy.Level, T("Change"), () => { LogVerbosity[] levels = (LogVerbosity[])Enum.GetValues(typeof(LogVerbosity)); int index = Array.IndexOf(levels, CyribexLogging.Policy.Level); CyribexLogging.SetLevel(levels[(index + 1) % levels.Length]); Render(); });
            Toggle(rows, "filter", T("Console filter"), CyribexLogging.ConsoleFilter.Enabled, () => { CyribexLogging.SetConsoleEnabled(!CyribexLogging.ConsoleFilter.Enabled); Render(); });
            // "Use text" applies whatever is in the shared text field as the complete console rule
            // set.
            Add(rows, "rules", T("Rules") + ": " + CyribexLogging.ConsoleFilter.Format(), T("Use text"), () => { CyribexLogging.SetConsoleRules(path.Text); Notice(T("Console rules saved.")); Render(); });
            Toggle(rows, "disk", T("Filter disk log"), CyribexLogging.FilterDiskEnabled, () => { CyribexLogging.SetFilterDisk(!CyribexLogging.FilterDiskEnabled); Render(); }, 46f, null, null);
            // Lists every BepInEx log source, every source with counters, and the "*" wildcard,
            // without duplicates (ignoring case) and sorted alphabetically.
            IOrderedEnumerable<string> sources = BepInEx.Logging.Logger.Sources.Select(source => source.SourceName).Concat(CyribexLogging.SourceCounters.Select(counter => counter.Source)).Concat(new[] { "*" }).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(source => source, StringComparer.OrdinalIgnoreCase);
            // Counters are looked up ignoring case; a source without counters shows zero written
            // and zero hidden.
            Dictionary<string, LogSourceCounts> counters = CyribexLogging.SourceCounters.ToDictionary(counter => counter.Source, StringComparer.OrdinalIgnoreCase);
            foreach (string sourceId in sources)
            {
                ConsoleFilterLevel level = CyribexLogging.ConsoleFilter.LevelFor(sourceId); counters.TryGetValue(sourceId, out LogSourceCounts count);
                // Copies the current rules, sets this source to the level after the one captured
                // at render time, and applies them again as one "source=level;…" string. Other
                // sources keep their rules.
                Add(rows, "source:" + sourceId, sourceId + "  " + T("written") + " " + (count?.Written ?? 0) + " / " + T("hidden") + " " + (count?.Hidden ?? 0) + "  " + level, T("Change"), () => { Dictionary<string, ConsoleFilterLevel> rules = CyribexLogging.ConsoleFilter.Rules.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase); ConsoleFilterLevel[] levels = (ConsoleFilterLevel[])Enum.GetValues(typeof(ConsoleFilterLevel)); rules[sourceId] = levels[(Array.IndexOf(levels, level) + 1) % levels.Length]; CyribexLogging.SetConsoleRules(string.Join(";", rules.Select(pair => pair.Key + "=" + pair.Value))); Render(); });
            }
            // One verbosity row per discovered plugin group, keyed by its display name rather than
            // its Guid.
            foreach (Almanac.Index.IndexGroup group in discovery.Index.Groups.Where(group => group.Kind == Almanac.Index.GroupKind.Plugin))
            {
                string product = group.DisplayName; Add(rows, "product:" + product, product + " " + T("verbosity") + ": " + CyribexLogging.Policy.LevelFor(product), T("Change"), () => { LogVerbosity[] levels = (LogVerbosity[])Enum.GetValues(typeof(LogVerbosity)); CyribexLogging.SetProductLevel(product, levels[(Array.IndexOf(levels, CyribexLogging.Policy.LevelFor(product)) + 1) % levels.Length]); Render(); });
            }
        }

        private void DataRows(List<KitVirtualRow> rows)
        {
            // With no registered data files, a single disabled notice row replaces the list.
            if (data.List().Count == 0) { Add(rows, "none", T("No installed product has registered an editable data file."), null, null, true); return; }
            foreach (DataFileRegistration descriptor in data.List())
            {
                Add(rows, "data:" + descriptor.ProductId + ":" + descriptor.Name, descriptor.ProductId + " / " + descriptor.Name, T("Open"), () => {
                    DataFileDocument document = data.Read(descriptor);
                    // Detects the syntax kind once from the file name and original text; that kind
                    // drives both validation and the editor options.
                    SyntaxKind kind = TextSyntax.Detect(descriptor.Name, document.Original);
                    // The editor's validator checks syntax first. Only when syntax passes does it
                    // ask the product to validate, joining its messages with newlines and turning
                    // any exception into its base message. On save, a refused Apply throws, and a
                    // successful one posts a saved notice.
                    KitAlmanacTextEditor.Open(window, descriptor.Name, document.Original, value => { string failure = AlmanacSyntax.Error(value, kind); if (failure.Length > 0) return failure; try { return string.Join("\n", data.Validate(document, value)); } catch (Exception ex) { return ex.GetBaseException().Message; } }, value => { if (!data.Apply(document, value)) throw new InvalidOperationException(T("The product refused this data-file edit.")); Notice(T("Data file saved.")); }, false, AlmanacSyntax.Options(kind, window, descriptor.Name, AlmanacSyntax.HasTable(document.Original)));
                }, true);
            }
        }

        /// <summary>Occurs when the user chooses to shape one product-owned data file.</summary>
        public event Action<DataFileRegistration> DataFileRequested;

        private string Describe(object value)
        {
            // Builds one line per planned value, such as "a → b = 5", then invalid, skipped and
            // choice-required lines. Each conflict needs an explicit choice in the Apply text.
            if (value is ConversionPreview preview) return string.Join("\n", preview.Values.Select(item => item.SourceId + " → " + item.TargetId + " = " + item.Value).Concat(preview.Errors.Select(error => T("Invalid") + ": " + error)).Concat(preview.Unknown.Select(error => T("Skipped") + ": " + error)).Concat(preview.Conflicts.Concat(preview.BindingConflicts).Select(conflict => T("Choice required") + ": " + conflict.TargetId)));
            if (value is ConversionResult result) return T("Applied") + ": " + result.Written + " · " + T("Backup") + ": " + (result.BackedUp ? T("created") : T("absent"));
            // The drawer import forms reuse the description of their inner preview or result and
            // add the source hash or the backup path.
            if (value is DrawerImportPreview drawerPreview) return Describe(drawerPreview.Preview) + "\n" + T("Source SHA256") + " " + drawerPreview.SourceSha256;
            if (value is DrawerImportResult drawerResult) return Describe(drawerResult.Result) + "\n" + T("Backup") + " " + drawerResult.BackupPath;
            return value?.ToString() ?? T("No result.");
        }
        /// <summary>
        /// Does nothing before Initialize creates the status label; a null message clears the line.
        /// </summary>
        private void Notice(string value) { if (status != null) status.text = value ?? ""; }
        /// <summary>
        /// Every button and toggle action runs through here, so any exception becomes a status
        /// message and is not rethrown.
        /// </summary>
        private void Guard(Action action) { try { action(); } catch (Exception ex) { Notice(ex.GetBaseException().Message); } }

        private void Toggle(List<KitVirtualRow> rows, string id, string title, bool value, Action change, float height = 46f, string on = null, string off = null)
        {
            focusRows.Add(id);
            // List rows are placed in the focus grid from row 4 onward, after the toolbar and
            // field rows. The first list row lands on grid row 4, the tenth on row 13.
            int focusRow = rows.Count + 4;
            rows.Add(new KitVirtualRow(id, height, rect =>
            {
                // The view is created only the first time the list shows this rect; later binds
                // reuse it.
                if (!rowViews.TryGetValue(rect, out ToolRow row))
                {
                    row = new ToolRow(rect);
                    rowViews.Add(rect, row);
                }
                // Clears focus registration for both controls first, because a reused rect may
                // have been a button row before.
                window?.Unfocusable(row.Button);
                window?.Unfocusable(row.Toggle.Button);
                row.Title.text = title;
                row.Button.gameObject.SetActive(false);
                row.Toggle.Button.gameObject.SetActive(true);
                row.Toggle.SetLabels(on ?? T("On"), off ?? T("Off"));
                row.Toggle.SetValue(value);
                // Reassigned on every bind, so a reused view calls the current row's action and
                // not one left over from an earlier row.
                row.ToggleChanged = () => Guard(change);
                window?.Focusable(row.Toggle.Button, 0, focusRow);
                string description = ToolHelp(id, title);
                row.Toggle.Tooltip(title, description);
                row.Title.raycastTarget = true;
                KitTooltip.Set(row.Title.gameObject, title, description);
            }, rect =>
            {
                // When the list releases a rect, its toggle leaves the focus grid so keyboard
                // navigation skips rows that are no longer shown.
                if (rowViews.TryGetValue(rect, out ToolRow row))
                    window?.Unfocusable(row.Toggle.Button);
            }));
        }

        /// <summary>Rows visible in the open tab.</summary>
        public IReadOnlyList<string> VisibleRows() => shownRows.ToArray();

        private void Add(List<KitVirtualRow> rows, string id, string title, string action = null, Action click = null, bool usable = true, float height = 46f)
        {
            shownRows.Add(id + "|" + title);
            // Disabled or caption-less rows stay out of focusRows, so NavigateRow skips them.
            if (action != null && usable && click != null) focusRows.Add(id);
            int focusRow = rows.Count + 4;
            rows.Add(new KitVirtualRow(id, height, rect => {
                if (!rowViews.TryGetValue(rect, out ToolRow row)) { row = new ToolRow(rect); rowViews.Add(rect, row); }
                window?.Unfocusable(row.Button);
                window?.Unfocusable(row.Toggle.Button);
                row.Toggle.Button.gameObject.SetActive(false);
                // Only rows that have a caption register their button for focus, even when the
                // button is disabled.
                if (action != null) window?.Focusable(row.Button, 0, focusRow);
                row.Title.text = title; row.Button.gameObject.SetActive(action != null); row.Caption.text = action ?? "";
                // Old listeners are removed first; otherwise a reused button would also run the
                // action of the row it showed before.
                row.Button.interactable = usable && click != null; row.Button.onClick.RemoveAllListeners(); if (click != null) row.Button.onClick.AddListener(() => Guard(click));
                string description = ToolHelp(id, title); row.Title.raycastTarget = true; KitTooltip.Set(row.Title.gameObject, action ?? title, description); KitTooltip.Set(row.Button.gameObject, action ?? title, description);
            }, rect =>
            {
                if (rowViews.TryGetValue(rect, out ToolRow row))
                    window?.Unfocusable(row.Button);
            }));
        }

        private void Button(RectTransform parent, string id, string caption, Action click, Vector2 at, Vector2 size)
        {
            // Maps layout position to focus grid cell: column x/240, row -y/40. For example, the
            // toolbar button at (260, -55) becomes column 1, row 1, and Close at (895, -15)
            // becomes column 3, row 0.
            Button button = AlmanacButtons.Create(parent, id, caption, () => Guard(click), at, size); window?.Focusable(button, (int)(at.x / 240), (int)(-at.y / 40));
            KitTooltip.Set(button.gameObject, caption, ToolHelp(id, caption));
        }

        private string ToolHelp(string id, string title)
        {
            // Uses the id prefix before ':', so "pick:abc" and "load:My settings" share the help
            // for "pick" and "load".
            string row = id.Split(':')[0];
            string description = row switch
            {
                "Close" => T("Close the tools window. Only changes you explicitly applied are saved."),
                "Toolprofiles" => T("Save, preview, import or restore groups of settings. Applying a profile still checks each mod's permissions."),
                "Toolconvert" => T("Preview settings imported from supported mods before applying them. The producing mod validates each conversion."),
                "Toollogging" => T("Choose console messages and log detail. These controls affect logging, not gameplay."),
                "Tooldata" or "data" => T("Edit data files registered by installed mods. Each mod validates and saves its own files."),
                "scope" => T("Choose which mods or visible settings to include in a saved profile. This does not change their current values."),
                "pick" => T("Include or exclude this mod when saving a hand-picked profile."),
                "keys" => T("Include keyboard shortcuts when saving a profile. Imported shortcuts still use normal validation."),
                "advanced" => T("Include specialist settings in the saved profile, even when they are hidden from the ordinary settings view."),
                "changed" => T("Save only values that differ from their defaults. Turn off to include unchanged values too."),
                "load" => T("Preview this saved profile and review differences before applying any values."),
                "preview" => T("Include or exclude this value from the pending profile application. Nothing changes until Apply."),
                "conversion" => T("Read the supported source and preview its proposed changes. This action does not apply them."),
                "level" or "product" => T("Choose how much detail appears in mod logs. Higher verbosity produces more diagnostic messages."),
                "filter" => T("Filter matching console messages without changing gameplay or the underlying mod settings."),
                "disk" => T("On applies the console filter to LogOutput.log too. Off keeps the disk log complete even when console messages are filtered."),
                "compat" => T("CyriBex parts that stay off because another installed mod covers them. Remove that mod to use them; this list is read-only."),
                "source" => T("Cycle the console filter level for this log source. The counters show written and hidden messages."),
                _ => title,
            };
            // When no help text matches, the tooltip is just the title; otherwise the help text
            // comes first, then a blank line, then the title.
            return description == title ? title : description + "\n\n" + title;
        }

        private static TMP_Text Label(Transform parent, string id, string text, Vector2 at, Vector2 size)
        {
            TMP_Text label = KitCanvas.Text(parent, id, text, 16, Color.white, TextAlignmentOptions.TopLeft);
            Position(label.rectTransform, at); label.rectTransform.sizeDelta = size; return label;
        }
        /// <summary>
        /// Creates an empty rect under the list content; ToolRow fills it on first bind.
        /// </summary>
        private static RectTransform RowRect(RectTransform parent) { RectTransform rect = new GameObject("ToolRow", typeof(RectTransform)).transform as RectTransform; rect.SetParent(parent, false); return rect; }
        /// <summary>
        /// Anchors and pivots at the top-left, so positions are offsets from the parent's top-left
        /// corner with negative y going down.
        /// </summary>
        private static void Position(RectTransform rect, Vector2 at) { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1); rect.anchoredPosition = at; }
        private void Release()
        {
            // Keeps the typed text of a non-data page before the field is destroyed, so a rebuilt
            // window restores it.
            if (path?.Input != null && inputPage != null && inputPage != "data") inputDrafts[inputPage] = path.Text;
            // Resetting inputPage makes the next Render reload the path field from the drafts.
            inputPage = null;
            foreach (KitTextField field in fields) field.Destroy(); fields.Clear();
            list?.Dispose(); list = null;
            // Toggles are pooled per view and disposed explicitly before the views are dropped.
            foreach (ToolRow row in rowViews.Values)
                row.Toggle.Dispose();
            rowViews.Clear();
            // Destroying the window last lets Initialize rebuild everything on the next Open.
            window?.Destroy(); window = null;
        }
        /// <summary>Releases the visible tools window.</summary>
        public void Dispose() { Release(); conversionPlans.Clear(); selected.Clear(); }

        /// <summary>
        /// Reusable controls for one list rect. The action button and the toggle occupy the same
        /// spot, and each bind activates only one of them.
        /// </summary>
        private sealed class ToolRow
        {
            internal readonly TMP_Text Title, Caption;
            internal readonly Button Button;
            internal readonly KitToggle Toggle;
            internal Action ToggleChanged;

            internal ToolRow(RectTransform parent)
            {
                Title = Label(parent, "Text", "", new Vector2(0, -4), new Vector2(735, 80));
                Title.textWrappingMode = TextWrappingModes.Normal;
                Button = AlmanacButtons.Create(parent, "Action", "", () => { }, new Vector2(770, -5), new Vector2(155, 32));
                Caption = Button.GetComponentInChildren<TMP_Text>(true);
                // The toggle's callback forwards to ToggleChanged, which every Toggle bind sets to
                // that row's action.
                Toggle = KitToggle.Create(parent, "Toggle", false, _ => ToggleChanged?.Invoke(), new Vector2(770, -5), new Vector2(155, 32), AlmanacText.T("On"), AlmanacText.T("Off"));
            }
        }
    }
}
