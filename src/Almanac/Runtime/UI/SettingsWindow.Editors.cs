/*
 * Builds and recycles the settings window's rows and opens the editor dialogs for single config
 * entries. Plugin rows summarise each group's matching entries and how many are locked or changed.
 * Setting rows reuse one RowView per rect, and disk rows show a capped raw preview of a file. The
 * text, choice and list editors check each candidate with native.Parse, write through WriteValue
 * or Write, and then call FollowDependency so that closing the dialog forces a re-render. Feature
 * rows close this window to open a registry action, and the featureReturn and rosterReturn state
 * later reopens it when TickFeatureReturn is ticked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI
{
    public sealed partial class SettingsWindow : IDisposable
    {
        /// <summary>
        /// Turns a plugin group into one selectable button. The old child selectables are taken out
        /// of the window's focus handling before Clear destroys them.
        /// </summary>
        void BindPlugin(RectTransform rect, IndexGroup group, int index)
        {
            foreach (var selectable in rect.GetComponentsInChildren<Selectable>(true)) window?.Unfocusable(selectable);
            Clear(rect);
            // Keeps only the entries that MatchesKnownEntry accepts, taken from every file in the
            // group.
            var entries = group.Files.SelectMany(file => discovery.Entries(file.Path)
                .Where(entry => MatchesKnownEntry(group, file, new NativeEntry(entry)))).ToArray();
            // In essential view, the product's own group also counts the entries of its companion
            // groups, as chosen by SettingTierRules.Companion.
            if (essentialView && group.Key == productFilter) entries = OrderedGroups()
                .Where(owner => owner.Key == group.Key || SettingTierRules.Companion(productFilter, owner.Key))
                .SelectMany(owner => owner.Files.SelectMany(file => discovery.Entries(file.Path)
                    .Where(entry => MatchesKnownEntry(owner, file, new NativeEntry(entry))))).ToArray();
            // An entry counts as locked when Locked returns a non-empty array. For example, with
            // 12 entries, 2 locked and none changed, the label reads "Name (12) | Locked: 2", and
            // a segment is dropped when its count is zero.
            int locked = entries.Count(entry => Locked(new NativeEntry(entry), Facts(entry)).Length > 0);
            int changed = entries.Count(ChangedInSession);
            string detail = group.DisplayName + " (" + entries.Length + ")" + (locked > 0 ? " | " + text("Locked") + ": " + locked : "")
                + (changed > 0 ? " | " + text("Changed") + ": " + changed : "");
            var button = AlmanacButtons.Create(rect, "Plugin", detail, () => SelectGroup(group.Key),
                Vector2.zero, new Vector2(Mathf.Max(100, rect.rect.width - 20), 36));
            button.Tint(selected == group.Key);
            KitTooltip.Set(button.gameObject, group.DisplayName, Blurb(group));
            // Places the button in focus column 0 at row index + 2.
            window.Focusable(button, 0, index + 2);
        }

        /// <summary>
        /// Builds a plugin's description once and caches it by group key. It combines a manifest
        /// text, the assembly description and the version, and any I/O or reflection error leaves
        /// that part empty.
        /// </summary>
        string Blurb(IndexGroup group)
        {
            if (blurbs.TryGetValue(group.Key, out string known)) return known;
            string readme = "", manifestDescription = "", version = "";
            if (Chainloader.PluginInfos.TryGetValue(group.Key, out PluginInfo info) && info != null)
            {
                version = info.Metadata?.Version?.ToString() ?? "";
                try
                {
                    string plugins = Path.GetFullPath(Paths.PluginPath);
                    // Walks upward from the plugin DLL's folder and stops after the first folder
                    // whose manifest gives a non-empty text. For example, plugins/Pack/sub/mod.dll
                    // checks sub, then Pack, and then stops at the plugins root itself.
                    for (string dir = Path.GetDirectoryName(info.Location); !string.IsNullOrEmpty(dir) && readme.Length == 0; dir = Path.GetDirectoryName(dir))
                    {
                        string full = Path.GetFullPath(dir);
                        // The loop also ends once it leaves the plugins folder, so paths outside
                        // it are never searched.
                        if (string.Equals(full.TrimEnd('\\', '/'), plugins.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                            || !full.StartsWith(plugins, StringComparison.OrdinalIgnoreCase)) break;
                        string manifest = Path.Combine(full, "manifest.json");
                        // Manifests of 64 KiB or more are skipped rather than read.
                        if (File.Exists(manifest) && new FileInfo(manifest).Length < 64 * 1024)
                            readme = Display.PluginBlurb.FromManifest(File.ReadAllText(manifest));
                    }
                }
                catch { }
                try
                {
                    // The description comes from the assembly of the running plugin instance. When
                    // there is no instance, the description stays empty.
                    Assembly assembly = info.Instance != null ? info.Instance.GetType().Assembly : null;
                    manifestDescription = assembly?.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)
                        .OfType<AssemblyDescriptionAttribute>().FirstOrDefault()?.Description ?? "";
                }
                catch { }
            }

            // The assignment stores the result in the cache and also returns it, so later calls
            // return at the first line.
            return blurbs[group.Key] = Display.PluginBlurb.Text(readme, manifestDescription, group.DisplayName, version);
        }

        /// <summary>
        /// Lays out a fixed two-line title and info row, both using the 724-unit width.
        /// </summary>
        void BindInfo(RectTransform rect, string title, string info)
        {
            Clear(rect);
            Label(rect, "Name", title, new Vector2(8, -3), new Vector2(724, 25), 17);
            Label(rect, "Info", info, new Vector2(8, -28), new Vector2(724, 32), 14);
        }

        void BindSetting(RectTransform rect, RowModel model)
        {
            // A RowView is created and the rect cleared only on the first bind. Later binds reuse
            // the same view for the new model.
            if (!views.TryGetValue(rect, out RowView row)) { Clear(rect); views[rect] = row = new RowView(this, rect); }
            row.Bind(model);
        }

        void UnbindSetting(RectTransform rect)
        {
            // The view is disposed before its children are destroyed, and the rect is cleared even
            // when it had no view.
            if (views.TryGetValue(rect, out RowView row)) { row.Dispose(); views.Remove(rect); }
            Clear(rect);
        }

        /// <summary>
        /// Adds one 28-unit virtual row per line, keyed "raw:path:index". Files over 1 MiB give a
        /// single notice row, and any exception becomes a row holding its base message.
        /// </summary>
        void AddDiskRows(List<KitVirtualRow> rows, IndexedFile file)
        {
            void AddLine(string line, int lineIndex) => rows.Add(new KitVirtualRow("raw:" + file.Path + ":" + lineIndex, 28,
                rect => { Clear(rect); Label(rect, "Raw", line, new Vector2(8, -2), new Vector2(724, 24), 14); }, Clear));
            try
            {
                if (new FileInfo(file.Path).Length > 1024 * 1024) AddLine(text("File exceeds the 1 MiB preview limit."), 0);
                else using (var reader = File.OpenText(file.Path))
                {
                    int lines = 0;
                    string line;
                    while (lines < 4096 && (line = reader.ReadLine()) != null) AddLine(line, lines++);
                    // A file of exactly 4096 lines is at end of stream here, so it gets no notice.
                    if (!reader.EndOfStream) AddLine(text("Preview truncated after 4096 lines."), lines);
                }
            }
            catch (Exception e) { AddLine(e.GetBaseException().Message, 0); }
        }

        static RectTransform RowRect(RectTransform parent)
        {
            // The new row takes its parent's layer, and SetParent with false keeps its local
            // layout values.
            var rect = (RectTransform)new GameObject("Almanac_row", typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
            rect.SetParent(parent, false);
            return rect;
        }
        static void Position(RectTransform rect, Vector2 position)
        {
            // With pivot and anchors at the top-left, the position is an offset from the parent's
            // top-left corner, so y values are negative going down.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = position;
        }
        static TMP_Text Label(Transform parent, string name, string words, Vector2 at, Vector2 size, float font)
        {
            var result = KitCanvas.Text(parent, name, words, font, Color.white, TextAlignmentOptions.TopLeft, true);
            // Rich text is turned off so setting text containing tags shows literally. Overflowing
            // text is cut off.
            result.richText = false; result.overflowMode = TextOverflowModes.Truncate;
            Position(result.rectTransform, at); result.rectTransform.sizeDelta = size; return result;
        }
        static void Clear(RectTransform rect)
        {
            // Object.Destroy takes effect only at the end of the frame. Each child is deactivated
            // and renamed first so it is hidden at once and no longer matches name lookups such as
            // Find("Title") during that frame.
            foreach (Transform child in rect) { child.gameObject.SetActive(false); child.name = "retired"; UnityEngine.Object.Destroy(child.gameObject); }
        }

        /// <summary>
        /// Tears down the window in order. It first drops any pending feature return, then closes
        /// dialogs parented to this window from the top down, and then releases rows, controls and
        /// cached references. It finishes by resetting the fingerprint and setting dirty so the
        /// next build starts fresh.
        /// </summary>
        void ReleaseUi()
        {
            CancelFeatureReturn();
            // Closes the topmost dialog for as long as it sits under this window's panel. The loop
            // stops at the first dialog that is not.
            while (window?.Panel != null && KitAlmanacDialog.Active?.Panel != null
                && KitAlmanacDialog.Active.Panel.IsChildOf(window.Panel)) KitAlmanacDialog.CloseTopmost();
            window?.Close();
            foreach (var row in views.Values) row.Dispose(); views.Clear();
            ReleaseWorldUi();
            plugins?.Dispose(); settings?.Dispose(); search?.Destroy(); advanced?.Dispose(); window?.Destroy();
            plugins = settings = null; search = null; advanced = null; window = null; measure = null;
            title = heading = footer = null; close = collapseAll = null; tools.Clear(); fileButtons.Clear(); tabs.Clear();
            settingRows.Clear(); rowModels.Clear(); lastFingerprint = ""; dirty = true;
        }

        public void Dispose()
        {
            // The disposed flag makes repeat calls return at once.
            if (disposed) return;
            disposed = true;
            // The event handlers are removed before ReleaseUi so that no callback runs while the
            // UI is being dismantled.
            discovery.Changed -= Changed;
            if (journal != null) journal.Changed -= JournalChanged;
            writer.Written -= OwnWritten;
            ReleaseUi();
            session.Clear(); writes.Clear(); worldWrites.Clear(); codecErrors.Clear(); failedDrawers.Clear();
        }

        /// <summary>
        /// Makes a comparable key text: the main key, a colon, then the modifiers sorted by numeric
        /// KeyCode. Ctrl+Shift+F and Shift+Ctrl+F give the same text, while KeyCode.None, or a
        /// shortcut with no main key, gives "".
        /// </summary>
        static string Chord(NativeEntry native)
        {
            if (native.Entry.BoxedValue is KeyboardShortcut shortcut) return shortcut.MainKey == KeyCode.None ? ""
                : shortcut.MainKey + ":" + string.Join(",", shortcut.Modifiers.OrderBy(key => (int)key));
            if (native.Entry.BoxedValue is KeyCode code) return code == KeyCode.None ? "" : code + ":";
            return "";
        }

        void TextEditor(NativeEntry native, bool raw)
        {
            // Decoded mode applies only to string settings with a codec, when raw is false. It
            // edits the stored string itself instead of native.Text().
            bool decoded = !raw && native.Shape.Kind == SettingKind.String && EditorSelector.Codec(native.Shape, native.Attributes) != CodecChoice.None;
            string current = decoded ? native.Entry.BoxedValue as string ?? "" : native.Text();
            string name = Presentation.DisplayName(native.Attributes, native.Entry.Definition.Key);
            SyntaxKind kind = TextSyntax.Detect(null, current);
            // The validator returns null to accept a candidate and a message to reject it.
            KitAlmanacTextEditor.Open(window, name, current, candidate =>
            {
                if (!decoded) return native.Parse(candidate).Valid ? null : text("Invalid value.");
                try
                {
                    // In decoded mode the candidate is converted to the setting type and
                    // serialized, and that result is what native.Parse checks.
                    object value = TomlTypeConverter.ConvertToValue(candidate, native.Entry.SettingType);
                    return native.Parse(Serialize(native, value)).Valid ? null : text("Invalid value.");
                }
                catch (Exception e)
                {
                    return e.GetBaseException().Message;
                }
            }, value =>
            {
                if (decoded) WriteValue(native, value); else Write(native, value);
            }, Locked(native, Facts(native.Entry)).Length > 0, AlmanacSyntax.Options(kind, window, name, AlmanacSyntax.HasTable(current)));
            FollowDependency(native);
        }

        void Choices(NativeEntry native, bool flags)
        {
            // The options come from the acceptable list when one exists, and otherwise from the
            // enum names.
            IReadOnlyList<string> options = native.Shape.AcceptableList ?? native.Shape.EnumNames;
            List<string> current = new List<string>();
            if (flags)
            {
                Enum value = (Enum)native.Entry.BoxedValue;
                foreach (string name in options)
                {
                    Enum option = (Enum)Enum.Parse(native.Entry.SettingType, name);
                    // The zero option is skipped because HasFlag with a zero value is always true,
                    // so it would always look selected.
                    if (!option.Equals(Enum.ToObject(native.Entry.SettingType, 0)) && value.HasFlag(option)) current.Add(name);
                }
            }
            else current.Add(native.RawSerialized());
            Func<string, string> caption = null;
            // Captions pass through the ObjToStr delegate. If that delegate throws or returns a
            // non-string, the raw option name is shown instead.
            if (!flags && native.Attributes.ObjToStr is Delegate show) caption = option =>
            {
                try { return show.DynamicInvoke(TomlTypeConverter.ConvertToValue(option, native.Entry.SettingType)) as string ?? option; }
                catch { return option; }
            };
            string dialogTitle = ChoiceDialogTitle(native);
            KitAlmanacChoice.Open(window, dialogTitle, options, current, flags, values =>
            {
                // With flags and nothing chosen, the write uses the option whose value is zero, or
                // "0" if no such option exists. Options None, A and B give "A, B" when A and B are
                // chosen, and "None" when nothing is.
                string none = !flags ? "" : options.FirstOrDefault(option => Enum.Parse(native.Entry.SettingType, option).Equals(Enum.ToObject(native.Entry.SettingType, 0))) ?? "0";
                string chosen = flags ? values.Count > 0 ? string.Join(", ", values) : none : values[0];
                WriteValue(native, TomlTypeConverter.ConvertToValue(chosen, native.Entry.SettingType));
            }, caption);
            // This runs after Open so that KitAlmanacDialog.Active is the dialog that was just
            // opened.
            BindChoiceDialog(native, dialogTitle);
            FollowDependency(native);
        }

        string ChoiceDialogTitle(NativeEntry native)
        {
            string language = presentationLanguage.Length > 0 ? presentationLanguage : CrucibleUiPlugin.Language;
            return EntryPresentation.ChoiceDialogTitle(native, language, text);
        }

        /// <summary>
        /// Finds the dialog just opened by checking its parent and its "Title" text. It keeps
        /// exactly one Closed subscription and records the entry so its title can be refreshed
        /// later.
        /// </summary>
        void BindChoiceDialog(NativeEntry native, string title)
        {
            KitAlmanacDialog dialog = KitAlmanacDialog.Active;
            if (dialog == null || dialog.Parent != window || dialog.Panel == null) return;
            Transform child = dialog.Panel.Find("Title");
            TMP_Text dialogTitle = child != null ? child.GetComponent<TMP_Text>() : null;
            if (dialogTitle == null || dialogTitle.text != title) return;
            if (!ReferenceEquals(choiceDialog, dialog))
            {
                if (choiceDialog != null) choiceDialog.Closed -= ClearChoiceDialog;
                choiceDialog = dialog;
                dialog.Closed += ClearChoiceDialog;
            }
            choiceEntry = native;
        }

        void ClearChoiceDialog()
        {
            if (choiceDialog != null) choiceDialog.Closed -= ClearChoiceDialog;
            choiceDialog = null; choiceEntry = null;
        }

        /// <summary>
        /// Recomputes the title from the stored entry and assigns it only when the text differs. A
        /// dialog with no panel drops the binding.
        /// </summary>
        void RefreshChoiceDialogTitle()
        {
            var native = choiceEntry; var dialog = choiceDialog;
            if (native == null || dialog == null) return;
            var panel = dialog.Panel;
            if (panel == null) { ClearChoiceDialog(); return; }
            Transform child = panel.Find("Title");
            var title = child != null ? child.GetComponent<TMP_Text>() : null;
            if (title == null) return;
            string updated = ChoiceDialogTitle(native);
            if (title.text != updated) title.text = updated;
        }

        void ListEditor(NativeEntry native)
        {
            string separator = native.Attributes.ListSeparator;
            // With a separator the items are strings. Otherwise the item type is the array element
            // or the first generic argument, falling back to object.
            Type element = separator != null ? typeof(string) : native.Entry.SettingType.IsArray
                ? native.Entry.SettingType.GetElementType()
                : native.Entry.SettingType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
            // Item types the TOML converter cannot handle fall back to the raw text editor.
            if (!TomlTypeConverter.CanConvert(element)) { TextEditor(native, true); return; }

            List<string> rows = separator == null
                ? (native.Entry.BoxedValue as System.Collections.IEnumerable)?.Cast<object>().Select(item =>
                  native.Attributes.ObjToStr != null ? native.Attributes.ObjToStr.DynamicInvoke(item) as string ?? "" : TomlTypeConverter.ConvertToString(item, element)).ToList() ?? new List<string>()
                : (native.Entry.BoxedValue as string ?? "").Split(new[] { separator }, StringSplitOptions.None).ToList();
            // Table detection is tried only for string items. A detected table opens the table
            // editor, whose last callback switches to the plain row list.
            TableShape table = element == typeof(string) ? TableText.Detect(rows, separator) : null;
            if (table != null) AlmanacSyntax.OpenTable(window, native.Entry.Definition.Key, table, separator, raw =>
            {
                try
                {
                    // Without a separator the raw text is converted to the setting type before
                    // being serialized and checked.
                    object value = separator == null ? TomlTypeConverter.ConvertToValue(raw, native.Entry.SettingType) : raw;
                    return native.Parse(Serialize(native, value)).Valid ? null : text("Invalid value.");
                }
                catch (Exception e) { return e.GetBaseException().Message; }
            }, values =>
            {
                string separated = string.Join(separator, values.ToArray());
                WriteValue(native, separator == null ? ListValue(native, values) : separated);
            }, values => ListRows(native, separator, values));
            else ListRows(native, separator, rows);
            FollowDependency(native);
        }

        /// <summary>
        /// Opens a one-column table editor with one row per item. A cell containing the separator
        /// is rejected because it would split into extra items when read back; with ";", the cell
        /// "a;b" is refused.
        /// </summary>
        void ListRows(NativeEntry native, string separator, IReadOnlyList<string> rows) =>
            KitAlmanacTable.Open(window, native.Entry.Definition.Key, new[] { text("Value") }, rows.Select(row => new[] { row }).ToArray(),
                cell => separator != null && cell.Contains(separator) ? text("A cell cannot contain the list separator") : "", null, values =>
                {
                    List<string> items = values.Select(row => row[0]).ToList();
                    WriteValue(native, separator == null ? ListValue(native, items) : string.Join(separator, items));
                }, text("Add"), text("Remove"));

        // Without a list separator each row is one item's text: the list is built item by item.
        object ListValue(NativeEntry native, IReadOnlyList<string> rows)
        {
            // Builds a typed array. For List<int> with rows "1" and "2", it builds int[] {1, 2}
            // and then constructs the list from that array.
            Type type = native.Entry.SettingType, element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            Array items = Array.CreateInstance(element, rows.Count);
            for (int index = 0; index < rows.Count; index++) items.SetValue(TomlTypeConverter.ConvertToValue(rows[index], element), index);
            // An array-typed setting takes the array as it is; other types get it as a constructor
            // argument.
            return type.IsInstanceOfType(items) ? items : Activator.CreateInstance(type, items);
        }

        void FollowDependency(NativeEntry native)
        {
            // Only dialogs owned by this window are followed.
            KitAlmanacDialog dialog = KitAlmanacDialog.Active;
            if (dialog == null || dialog.Parent != window) return;
            // On each dialog Tick, the follower may close the dialog once the entry becomes
            // unavailable. Closing the dialog ends the following.
            var follow = new DependencyFollow { native = native, owner = this, dialog = dialog }; dialog.Tick += follow.CloseWhenUnavailable; dialog.Closed += follow.StopFollowing;
            // Closing the dialog forces a re-render, but only while the window is open and not
            // disposed.
            dialog.Closed += () => { if (IsOpen && !disposed) Render(true); };
        }

        void Render(bool force)
        {
            // A forced render empties lastFingerprint before Refresh runs.
            if (force) lastFingerprint = "";
            Refresh();
        }

        void AddFeatureRows(IndexGroup group, List<RowModel> rows, StringBuilder fingerprint)
        {
            // Only groups keyed "com.cyribex." get feature rows, and the rest of the key is the
            // product. For example, "com.cyribex.foo" gives "foo".
            if (!group.Key.StartsWith("com.cyribex.", StringComparison.Ordinal)) return;
            foreach (var action in CyribexMenuProducts.Actions(group.Key.Substring("com.cyribex.".Length), CyribexMenu.Registry.Choices())
                .Where(action => action.Id != "almanac"))
            {
                string guidance = CyribexMenuTips.ActionText(action.Id, CrucibleUiPlugin.Language);
                // The search filter checks the group name, the action caption and its guidance
                // together.
                if (!Matches(group.DisplayName + " " + action.Caption + " " + guidance)) continue;
                rows.Add(new RowModel { Key = "feature:" + action.Id, FeatureId = action.Id, Title = action.Caption,
                    Info = text("Mod") + ": " + group.DisplayName + "\n" + guidance });
                // Adding the id, caption and guidance to the fingerprint means that changes to any
                // of them change the fingerprint.
                fingerprint.Append(action.Id).Append(action.Caption).Append(guidance);
            }
        }

        void BindFeature(RectTransform rect, RowModel row)
        {
            // Unbinding first keeps a rebind from stacking a second button on the rect.
            UnbindFeature(rect);
            var button = AlmanacButtons.Create(rect, "Feature_" + row.FeatureId, row.Title, () => OpenFeature(row.FeatureId),
                Vector2.zero, new Vector2(Mathf.Max(100, rect.rect.width - 16), 32));
            Help(button.gameObject, row.Title, row.Info, "");
            Label(rect, "FeatureDescription", row.Info, new Vector2(8, -36),
                new Vector2(Mathf.Max(100, rect.rect.width - 16), 36), 14);
            // Feature buttons use focus column 1, with the row index offset by 2.
            window.Focusable(button, 1, row.Index + 2);
        }

        void UnbindFeature(RectTransform rect)
        {
            if (window != null) foreach (var selectable in rect.GetComponentsInChildren<Selectable>(true)) window.Unfocusable(selectable);
            Clear(rect);
        }

        void OpenFeature(string id)
        {
            // Records this window as the parent and suspends the pause-menu return before closing.
            // If the registry opens nothing or throws, the finally block restores the window
            // straight away.
            if (!IsOpen) return;
            CancelFeatureReturn();
            featureParent = window;
            rosterReturn = CyribexPauseMenu.SuspendReturn();
            featureReturn.Chosen(Time.unscaledTime);
            bool opened = false;
            try
            {
                window.Close();
                opened = CyribexMenu.Registry.Open(id);
            }
            finally { if (!opened) RestoreFeatureParent(); }
        }

        void TickFeatureReturn()
        {
            // Cancels the pending return if the window was disposed, lost its panel, was replaced,
            // or its suspension is no longer current. Otherwise it passes the time and
            // KitWindows.AnyOpen to featureReturn.
            if (!featureReturn.Pending) return;
            if (disposed || window?.Panel == null || !ReferenceEquals(window, featureParent)
                || rosterReturn?.IsCurrent != true) { CancelFeatureReturn(); return; }
            var action = featureReturn.Tick(Time.unscaledTime, KitWindows.AnyOpen);
            if (action == CyribexMenuReturnAction.RestoreAbandoned
                || action == CyribexMenuReturnAction.RestoreCompleted) RestoreFeatureParent();
        }

        void RestoreFeatureParent()
        {
            // The suspension and the parent are taken out of their fields before anything else, so
            // nested calls find nothing pending.
            CyribexMenuReturn.Suspension owned = rosterReturn; rosterReturn = null;
            KitWindow parent = featureParent; featureParent = null;
            featureReturn.Clear();
            try
            {
                // The window reopens only if the same live window is still here and the suspension
                // is still current. It resumes only if the reopen left that window open.
                if (disposed || !ReferenceEquals(window, parent) || window?.Panel == null || owned?.IsCurrent != true) return;
                window.Open();
                if (!disposed && window?.IsOpen == true && ReferenceEquals(parent, window)) owned.Resume(Time.unscaledTime);
            }
            finally { owned?.Dispose(); }
        }

        /// <summary>
        /// Drops a pending return without reopening the window and releases any suspension it held.
        /// </summary>
        void CancelFeatureReturn()
        {
            featureReturn.Clear(); featureParent = null;
            rosterReturn?.Dispose(); rosterReturn = null;
        }

        /// <summary>
        /// Combines the ownership phrase with the owning mod's name when the index knows the file,
        /// giving "phrase | Mod: Name".
        /// </summary>
        string SettingOwner(NativeEntry native)
        {
            NativeWriteFacts facts = Facts(native.Entry);
            string ownership = text(ConfigOwnerPresentation.Phrase(facts));
            IndexedFile file = discovery.Index.Find(native.Entry.ConfigFile.ConfigFilePath);
            return ownership + (file?.Owner != null ? " | " + text("Mod") + ": " + file.Owner.Name : "");
        }
    }
}
