/*
 * Drives the runtime settings browser: it lists plugin groups on the left, their configuration
 * entries on the right, and lets the user search, filter, pin and edit them. The constructor
 * stores the discovery source, the writer and the policy callbacks, and subscribes to discovery
 * changes. Initialize builds the widgets once, and Open or OpenProduct reset the view state before
 * showing the window. The host calls Tick every frame; while the window is open it polls roughly
 * every 0.3 seconds and rebuilds the rows whenever the shared dirty flag is set. Most user actions
 * only set that flag, so the next Tick applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Coexistence;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.World;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI
{
    public sealed partial class SettingsWindow : IDisposable
    {
        /// <summary>
        /// Stays null until assigned elsewhere, and every use here null-checks it, so pins, restart
        /// phrases and remembered selection fall back to defaults while it is unset.
        /// </summary>
        private AlmanacPreferences preferences;
        private TMPro.TMP_Text title;
        private Button close;
        /// <summary>
        /// Hidden text object used only to measure description height. DescriptionExtra creates it
        /// on first use.
        /// </summary>
        private TMPro.TMP_Text measure;
        private readonly ConfigDiscovery discovery;
        private readonly CyribexLog log;
        private readonly EntryWriter writer;
        /// <summary>
        /// Called only through Facts, which turns a null result or an exception into a
        /// NativeWriteFacts value.
        /// </summary>
        private readonly Func<ConfigEntryBase, NativeWriteFacts> resolve;
        /// <summary>
        /// Called only through Hidden, which treats an exception as hidden.
        /// </summary>
        private readonly Func<ConfigEntryBase, bool> hidden;
        private readonly Func<string, string> text;
        /// <summary>
        /// When null, Matches falls back to the parsed SettingsQuery.
        /// </summary>
        private readonly Func<string, string, bool> searchMatch;
        private KitWindow window;
        private KitTextField search;
        private KitToggle advanced;
        private KitVirtualList plugins;
        private KitVirtualList settings;
        private TMPro.TMP_Text heading;
        private TMPro.TMP_Text footer;
        private readonly List<Button> fileButtons = new List<Button>();
        private string actionMessage = "";
        private readonly List<Button> tools = new List<Button>();
        /// <summary>
        /// Active filter ids. PassFilters requires every id here to hold, so an empty set lets
        /// every entry through.
        /// </summary>
        private readonly HashSet<string> filters = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.Ordinal);
        private bool showAdvanced;
        private bool disposed;
        /// <summary>
        /// Row keys in display order; NavigateRow moves focus by index through this array.
        /// </summary>
        private string[] displayedKeys = Array.Empty<string>();
        private float rightWidth = 760;
        private float leftWidth = 290;
        private string lastSelected = "";
        /// <summary>
        /// Keyed by ChordId and replaced as a whole on each poll by RefreshChordClashes.
        /// </summary>
        private IReadOnlyDictionary<string, string[]> chordClashes = new Dictionary<string, string[]>();
        private readonly Dictionary<RectTransform, RowView> views = new Dictionary<RectTransform, RowView>();
        private readonly Dictionary<ConfigEntryBase, string> session = new Dictionary<ConfigEntryBase, string>();
        private readonly Dictionary<ConfigEntryBase, WriteState> writes = new Dictionary<ConfigEntryBase, WriteState>();
        private readonly Dictionary<ConfigEntryBase, string> codecErrors = new Dictionary<ConfigEntryBase, string>();
        private readonly HashSet<ConfigEntryBase> failedDrawers = new HashSet<ConfigEntryBase>();
        private readonly Dictionary<string, RowModel> rowModels = new Dictionary<string, RowModel>();
        private readonly Dictionary<string, KitVirtualRow> settingRows = new Dictionary<string, KitVirtualRow>();
        private readonly Dictionary<string, string> blurbs = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly CyribexMenuReturn featureReturn = new CyribexMenuReturn();
        private List<Button> tabs = new List<Button>();
        private string selected = "";
        private string queryText = "";
        private string lastFingerprint = "";
        private string presentationLanguage = "";
        private string productFilter = "";
        private SettingsQuery query = new SettingsQuery("");
        private string filter = "all";
        /// <summary>
        /// Starts true so the first Tick while the window is open rebuilds immediately.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Compared against Time.unscaledTime, so polling keeps running while game time is paused
        /// or scaled.
        /// </summary>
        private float nextPoll;
        private float nextRebuild;
        private bool essentialView;
        private string[] selectedSections = Array.Empty<string>();
        private readonly HashSet<string> serverExpanded = new HashSet<string>(StringComparer.Ordinal);
        private RowModel[] shownRows = Array.Empty<RowModel>();
        private readonly Dictionary<RectTransform, WorldRowView> worldViews = new Dictionary<RectTransform, WorldRowView>();
        private readonly Dictionary<string, (WorldEditWatch Watch, string Summary)> worldWrites = new Dictionary<string, (WorldEditWatch, string)>(StringComparer.Ordinal);
        /// <summary>
        /// The four required dependencies throw ArgumentNullException when missing. The translator
        /// defaults to returning its input unchanged, and both the matcher and the logger may stay
        /// null.
        /// </summary>
        public SettingsWindow(ConfigDiscovery discovery, EntryWriter writer, Func<ConfigEntryBase, NativeWriteFacts> resolveNativeWriteFacts, Func<ConfigEntryBase, bool> hiddenByServerPolicy, Func<string, string> translate = null, Func<string, string, bool> matchesSearch = null, CyribexLog logger = null)
        {
            this.discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            this.resolve = resolveNativeWriteFacts ?? throw new ArgumentNullException(nameof(resolveNativeWriteFacts));
            this.hidden = hiddenByServerPolicy ?? throw new ArgumentNullException(nameof(hiddenByServerPolicy));
            this.text = translate ?? (value => value);
            this.searchMatch = matchesSearch;
            this.log = logger;
            discovery.Changed += Changed;
        }
        public KitWindow Window => window;
        public bool IsOpen => window?.IsOpen == true;
        public event Action Closed;
        /// <summary>
        /// Returns false once disposed or when the window cannot be created. Returns true without
        /// rebuilding while the existing panel is alive. ReleaseUi clears leftover widgets whose
        /// panel was destroyed before a fresh window is built.
        /// </summary>
        public bool Initialize()
        {
            if (disposed) return false;
            if (window != null && window.Panel != null) return true;
            ReleaseUi();
            window = KitWindow.Create("Almanac", new Vector2(WindowFit.Width, WindowFit.Height));
            if (window == null) return false;
            var panel = window.Panel;
            title = Label(panel, "Title", "Almanac", new Vector2(20, -15), new Vector2(250, 32), 24);
            if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            search = KitTextField.Create(panel, "Search", KitFieldMode.Text, new Vector2(320, -16), new Vector2(475, 32), text("Search settings"));
            // Each edit reparses the query and marks the view dirty; the list changes on the next
            // Tick, not here.
            search.Changed += value => { queryText = value; query = new SettingsQuery(value); dirty = true; };
            Help(search.Input.gameObject, text("Search settings"), text("Match all search words, quote an exact phrase, or exclude a word with a leading minus sign."));
            window.Focusable(search.Input, 1);
            advanced = KitToggle.Create(panel, "Advanced", showAdvanced, value =>
            {
                showAdvanced = value;
                // The choice is written back only when preferences are loaded; otherwise it lasts
                // only for this session.
                if (preferences != null) Preference(preferences.ShowAdvanced, value);
                dirty = true;
            }, new Vector2(810, -16), new Vector2(195, 32), text("Advanced on"), text("Advanced off"));
            window.Focusable(advanced.Button, 2);
            advanced.Tooltip(text("Advanced"), text("Show specialist settings. Search can still find matching advanced settings when this switch is off."));
            close = AlmanacButtons.Create(panel, "Close", text("Close"), Close, new Vector2(1015, -16), new Vector2(65, 32));
            window.Focusable(close, 3);
            Help(close.gameObject, text("Close"), text("Close the settings window. Accepted changes are already applied; changes requiring a restart are summarized first."));
            BuildToolbar(panel);
            BuildCollapseAll(panel);
            plugins = KitVirtualList.Create(panel, "Plugins", new Vector2(290, 608), RowRect);
            Position(plugins.Root, new Vector2(20, -100));
            settings = KitVirtualList.Create(panel, "Settings", new Vector2(760, 575), RowRect);
            Position(settings.Root, new Vector2(320, -133));
            heading = Label(panel, "Selected", "", new Vector2(320, -102), new Vector2(760, 28), 19);
            if (KitCanvas.Heading != null) heading.font = KitCanvas.Heading;
            footer = Label(panel, "Status", "", new Vector2(20, -720), new Vector2(1060, 28), 15);
            footer.textWrappingMode = TMPro.TextWrappingModes.Normal;
            // Setting nextPoll to 0 makes the next open Tick poll and rebuild at once instead of
            // waiting out the interval.
            window.Opened += () => { dirty = true; nextPoll = 0; HideMainMenu(); Fit(); };
            window.Closed += () => { RestoreMainMenu(); Closed?.Invoke(); };
            ConfigureCanvas();
            Reflow(panel.rect.size);
            Fit();
            dirty = true;
            return true;
        }
        /// <summary>
        /// Clears any product narrowing and the essential view so the full browser shows, then
        /// opens only if Initialize succeeds.
        /// </summary>
        public void Open()
        {
            CancelFeatureReturn();
            productFilter = "";
            essentialView = false;
            serverExpanded.Clear();
            lastFingerprint = "";
            dirty = true;
            if (Initialize()) window.Open();
        }
        /// <summary>
        /// The Almanac id can always be opened until disposal. Any other id must be browsable and
        /// must match the key of an indexed group.
        /// </summary>
        public bool CanOpenProduct(string guid) => (!disposed && guid == "com.cyribex.almanac") || (!disposed && discovery.IsPluginBrowsable(guid) && discovery.Index.Groups.Any(group => group.Key == guid));
        /// <summary>
        /// The Almanac id goes through Open. Any other id narrows the window to that one product,
        /// clears search text and filters, and selects its group. It returns quietly when the
        /// product cannot be opened or the UI cannot be built.
        /// </summary>
        public void OpenProduct(string guid)
        {
            if (guid == "com.cyribex.almanac") { Open(); return; }
            if (!CanOpenProduct(guid) || !Initialize()) return;
            CancelFeatureReturn();
            productFilter = guid;
            essentialView = true;
            serverExpanded.Clear();
            queryText = "";
            query = new SettingsQuery("");
            search.Text = "";
            filters.Clear();
            SelectGroup(guid);
            lastFingerprint = "";
            window.Open();
        }
        public void Close() => CloseWithSummary();
        public void Refresh() { dirty = true; nextPoll = 0; }
        /// <summary>
        /// Handler for discovery.Changed. The file and entry are ignored, so any change triggers a
        /// full rebuild.
        /// </summary>
        private void Changed(ConfigFile file, ConfigEntryBase entry) { dirty = true; }
        /// <summary>
        /// Passing "all" leaves the set empty, which means no filtering.
        /// </summary>
        private void SetFilter(string value) { filters.Clear(); if (value != "all") filters.Add(value); dirty = true; }
        /// <summary>
        /// Order matters. A panel destroyed from outside is released first, and discovery ticks
        /// even while closed. When the window is open, a language change refreshes the chrome and
        /// marks dirty before the poll reads the flag.
        /// </summary>
        public void Tick()
        {
            if (disposed) return;
            if (window != null && window.Panel == null) ReleaseUi();
            discovery.Tick(IsOpen);
            TickFeatureReturn();
            if (!IsOpen) return;
            string language = CrucibleUiPlugin.Language;
            if (!string.Equals(presentationLanguage, language, StringComparison.Ordinal))
            {
                presentationLanguage = language;
                RefreshLocalizedChrome();
                RefreshChoiceDialogTitle();
                dirty = true;
            }
            SyncPreferences();
            TickActions();
            TickWorldEdits();
            // Example: a poll at t=10.0 schedules the next one at 10.3. The effective values of
            // existing row views refresh on every poll, but rows are rebuilt only on the branch
            // below.
            if (dirty || Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + .3f;
                NativeKeyConflicts.Refresh();
                RefreshChordClashes();
                foreach (var view in views.Values) view.RefreshEffective();
                foreach (var view in worldViews.Values) view.Refresh();
                // A rebuild runs when dirty is set or RebuildFallback seconds have passed since
                // the last one, so out-of-band changes still show up without a dirty flag.
                if (dirty || Time.unscaledTime >= nextRebuild)
                {
                    nextRebuild = Time.unscaledTime + RebuildFallback;
                    Rebuild();
                    dirty = false;
                }
            }
            // The lists tick on every open frame, whether or not a poll ran.
            plugins?.Tick();
            settings?.Tick();
        }
        /// <summary>
        /// A custom matcher gets the raw query text; otherwise the parsed SettingsQuery decides.
        /// </summary>
        private bool Matches(string facts)
        {
            return searchMatch == null ? query.Matches(facts) : searchMatch(queryText, facts);
        }
        private bool Searching => !query.Empty;
        /// <summary>
        /// Never throws. A resolver exception becomes facts whose Reason holds the innermost
        /// exception message.
        /// </summary>
        private NativeWriteFacts Facts(ConfigEntryBase entry) { try { return resolve(entry) ?? new NativeWriteFacts(); } catch (Exception ex) { return new NativeWriteFacts { Reason = ex.GetBaseException().Message }; } }
        /// <summary>
        /// An entry is hidden when server policy hides it or its dependencies make it invisible.
        /// Any exception counts as hidden.
        /// </summary>
        private bool Hidden(ConfigEntryBase entry) { try { return hidden(entry) || !EntryDependencies.Evaluate(entry).Visible; } catch { return true; } }
        /// <summary>
        /// values and labels are parallel arrays matched by index. Current filter ids are mapped to
        /// labels to preselect them. The callback maps chosen labels back to ids, drops labels it
        /// cannot find, and replaces the whole filter set.
        /// </summary>
        private void FilterMenu()
        {
            string[] values = new[] { "changed", "session", "locked", "synced", "restart", "keybinds", "cyribex", "errors" };
            string[] labels = { text("Changed from default"), text("Changed this session"), text("Locked"), text("Synced"), text("Restart required"), text("Keybinds"), text("Cyribex"), text("Errors") };
            KitAlmanacChoice.Open(window, text("Filters combine with AND"), labels,
                values.Where(filters.Contains).Select(id => labels[Array.IndexOf(values, id)]).ToArray(), true, selected =>
            {
                filters.Clear();
                foreach (var label in selected)
                {
                    int index = Array.IndexOf(labels, label);
                    if (index >= 0) filters.Add(values[index]);
                }
                dirty = true;
            });
        }
        /// <summary>
        /// Sorts pinned groups first, then groups whose key starts with "com.cyribex.", then the
        /// rest, and within each rank by display name ignoring case. Example: with "b" pinned,
        /// groups b (Beta), com.cyribex.x (Zeta) and c (Alpha) come out as b, com.cyribex.x, c.
        /// Pins and keys are both normalized through LegacyPluginIds.Current before comparing.
        /// </summary>
        private IEnumerable<IndexGroup> OrderedGroups()
        {
            var pinned = new HashSet<string>((preferences?.PinnedPlugins.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => LegacyPluginIds.Current(value.Trim())), StringComparer.Ordinal);
            return discovery.Index.Groups.OrderBy(group => pinned.Contains(LegacyPluginIds.Current(group.Key)) ? 0 : (group.Key.StartsWith("com.cyribex.", StringComparison.Ordinal) ? 1 : 2)).ThenBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Removes every stored pin that LegacyPluginIds.Same matches to the selection. If none
        /// matched it adds the selection. The result is saved sorted and comma-joined, and nothing
        /// happens when no group is selected.
        /// </summary>
        private void TogglePin()
        {
            if (preferences == null || selected.Length == 0) return;
            var pins = new HashSet<string>((preferences.PinnedPlugins.Value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            if (pins.RemoveWhere(pin => LegacyPluginIds.Same(pin.Trim(), selected)) == 0) pins.Add(selected);
            Preference(preferences.PinnedPlugins, string.Join(",", pins.OrderBy(value => value)));
            dirty = true;
        }
        /// <summary>
        /// The last plugin is persisted only when the remember-window preference is on.
        /// </summary>
        private void SelectGroup(string key)
        {
            selected = key;
            if (preferences?.RememberWindow.Value == true) Preference(preferences.LastPlugin, key);
            dirty = true;
        }
        /// <summary>
        /// Restart is forced when the file marks every entry as restart-only or the entry's
        /// attributes require it. Otherwise the description is classified against the
        /// comma-separated restart phrases, using the entry's own description when the attribute
        /// description is null.
        /// </summary>
        private ChangeTiming Timing(NativeEntry native, IndexedFile file = null) => file?.AllEntriesRequireRestart == true || native.Attributes.RequiresRestart ? ChangeTiming.RestartGame : SettingNotes.Classify(native.Attributes.Description ?? native.Entry.Description.Description, (preferences?.RestartPhrases.Value ?? "").Split(','));
        private bool Restart(NativeEntry native, IndexedFile file = null) => Timing(native, file) == ChangeTiming.RestartGame;
        private static string Suffix(string note) => note.Length > 0 ? " | " + note : "";
        private string TimingNote(NativeEntry native, IndexedFile file = null)
        {
            var timing = Timing(native, file);
            // Any other timing gives an empty note, which Suffix then drops.
            return timing == ChangeTiming.RestartGame ? text("Restart required") : timing == ChangeTiming.FuturePlayers ? text("Applies after re-entering the world") : timing == ChangeTiming.Levels ? text("Applies only to new items") : "";
        }
        /// <summary>
        /// Each active filter must hold. The "errors" filter lets an entry through when it has tag
        /// errors or a recorded write error. The restart check looks up the entry's file so
        /// file-wide restart flags count.
        /// </summary>
        private bool PassFilters(NativeEntry native, NativeWriteFacts facts, bool changed, string reason, IndexGroup group)
        {
            foreach (var filter in filters)
            {
                if (filter == "changed" && !changed) return false;
                if (filter == "session" && !ChangedInSession(native.Entry)) return false;
                if (filter == "locked" && reason.Length == 0) return false;
                if (filter == "synced" && !facts.EntrySynced) return false;
                if (filter == "restart" && !Restart(native, discovery.Index.Find(native.Entry.ConfigFile.ConfigFilePath))) return false;
                if (filter == "keybinds" && native.Shape.Kind != Editors.SettingKind.KeyboardShortcut && native.Shape.Kind != Editors.SettingKind.KeyCode) return false;
                if (filter == "cyribex" && !group.Key.StartsWith("com.cyribex.", StringComparison.Ordinal)) return false;
                if (filter == "errors" && native.Tags.Errors.Count == 0 && (!writes.TryGetValue(native.Entry, out var state) || !state.Error)) return false;
            }
            return true;
        }
        /// <summary>
        /// The single-product view always shows descriptions inline, whatever the preference says.
        /// </summary>
        private bool InlineDescriptions => productFilter.Length > 0 || preferences?.DescriptionLines.Value == "Inline";
        /// <summary>
        /// Also stores DescriptionExtra on the row as a side effect. Example: a non-header row at
        /// width 760 with non-inline descriptions and a range gives 112 - 40 + 40 = 112. Below
        /// width 620 the base is 144, and headers are always 34.
        /// </summary>
        private float RowHeight(RowModel row)
        {
            row.DescriptionExtra = DescriptionExtra(row);
            return row.Header ? 34 : (rightWidth < 620 ? 144 : 112) - (InlineDescriptions ? 0 : 40) + ((row.Native?.Shape.HasRange == true || row.Native?.Editor.Kind == Editors.EditorKind.UguiDrawer || row.Native?.Editor.Kind == Editors.EditorKind.CustomDrawer) ? 40 : 0) + row.DescriptionExtra;
        }
        private string DescriptionText(RowModel row)
        {
            return string.IsNullOrWhiteSpace(row.Info) ? text("This mod did not supply a description.") : row.Info;
        }
        /// <summary>
        /// Measures the description wrapped to rightWidth - 20, and counts only what goes beyond
        /// the 36 units already in the row. Example: a measured height of 50.3 gives ceil 51, plus
        /// 2, minus 36, so 17. NaN, infinity or short text give 0.
        /// </summary>
        private float DescriptionExtra(RowModel row)
        {
            if (row.Header || !InlineDescriptions || window?.Panel == null) return 0;
            if (measure == null)
            {
                measure = KitCanvas.Text(window.Panel, "Almanac_measure", "", 14, Color.clear, TMPro.TextAlignmentOptions.TopLeft, true);
                measure.richText = false;
                measure.raycastTarget = false;
                measure.enabled = false;
            }
            float height = measure.GetPreferredValues(DescriptionText(row), rightWidth - 20, 0).y;
            return float.IsNaN(height) || float.IsInfinity(height) ? 0 : Mathf.Max(0, Mathf.Ceil(height) + 2 - 36);
        }
        /// <summary>
        /// Returns null when nothing is selected or the selection lies outside every setting row
        /// view.
        /// </summary>
        private RowView Focused()
        {
            var active = EventSystem.current?.currentSelectedGameObject;
            return active == null ? null : views.Values.FirstOrDefault(view => view.Contains(active.transform));
        }
        private WorldRowView FocusedWorld()
        {
            var active = EventSystem.current?.currentSelectedGameObject;
            return active == null ? null : worldViews.Values.FirstOrDefault(view => view.Contains(active.transform));
        }
        /// <summary>
        /// Closes a dialog only when it belongs to this window's panel. Otherwise it returns false
        /// so the caller can handle the key itself.
        /// </summary>
        public bool CloseTopmost()
        {
            if (window?.Panel != null && KitAlmanacDialog.Active?.Panel != null && KitAlmanacDialog.Active.Panel.IsChildOf(window.Panel)) return KitAlmanacDialog.CloseTopmost();
            return false;
        }
        public void FocusSearch() => search?.Focus();
        /// <summary>
        /// Pane 0 is the plugin list and any other value is the settings list. Focus goes to the
        /// first active, interactable Selectable found.
        /// </summary>
        public void FocusPane(int pane)
        {
            var list = pane == 0 ? plugins : settings;
            if (list?.Content == null) return;
            var selectable = list.Content.GetComponentsInChildren<Selectable>(false).FirstOrDefault(candidate => candidate.IsInteractable());
            if (selectable != null) EventSystem.current?.SetSelectedGameObject(selectable.gameObject);
        }
        public void ResetFocused() => Focused()?.Reset();
        /// <summary>
        /// Both row kinds are asked, and only a view that contains the current selection reacts.
        /// </summary>
        public void NudgeFocused(int amount)
        {
            Focused()?.Nudge(amount);
            FocusedWorld()?.Nudge(amount);
        }
        public void FocusMoved() { plugins?.Tick(); settings?.Tick(); }
        /// <summary>
        /// Returns false when no row is focused, its key is not displayed, or clamping leaves it in
        /// place. Example: with 5 keys, a focused index of 4 and a delta of +1, the target clamps
        /// to 4 and nothing moves.
        /// </summary>
        public bool NavigateRow(int delta)
        {
            string key = Focused()?.Key ?? FocusedWorld()?.Key;
            if (key == null || settings == null) return false;
            int current = Array.IndexOf(displayedKeys, key);
            if (current < 0) return false;
            int target = Mathf.Clamp(current + delta, 0, displayedKeys.Length - 1);
            if (target == current) return false;
            settings.Focus(displayedKeys[target]);
            return true;
        }
        public void RequestToolbar() => ToolRequested?.Invoke("profiles");
        /// <summary>
        /// Tries the setting row first and falls back to a world row.
        /// </summary>
        public bool ActivateFocused() => Focused()?.Activate() == true || FocusedWorld()?.Activate() == true;
        /// <summary>
        /// File path, section and key joined with "|" give each entry a unique id for clash
        /// lookups.
        /// </summary>
        private static string ChordId(ConfigEntryBase entry) => entry.ConfigFile.ConfigFilePath + "|" + entry.Definition.Section + "|" + entry.Definition.Key;
        /// <summary>
        /// Collects KeyboardShortcut and KeyCode entries from files that are neither core config
        /// nor data files. It skips hidden or non-browsable entries and empty chords. A failing
        /// entry is skipped alone, while a failure anywhere else clears the clash map.
        /// </summary>
        private void RefreshChordClashes()
        {
            var bindings = new List<ChordBinding>();
            try
            {
                foreach (var group in discovery.Index.Groups)
                    foreach (var file in group.Files)
                    {
                        if (file.Kind == FileKind.CoreConfig || file.Kind == FileKind.DataFile) continue;
                        foreach (var entry in discovery.Entries(file.Path))
                        {
                            if (entry.SettingType != typeof(BepInEx.Configuration.KeyboardShortcut) && entry.SettingType != typeof(KeyCode)) continue;
                            try
                            {
                                if (Hidden(entry)) continue;
                                var native = new NativeEntry(entry);
                                if (native.Attributes.Browsable == false) continue;
                                string chord = Chord(native);
                                // The owner label pairs the group name with the translated display
                                // name, which is what ChordClash later lists.
                                if (chord.Length > 0) bindings.Add(new ChordBinding(ChordId(entry), group.DisplayName + " / " + text(ZalraRia.Almanac.Attributes.Presentation.DisplayName(native.Attributes, entry.Definition.Key)), chord));
                            }
                            catch { }
                        }
                    }
                chordClashes = ChordClashPolicy.Find(bindings);
            }
            catch { chordClashes = new Dictionary<string, string[]>(); }
        }
        /// <summary>
        /// Returns an empty string when the entry has no recorded clash or the owner list is empty.
        /// </summary>
        private string ChordClash(ConfigEntryBase entry)
        {
            return chordClashes.TryGetValue(ChordId(entry), out string[] owners) && owners.Length > 0 ? text("Shared chord") + ": " + string.Join(", ", owners) : "";
        }
    }
}
