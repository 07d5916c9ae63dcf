/*
 * Handles the settings window's actions and its layout. Actions such as owner changes, undo,
 * reset, closing and file commands go through RunAction or the SetAction* helpers. Each one writes
 * the footer message, sets dirty and clears lastFingerprint, so the window redraws. The Configure*
 * methods attach the shared services; when no journal is attached, change tracking and undo use
 * the session dictionary of original raw values instead. Fit sizes and scales the panel against
 * its parent canvas, then Reflow places every control with fixed pixel offsets. TickActions runs
 * once per tick: it runs any deferred file menu and polls disk changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.Runtime.Utilities;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI;

/// <summary>
/// A companion window where advanced configuration settings can be viewed and edited.
/// </summary>
public sealed partial class SettingsWindow : IDisposable
{

    /// <summary>
    /// Optional shared journal; when null, ChangedInSession and UndoEntry use the session
    /// dictionary instead, and ResetSelection does nothing.
    /// </summary>
    private ChangeJournal journal;
    private ConfigFileActions fileActions;
    private int timingFiles;
    private int timingEntries;
    private int timingRows;
    /// <summary>
    /// Holds the producer of the current action message; SetActionLiteral sets it to null because a
    /// literal has no producer.
    /// </summary>
    private Func<string> actionMessageText;
    /// <summary>
    /// True while the restart summary dialog is open, so a second close request closes the dialog
    /// and the window instead of asking again.
    /// </summary>
    private bool closeSummary;
    private Func<ConfigEntryBase, bool> canChangeOwner;
    private Func<ConfigEntryBase, bool> toggleOwner;
    private Func<ConfigEntryBase, string> ownerLabel;

    /// <summary>
    /// Wraps the key in a lambda, so the text lookup for the key is repeated each time the
    /// formatter is called.
    /// </summary>
    private void SetActionText(string key) => SetActionFormatter(() => text(key));

    private void SetActionFormatter(Func<string> format)
    {
        actionMessageText = format;
        actionMessage = format();
        // Emptying the fingerprint stops the next refresh from treating the view as unchanged, so
        // the new message is drawn.
        lastFingerprint = "";
    }

    private void SetActionLiteral(string value)
    {
        actionMessageText = null;
        actionMessage = value;
        lastFingerprint = "";
    }

    /// <summary>
    /// One-shot work queued by FileActions; TickActions takes it and clears it before running it.
    /// </summary>
    private Action deferredAction;
    private GameObject hiddenMainMenu;
    private const float RebuildFallback = 3;
    private long revision;
    private NativeEntry choiceEntry;
    private KitAlmanacDialog choiceDialog;
    private CyribexMenuReturn.Suspension rosterReturn;
    private KitWindow featureParent;
    private Button collapseAll;

    /// <summary>Occurs when a quit is requested.</summary>
    public event Action QuitRequested;

    /// <summary>Configures ownership policy.</summary>
    /// <param name="canChange">Reports whether the local owner may publish a setting.</param>
    /// <param name="toggle">Publishes one owner change.</param>
    /// <param name="label">Displays the current owner policy.</param>
    public void ConfigureOwnership(Func<ConfigEntryBase, bool> canChange,
        Func<ConfigEntryBase, bool> toggle,
        Func<ConfigEntryBase, string> label = null)
    {
        // Both delegates are required; only the label is optional.
        canChangeOwner = canChange ?? throw new ArgumentNullException(nameof(canChange));
        toggleOwner = toggle ?? throw new ArgumentNullException(nameof(toggle));
        ownerLabel = label;
        dirty = true;
        lastFingerprint = "";
    }

    private bool CanChangeOwner(ConfigEntryBase entry)
    {
        try
        {
            // All three tests must pass: the entry is not hidden, its Browsable attribute is not
            // explicitly false (null passes), and the policy delegate returns true. A missing
            // delegate or any exception yields false.
            return !Hidden(entry) && new NativeEntry(entry).Attributes.Browsable != false && canChangeOwner?.Invoke(entry) == true;
        }
        catch { return false; }
    }

    private void ChangeOwner(ConfigEntryBase entry)
    {
        RunAction(() =>
        {
            // Permission is checked again at action time, and a refused toggle throws, so
            // RunAction puts the message in the footer instead of a success note.
            if (!CanChangeOwner(entry) || toggleOwner?.Invoke(entry) != true)
            {
                throw new InvalidOperationException(text("This change was not allowed."));
            }

            SetActionText("Owner policy submitted");
        });
    }

    /// <summary>Attaches the shared change journal.</summary>
    /// <param name="value">Shared file and change service.</param>
    public void ConfigureChanges(ChangeJournal value)
    {
        // Removes the handler from any previous journal, so replacing it never leaves two
        // subscriptions.
        if (journal != null)
        {
            journal.Changed -= JournalChanged;
        }

        journal = value ?? throw new ArgumentNullException(nameof(value));
        journal.Changed += JournalChanged;
        dirty = true;
    }

    /// <summary>Attaches file actions to this window's own write boundary.</summary>
    /// <param name="value">Shared disk fact and interface service.</param>
    public void ConfigureFileActions(ConfigFileActions value)
    {
        fileActions = value ?? throw new ArgumentNullException(nameof(value));
        // Removing the handler before adding it keeps a single subscription when this method is
        // called more than once.
        writer.Written -= OwnWritten;
        writer.Written += OwnWritten;
        dirty = true;
    }

    private void JournalChanged() => dirty = true;

    private void OwnWritten(ConfirmedEntryWrite change) => Acknowledge(change.Entry);

    private void Acknowledge(ConfigEntryBase entry)
    {
        // After this window's own write, the file is marked as kept locally; a failure only shows
        // its base message, and dirty is still set.
        try { fileActions?.KeepMine(entry.ConfigFile.ConfigFilePath); }
        catch (Exception error) { SetActionLiteral(error.GetBaseException().Message); }

        dirty = true;
    }

    private bool ChangedInSession(ConfigEntryBase entry)
    {
        // Without a journal, an entry counts as changed when its current raw text differs from the
        // original stored in the session dictionary. With a journal, it counts when any changed
        // record matches its file path, section and key.
        return journal == null
            ? session.TryGetValue(entry, out string original) && original != SafeRaw(entry)
            : journal.Records.Any(row =>
                row.Changed
                && row.Path == entry.ConfigFile.ConfigFilePath
                && row.Section == entry.Definition.Section
                && row.Key == entry.Definition.Key);
    }

    /// <summary>Tests whether one real native entry is part of a completed bulk choice.</summary>
    /// <param name="entry">Native entry resolved by the caller.</param>
    /// <returns>Whether the current list, tool, search, and hidden-row rules include it.</returns>
    public bool MatchesCurrentFilter(ConfigEntryBase entry)
    {
        // A null entry is never part of a bulk choice.
        if (entry == null)
        {
            return false;
        }

        try
        {
            // If the file is not indexed, file is null and no group matches its path, so the group
            // check below returns false.
            IndexedFile file = discovery.Index.Find(entry.ConfigFile.ConfigFilePath);
            IndexGroup group = discovery.Index.Groups.FirstOrDefault(item => item.Files.Any(current => current.Path == file?.Path));
            // The reference test accepts only the exact entry instance that discovery lists for
            // that file, not one with an equal value.
            if (group == null
                || !discovery.IsPluginBrowsable(group.Key)
                || !discovery.Entries(file.Path).Any(current => ReferenceEquals(current, entry)))
            {
                return false;
            }

            return MatchesKnownEntry(group, file, new NativeEntry(entry));
        }
        catch { return false; }
    }

    private bool MatchesKnownEntry(IndexGroup group, IndexedFile file, NativeEntry native)
    {
        try
        {
            ConfigEntryBase entry = native.Entry;
            NativeWriteFacts facts = Facts(entry);
            string state = Locked(native, facts);
            ConfigPresentationText presentation = EntryPresentation.Resolve(native, presentationLanguage, text);
            // One search string joins plugin names, raw and displayed section and key, help text,
            // the current value and the lock state. A search that matches the plugin name
            // therefore matches every entry of that plugin.
            bool textMatch = Matches(
                group.DisplayName + " " + group.Key + " " + entry.Definition.Section + " " +
                entry.Definition.Key + " " + presentation.Label + " " + presentation.Section + " " +
                presentation.Help + " " + native.Text() + " " + state);
            // Any failed rule excludes the entry: text, plugin browsable, hidden, Browsable
            // attribute, product scope or tier.
            if (!textMatch
                || !discovery.IsPluginBrowsable(group.Key)
                || Hidden(entry)
                || native.Attributes.Browsable == false
                || !InProductScope(group)
                || !TierShows(Tier(group, entry), native, file, textMatch))
            {
                return false;
            }

            // An entry counts as changed when its serialized value differs from the serialized
            // reset target, not from its raw default.
            bool changed = native.RawSerialized() != TomlTypeConverter.ConvertToString(Presentation.ResetTarget(native.Attributes, entry.DefaultValue), entry.SettingType);
            return PassFilters(native, facts, changed, state, group);
        }
        catch { return false; }
    }

    private ConfigEntryBase[] SelectedEntries()
    {
        // Gathers every discovered entry in the selected plugin's files that also passes the full
        // current filter.
        return [.. discovery.Index.Groups
            .Where(group => group.Key == selected)
            .SelectMany(group => group.Files)
            .SelectMany(file => discovery.Entries(file.Path))
            .Where(MatchesCurrentFilter)];
    }

    private void UndoEntry(NativeEntry native)
    {
        NativeWriteFacts facts = Facts(native.Entry);
        // While connected as a client, server-synced entries are refused here, before any journal
        // or session undo.
        if (facts.ConnectedAsClient && facts.EntrySynced)
        {
            SetActionText("Server changes are excluded from local undo.");
            dirty = true;
            return;
        }

        if (journal != null)
        {
            RunAction(() =>
            {
                // The journal undoes just this one entry, and ShowOutcome reports its counts.
                ShowOutcome(journal.Undo([native.Entry]));
            });
            return;
        }

        // Without a journal, undo writes back the stored original; an entry with no stored
        // original is left unchanged.
        if (session.TryGetValue(native.Entry, out string original))
        {
            Write(native, original);
        }
    }

    private void ShowOutcome(ChangeActionResult result)
    {
        int accepted = result.Accepted;
        int pending = result.Pending;
        int skipped = result.Skipped.Count;
        int failed = result.Failed;
        // Only the first skip reason is shown, after the counts.
        string reason = skipped > 0 ? " · " + result.Skipped[0].Reason : "";
        // The counts are copied into locals, so each call of the formatter uses the same numbers
        // and looks up only the labels again.
        SetActionFormatter(() => text("Applied") + ": " + accepted + " · " + text("Pending") + ": " + pending +
            " · " + text("Skipped") + ": " + skipped + " · " + text("Failed") + ": " + failed + reason);
        dirty = true;
    }

    /// <summary>
    /// Any exception becomes the footer message using its base message; dirty is set whether the
    /// action succeeded or failed.
    /// </summary>
    private void RunAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            SetActionLiteral(error.GetBaseException().Message);
        }

        dirty = true;
    }

    private void ResetSelection(IEnumerable<ConfigEntryBase> entries)
    {
        // Reset needs the journal; without it the request is ignored.
        if (journal == null)
        {
            return;
        }

        RunAction(() =>
        {
            // Reset is not written straight away; a preview is opened for the given entries.
            new ResetRequest { entries = entries, owner = this }.Preview();
        });
    }

    private void CloseWithSummary()
    {
        // Lists changed journal records that need a restart, each shown as "Section / Key".
        string[] restart = journal == null ? [] : [.. journal.Records
            .Where(row => row.Changed && row.Restart == RestartClass.Restart)
            .Select(row => row.Section + " / " + row.Key)];
        // The window closes directly on a second request, when nothing needs a restart, or when
        // there is no panel to host the dialog.
        if (closeSummary || restart.Length == 0 || window?.Panel == null)
        {
            if (closeSummary) KitAlmanacDialog.CloseTopmost();
            closeSummary = false;
            window?.Close();
            return;
        }

        closeSummary = true;
        string[] choices = [text("Close"), text("Quit")];
        // Closing happens for either choice; the quit event fires only when the second choice,
        // Quit, is picked.
        KitAlmanacChoice.Open(window, text("Need a restart") + ": " + string.Join(", ", restart), choices, [], false, chosen =>
        {
            closeSummary = false;
            window?.Close();
            if (chosen[0] == choices[1]) QuitRequested?.Invoke();
        });
    }

    private void FileMenu()
    {
        IndexGroup group = discovery.Index.Groups.FirstOrDefault(item => item.Key == selected);
        if (group == null)
        {
            return;
        }

        // Only files that discovery can resolve to a live file are offered.
        string[] paths = [.. group.Files
            .Where(file => discovery.LiveFile(file.Path) != null)
            .Select(file => file.Path)];
        if (paths.Length == 0)
        {
            return;
        }

        // The list shows file names, and each tooltip carries the full path.
        KitAlmanacChoice.Open(window, text("Configuration files"), paths, [], false,
            chosen => FileActions(chosen[0]),
            Path.GetFileName,
            path => text("Open actions for this configuration file.") + "\n" + path);
    }

    private void FileActions(string path)
    {
        // The ids stay untranslated; FileActionLabel maps each id to the text shown for it.
        List<string> choices =
        [
            "Edit as text",
            "Keep mine",
            "Reset filtered settings",
            "Undo session",
            "Undo all this session"
        ];
        if (fileActions == null)
        {
            return;
        }

        // For a file that can be saved or reloaded, the order becomes: Edit as text, Reload, Keep
        // mine, Save, Reset filtered settings, Undo session, Undo all this session.
        if (fileActions.CanSaveOrReload(path))
        {
            choices.Insert(1, "Reload");
            choices.Insert(3, "Save");
        }
        // Remove unused is offered only when none of the file's entries is hidden.
        if (!discovery.Entries(path).Any(entry => Hidden(entry)))
        {
            choices.Add("Remove unused");
        }

        string[] labels = [.. choices.Select(FileActionLabel)];

        // The menu opens on the next TickActions call, not inside the chooser's callback.
        deferredAction = new FileActionMenu { owner = this, labels = labels, choices = choices, path = path }.Open;
    }

    private string FileActionLabel(string id) => id switch
    {
        "Edit as text" => text("Edit as text"),
        "Keep mine" => text("Keep mine"),
        "Reset filtered settings" => text("Reset filtered settings"),
        "Undo session" => text("Undo session"),
        "Undo all this session" => text("Undo all this session"),
        "Reload" => text("Reload"),
        "Save" => text("Save"),
        "Remove unused" => text("Remove unused"),
        _ => id
    };

    private void TickActions()
    {
        // The field is cleared before the call, so if the action queues another deferred action,
        // that one is kept for the next tick.
        Action action = deferredAction;
        deferredAction = null;
        action?.Invoke();

        // With no preferences attached, file watching stays on.
        if (preferences?.WatchFiles.Value ?? true)
        {
            fileActions?.Tick(IsOpen, Time.unscaledTime);
        }

        if (fileActions == null || heading == null)
        {
            return;
        }

        IndexGroup group = discovery.Index.Groups.FirstOrDefault(item => item.Key == selected);
        if (group?.Files.Any(file => fileActions.ChangedOnDisk(file.Path)) == true)
        {
            string message = text("Changed on disk. Choose Reload or Keep mine in Files");
            // Comparing with the translated text sets the warning once instead of on every tick.
            if (actionMessage != message)
            {
                SetActionText("Changed on disk. Choose Reload or Keep mine in Files");
                lastFingerprint = "";
                dirty = true;
            }
        }
    }

    /// <summary>Moves keyboard focus into the toolbar.</summary>
    public void FocusToolbar()
    {
        if (tools.Count > 0)
        {
            EventSystem.current?.SetSelectedGameObject(tools[0].gameObject);
        }
    }

    /// <summary>Gets the key of the selected plugin.</summary>
    public string SelectedPlugin => selected;

    /// <summary>Occurs when a toolbar action requests its owning module.</summary>
    /// <remarks>The payload identifies a regular tool rather than the temporary keybind filter.</remarks>
    public event Action<string> ToolRequested;

    /// <summary>Uses Almanac's durable UI preferences.</summary>
    public void ConfigurePreferences(AlmanacPreferences value)
    {
        preferences = value ?? throw new ArgumentNullException(nameof(value));
        showAdvanced = value.ShowAdvanced.Value;
        // Restores the last plugin only when remembering is on; LegacyPluginIds.Current maps the
        // stored id to its current form.
        if (value.RememberWindow.Value) selected = LegacyPluginIds.Current(value.LastPlugin.Value);
        if (window?.Panel != null)
        {
            Reflow(window.Panel.rect.size);
        }

        dirty = true;
    }

    /// <summary>
    /// Preferences are written through the window's writer as TOML text, in the same way as other
    /// entries.
    /// </summary>
    private void Preference<T>(ConfigEntry<T> entry, T value) =>
        writer.TryWrite(entry, TomlTypeConverter.ConvertToString(value, typeof(T)));

    private void ConfigureCanvas()
    {
        RectTransform panel = window.Panel;
        // Reuses the panel's Canvas if it has one, so that repeated calls never add a second one.
        Canvas canvas = panel.GetComponent<Canvas>() ?? panel.gameObject.AddComponent<Canvas>();
        Canvas menu = panel.parent.GetComponentInParent<Canvas>();
        canvas.overrideSorting = true;
        if (menu != null)
        {
            canvas.sortingLayerID = menu.sortingLayerID;
        }

        // Draws at least at order 10000, or one above the menu canvas. For example, a menu at
        // 12000 gives 12001, and a menu at 5 gives 10000.
        canvas.sortingOrder = Math.Max(10000, menu != null ? menu.sortingOrder + 1 : 10000);
        // An overriding canvas needs its own raycaster, or its buttons do not receive pointer
        // events.
        if (panel.GetComponent<GraphicRaycaster>() == null)
        {
            panel.gameObject.AddComponent<GraphicRaycaster>();
        }
    }

    private void SyncPreferences()
    {
        if (preferences == null || window?.Panel == null)
        {
            return;
        }

        if (showAdvanced != preferences.ShowAdvanced.Value)
        {
            showAdvanced = preferences.ShowAdvanced.Value;
            advanced?.SetValue(showAdvanced);
            dirty = true;
        }

        // Opacity applies to the whole panel through a CanvasGroup, which is added on first use.
        CanvasGroup group = window.Panel.GetComponent<CanvasGroup>()
            ?? window.Panel.gameObject.AddComponent<CanvasGroup>();
        group.alpha = preferences.WindowOpacity.Value;
        Fit();
        // A reflow happens only when the drawer width preference gives a different left pane
        // width.
        float width = PaneWidth(window.Panel.rect.width);
        if (!Mathf.Approximately(leftWidth, width))
        {
            Reflow(window.Panel.rect.size);
        }
    }

    private void Fit()
    {
        RectTransform rect = window.Panel;
        RectTransform canvas = rect.parent as RectTransform;
        if (canvas == null)
        {
            return;
        }

        // The window width is unlimited unless the main menu's modded text is visible.
        float limit = float.PositiveInfinity;
        GameObject moddedText = FejdStartup.instance != null ? FejdStartup.instance.m_moddedText : null;
        if (moddedText != null && moddedText.activeInHierarchy)
        {
            TMP_Text label = moddedText.GetComponentInChildren<TMP_Text>();
            Vector3 point = label != null && label.textInfo != null && label.textInfo.characterCount > 0
                ? label.transform.TransformPoint(label.textBounds.min)
                : Corner((RectTransform)moddedText.transform);
            // The limit is the horizontal distance from the canvas centre to the left edge of the
            // modded text, or of its bottom-left corner; a gap of zero or less is ignored.
            float gap = canvas.InverseTransformPoint(point).x - canvas.rect.center.x;
            if (gap > 0)
            {
                limit = gap;
            }
        }

        // Canvas size and limit are divided by the scale, so the size is in unscaled units. For
        // example, a 1920-wide canvas at scale 1.5 allows 1280.
        float scale = WindowScale.Factor(preferences?.WindowScale.Value);
        (float width, float height) = WindowFit.Size(canvas.rect.width / scale, canvas.rect.height / scale, limit / scale);
        Vector2 size = new(width, height);
        if (!Mathf.Approximately(rect.localScale.x, scale))
        {
            rect.localScale = new Vector3(scale, scale, 1f);
        }

        // An unchanged size skips the panel refresh and the reflow.
        if (rect.sizeDelta == size)
        {
            return;
        }

        rect.sizeDelta = size;
        KitPanel.Refresh(rect);
        Reflow(size);
    }

    private static Vector3 Corner(RectTransform rect)
    {
        // GetWorldCorners fills the corners in order from bottom-left, so index 0 is the
        // bottom-left corner.
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners[0];
    }

    private void HideMainMenu()
    {
        GameObject menu = FejdStartup.instance != null ? FejdStartup.instance.m_mainMenu : null;
        // The menu is not hidden when the window sits inside it, because that would hide the
        // window as well.
        if (menu == null || !menu.activeSelf || window?.Panel == null || window.Panel.IsChildOf(menu.transform))
        {
            return;
        }

        menu.SetActive(false);
        hiddenMainMenu = menu;
    }

    private void RestoreMainMenu()
    {
        if (hiddenMainMenu != null)
        {
            hiddenMainMenu.SetActive(true);
        }

        hiddenMainMenu = null;
    }

    /// <summary>
    /// The drawer width (default 300) is clamped to at least 220 and at most width minus 430. At
    /// width 900 the maximum is 470, so 300 stays; at width 600 the maximum drops to the 220 floor.
    /// </summary>
    private float PaneWidth(float width) => Mathf.Clamp(
        preferences?.DrawerWidth.Value ?? 300f,
        220f,
        Mathf.Max(220f, width - 430f));

    private void Reflow(Vector2 size)
    {
        if (window?.Panel == null || plugins == null || settings == null)
        {
            return;
        }

        leftWidth = PaneWidth(size.x);
        // The right pane gets what is left after the left pane and 60 of margins, but never less
        // than 320.
        rightWidth = Mathf.Max(320, size.x - leftWidth - 60);
        title.rectTransform.sizeDelta = new Vector2(leftWidth, 32f);
        float x = leftWidth + 40f;
        float closeWidth = RowButtons.Width(60f, AlmanacButtons.CaptionWidth(close));
        // Extra caption width of the close button beyond its 60 base, which shifts the search box
        // and the advanced toggle left.
        float actionWidth = closeWidth - 60f;
        Set(search.Rect, new Vector2(x, -16f), new Vector2(Mathf.Max(100, rightWidth - 220f - actionWidth), 32f));
        Set(advanced.Button.transform as RectTransform, new Vector2(size.x - 230f - actionWidth, -16f), new Vector2(140f, 32f));
        Set(close.transform as RectTransform, new Vector2(size.x - 20f - closeWidth, -16f), new Vector2(closeWidth, 32f));
        // Each tool is weighted by its caption length plus 2, with a minimum of 5; a button
        // without a label weighs 7.
        int[] weights = [.. tools.Select(button => Mathf.Max(5, (button.GetComponentInChildren<TMP_Text>(true)?.text.Length ?? 5) + 2))];
        float total = weights.Sum();
        float currentX = x;
        for (int i = 0; i < tools.Count; i++)
        {
            // Width is shared out by weight. Weights 10 and 30 across 412 usable pixels give 103
            // and 309, each drawn 4 narrower as a gap.
            float toolWidth = (rightWidth - 12f) * weights[i] / total;
            Set(tools[i].transform as RectTransform, new Vector2(currentX, -60f), new Vector2(toolWidth - 4f, 30f));
            currentX += toolWidth;
        }

        Set(plugins.Root, new Vector2(20f, -100f), new Vector2(leftWidth, Mathf.Max(200f, size.y - 152f)));
        Set(settings.Root, new Vector2(x, -133f), new Vector2(rightWidth, Mathf.Max(170f, size.y - 185f)));
        float selectedWidth = Mathf.Max(100, rightWidth - 140f);
        Set(heading.rectTransform, new Vector2(x, -102f), new Vector2(selectedWidth, 28f));
        if (collapseAll != null)
        {
            Set(collapseAll.transform as RectTransform, new Vector2(x + rightWidth - 130f, -100f), new Vector2(130f, 28f));
        }

        // The footer sits 52 above the panel's bottom edge and spans its width minus 20 margins on
        // each side.
        Set(footer.rectTransform, new Vector2(20f, -size.y + 52f), new Vector2(size.x - 40f, 40f));
        foreach (RowView view in views.Values)
        {
            view.Reflow();
        }

        lastFingerprint = "";
        dirty = true;
    }

    private static void Set(RectTransform rect, Vector2 at, Vector2 size)
    {
        Position(rect, at);
        rect.sizeDelta = size;
    }

    private void BuildToolbar(RectTransform panel)
    {
        // Keybinds is handled inside the window; the other ids are passed to ToolRequested.
        string[] actions = ["profiles", "convert", "logging", "data", "keybinds"];
        string[] labels =
        [
            text("Profiles"),
            text("Convert"),
            text("Logging"),
            text("Data"),
            text("Keybinds")
        ];

        for (int index = 0; index < actions.Length; index++)
        {
            string id = actions[index];
            Button button = AlmanacButtons.Create(panel, "Tool_" + id, labels[index], () =>
            {
                // Keybinds replaces all filters with the keybinds filter and clears the plugin
                // selection, so the list shows keybind entries.
                if (id == "keybinds")
                {
                    filters.Clear();
                    filters.Add("keybinds");
                    selected = "";
                    dirty = true;
                    return;
                }

                ToolRequested?.Invoke(id);
            }, Vector2.zero, new Vector2(85, 30));
            tools.Add(button);
        }

        tools.Add(AlmanacButtons.Create(panel, "Filters", text("Filters"), FilterMenu, Vector2.zero, new Vector2(85, 30)));
        tools.Add(AlmanacButtons.Create(panel, "Pin", text("Pin"), TogglePin, Vector2.zero, new Vector2(70, 30)));
        tools.Add(AlmanacButtons.Create(panel, "Files", text("Files"), FileMenu, Vector2.zero, new Vector2(70, 30)));
        RefreshToolbarHelp();
        // Registers keyboard focus in button order: the tool buttons first, then Filters, Pin and
        // Files.
        for (int index = 0; index < tools.Count; index++)
        {
            window.Focusable(tools[index], index, 1);
        }
    }
}
