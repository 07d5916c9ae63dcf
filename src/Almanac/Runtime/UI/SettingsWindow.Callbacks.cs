/*
 * Holds the callback objects that SettingsWindow hands to its dialogs, buttons and filters, each
 * keeping the state one callback needs. EnumChoice opens a single-choice list of enum names and
 * pushes the pick through EnumField.changed. ResetRequest builds a reset preview, and
 * ResetConfirmation applies it only after the user confirms. FileActionMenu maps a chosen label to
 * an index, and FileActionChoice runs that action later through the owner's deferredAction and
 * RunAction. Many fields cache a delegate on first use with the `??=` pattern, so repeated opens
 * reuse one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Almanac.Runtime.UI;

public sealed partial class SettingsWindow : IDisposable
{
    private sealed partial class EnumField
    {
        public Action<string> changed;

        public KitWindow parent;

        public ElementType elementType;

        public string value;

        /// <summary>
        /// Forwards the text only when the edit is committed, so intermediate keystrokes never
        /// reach the changed handler.
        /// </summary>
        internal void Commit(KitFieldEdit edit)
        {
            if (edit.Commit)
            {
                changed(edit.Text);
            }
        }
    }

    private sealed class ElementType
    {
        public Type element;
    }

    private sealed class EnumChoice
    {
        public Button button;

        public EnumField field;

        public Action<IReadOnlyList<string>> choose;

        internal void Open()
        {
            // Lists every name of the element enum with the current value preselected, allowing
            // one pick; the Choose delegate is created once and cached in choose.
            KitAlmanacChoice.Open(this.field.parent, this.field.elementType.element.Name, Enum.GetNames(this.field.elementType.element), new string[1]
            {
                this.field.value
            }, multiple: false, choose ?? (choose = Choose));
        }

        internal void Choose(IReadOnlyList<string> chosen)
        {
            // Assumes the single-choice dialog delivers at least one name; an empty list would
            // throw here.
            this.field.changed(chosen[0]);
            TMP_Text caption = button.GetComponentInChildren<TMP_Text>();
            // The caption is refreshed only when the button has a TMP_Text child, so a button
            // without one keeps its label while the value still changes.
            if (caption != null)
            {
                caption.text = chosen[0];
            }
        }

        internal void DestroyButton()
        {
            Object.Destroy(button.gameObject);
        }
    }

    private sealed class ButtonRemoval
    {
        public Button button;

        internal void DestroyButton()
        {
            Object.Destroy(button.gameObject);
        }
    }

    private sealed class DependencyFollow
    {
        public NativeEntry native;

        public SettingsWindow owner;

        public KitAlmanacDialog dialog;

        /// <summary>
        /// Runs on every dialog Tick and disposes the dialog once its entry becomes hidden or its
        /// dependencies evaluate as disabled.
        /// </summary>
        internal void CloseWhenUnavailable()
        {
            if (this.owner.Hidden(this.native.Entry) || !EntryDependencies.Evaluate(this.native.Entry).Enabled)
            {
                this.dialog.Dispose();
            }
        }

        internal void StopFollowing()
        {
            // Removal matches by target and method, so a new method-group delegate still
            // unsubscribes the handler that was added for this same instance.
            this.dialog.Tick -= CloseWhenUnavailable;
        }
    }

    private sealed class GroupWorldRows
    {
        public IndexGroup group;

        public Func<WorldSettingMetadata, bool> inGroup;

        internal bool InGroup(WorldSettingMetadata row)
        {
            // Keeps a world row when its ProductId equals the group's Key.
            return row.ProductId == group.Key;
        }
    }

    private sealed class WorldRowFilter
    {
        public WorldSettingMetadata metadata;

        public string reason;

        /// <summary>
        /// Returns false, meaning the row stays, when the filter matches: "cyribex" and "synced"
        /// always match, "changed" matches when WorldText is set, and "locked" matches when reason
        /// is non-empty. Any other filter excludes the row; for example "locked" with reason ""
        /// gives !true || !false, which is true.
        /// </summary>
        internal bool Excludes(string filter)
        {
            if (filter != "cyribex" && filter != "synced")
            {
                if (!(filter == "changed") || metadata.WorldText == null)
                {
                    return !(filter == "locked") || !(this.reason.Length > 0);
                }
                return false;
            }
            return false;
        }
    }

    private sealed class ResetPreviewLines
    {
        /// <summary>
        /// Single shared instance whose methods back the cached static itemLine and skipLine
        /// delegates.
        /// </summary>
        public static readonly ResetPreviewLines instance = new ResetPreviewLines();

        public static Func<ResetItem, string> itemLine;

        public static Func<ChangeSkip, string> skipLine;

        internal string ItemLine(ResetItem item)
        {
            // Formats an item as "Definition: Before → Value".
            return item.Entry.Definition + ": " + item.Before + " → " + item.Value;
        }

        internal string SkipLine(ChangeSkip skip)
        {
            return skip.Entry.Definition + ": " + skip.Reason;
        }
    }

    private sealed class ResetRequest
    {
        public IEnumerable<ConfigEntryBase> entries;

        public SettingsWindow owner;

        public Func<ConfigEntryBase, bool> shown;

        public Func<ConfigEntryBase, bool> drawerWorks;

        public Func<ConfigEntryBase, ChangeSkip> drawerSkip;

        public Func<ResetItem, bool> drawerFailed;

        internal void Preview()
        {
            // Builds the preview first and then the dialog text, because the confirmation keeps
            // this exact preview for Apply.
            ResetConfirmation confirmation = new ResetConfirmation();
            confirmation.request = this;
            // Duplicates are dropped and only entries passing Shown are considered.
            ConfigEntryBase[] candidates = entries.Distinct().Where(shown ?? (shown = Shown)).ToArray();
            ConfigEntryBase[] drawerFailures = candidates.Where(this.owner.failedDrawers.Contains).ToArray();
            // Entries whose custom drawer failed are left out of the journal preview and are added
            // back below as skips instead.
            ResetPreview resetPreview = owner.journal.PreviewReset(candidates.Where(drawerWorks ?? (drawerWorks = DrawerWorks)));
            // When no drawer failed, the journal's preview is used unchanged; otherwise its items
            // are kept and one "Custom drawer failed" skip per failing entry follows the journal's
            // own skips.
            confirmation.preview = ((drawerFailures.Length == 0) ? resetPreview : new ResetPreview(this.owner.journal, resetPreview.Items, resetPreview.Skipped.Concat(drawerFailures.Select(drawerSkip ?? (drawerSkip = DrawerSkip))).ToArray()));
            // At most 12 changes and at most 4 skips are listed, while the summary line gives the
            // full counts; for example 20 changes and 6 skips show 12 lines, "Changes: 20 ·
            // Skipped: 6", then 4 skip lines.
            string text = string.Join("\n", confirmation.preview.Items.Take(12).Select(ResetPreviewLines.itemLine ?? (ResetPreviewLines.itemLine = ResetPreviewLines.instance.ItemLine)));
            text = text + "\n" + owner.text("Changes") + ": " + confirmation.preview.Items.Count + " · " + owner.text("Skipped") + ": " + confirmation.preview.Skipped.Count;
            text = text + "\n" + string.Join("\n", confirmation.preview.Skipped.Take(4).Select(ResetPreviewLines.skipLine ?? (ResetPreviewLines.skipLine = ResetPreviewLines.instance.SkipLine)));
            KitAlmanacTextEditor.Confirm(owner.window, owner.text("Reset preview"), text, confirmation.Confirm);
        }

        internal bool Shown(ConfigEntryBase entry)
        {
            // Hidden entries are never shown; a Browsable value of null counts as visible, and
            // only an explicit false hides the entry.
            if (!owner.Hidden(entry))
            {
                return new NativeEntry(entry).Attributes.Browsable != false;
            }
            return false;
        }

        internal bool DrawerWorks(ConfigEntryBase entry)
        {
            return !owner.failedDrawers.Contains(entry);
        }

        internal ChangeSkip DrawerSkip(ConfigEntryBase entry)
        {
            return new ChangeSkip(entry, owner.text("Custom drawer failed"));
        }

        internal bool DrawerFailed(ResetItem item)
        {
            return owner.failedDrawers.Contains(item.Entry);
        }
    }

    private sealed class ResetConfirmation
    {
        public ResetPreview preview;

        public ResetRequest request;

        public Action apply;

        internal void Confirm()
        {
            // Apply runs through the owner's RunAction rather than directly.
            request.owner.RunAction(Apply);
        }

        internal void Apply()
        {
            // Rechecks failedDrawers at apply time because a drawer can fail between preview and
            // confirmation; applying a stale preview is refused with an exception.
            if (this.preview.Items.Any(request.drawerFailed ?? (request.drawerFailed = ((ResetItem item) =>
            {
                return request.owner.failedDrawers.Contains(item.Entry);
            }))))
            {
                throw new InvalidOperationException(request.owner.text("A custom drawer failed after this preview; preview the reset again."));
            }
            request.owner.ShowOutcome(request.owner.journal.ApplyReset(this.preview));
        }
    }

    private sealed class FileActionMenu
    {
        public SettingsWindow owner;

        public string[] labels;

        public List<string> choices;

        public string path;

        public Action open;

        public Action removeUnused;

        public Func<ConfigEntryBase, bool> inFile;

        public Func<ConfigEntryBase, bool> undoableInFile;

        public Func<IndexedFile, IEnumerable<ConfigEntryBase>> fileEntries;

        public Func<ConfigEntryBase, bool> undoable;

        public Action<IReadOnlyList<string>> choose;

        internal bool ConnectedAsClient(ConfigEntryBase entry)
        {
            return this.owner.Facts(entry).ConnectedAsClient;
        }

        internal void Open()
        {
            // Opens a single-choice list of labels with nothing preselected.
            KitAlmanacChoice.Open(this.owner.window, this.owner.text("File actions"), this.labels, Array.Empty<string>(), multiple: false, choose ?? (choose = Choose));
        }

        internal void Choose(IReadOnlyList<string> chosen)
        {
            FileActionChoice choice = new FileActionChoice();
            choice.menu = this;
            // The label's position is used as the index into choices, so labels and choices must
            // stay in the same order; a label not found gives -1 and nothing runs.
            choice.picked = Array.IndexOf(this.labels, chosen[0]);
            if (choice.picked < 0)
            {
                return;
            }
            // Stores the action in the owner's deferredAction instead of running it inside the
            // choice callback.
            this.owner.deferredAction = choice.Run;
        }

        internal void ConfirmRemoveUnused()
        {
            owner.RunAction(RemoveUnused);
        }

        internal void RemoveUnused()
        {
            this.owner.fileActions.RemoveUnused(this.path);
            this.owner.SetActionText("Unused keys removed");
        }

        internal bool InFile(ConfigEntryBase entry)
        {
            return entry.ConfigFile.ConfigFilePath == this.path;
        }

        internal bool UndoableInFile(ConfigEntryBase entry)
        {
            // For an entry in this file, a client connection blocks undo of synced entries;
            // without a connection every entry in the file qualifies.
            if (entry.ConfigFile.ConfigFilePath == this.path)
            {
                if (this.owner.Facts(entry).ConnectedAsClient)
                {
                    return !this.owner.Facts(entry).EntrySynced;
                }
                return true;
            }
            return false;
        }

        internal IEnumerable<ConfigEntryBase> FileEntries(IndexedFile file)
        {
            return this.owner.discovery.Entries(file.Path);
        }

        internal bool Undoable(ConfigEntryBase entry)
        {
            // Same rule as UndoableInFile but across all files, and it also requires the entry to
            // be visible and not marked Browsable false.
            if (!this.owner.Hidden(entry))
            {
                if (new NativeEntry(entry).Attributes.Browsable != false)
                {
                    if (this.owner.Facts(entry).ConnectedAsClient)
                    {
                        return !this.owner.Facts(entry).EntrySynced;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }
    }

    private sealed class FileActionChoice
    {
        public int picked;

        public FileActionMenu menu;

        public Action perform;

        internal void Run()
        {
            this.menu.owner.RunAction(Perform);
        }

        internal void Perform()
        {
            // Dispatches on the choice string; a string that matches no case does nothing.
            switch (this.menu.choices[this.picked])
            {
                case "Edit as text":
                    {
                        this.menu.owner.EditAsText(this.menu.path);
                        break;
                    }
                case "Reload":
                    {
                        this.menu.owner.fileActions.Reload(this.menu.path);
                        this.menu.owner.SetActionText("Reloaded");
                        break;
                    }
                case "Keep mine":
                    {
                        this.menu.owner.fileActions.KeepMine(this.menu.path);
                        this.menu.owner.SetActionText("Kept current values");
                        break;
                    }
                case "Save":
                    {
                        this.menu.owner.fileActions.Save(this.menu.path);
                        this.menu.owner.SetActionText("Saved");
                        break;
                    }
                case "Remove unused":
                    {
                        IReadOnlyList<EntryKey> keys = this.menu.owner.fileActions.Unused(this.menu.path);
                        // Lists up to 12 unused keys, then the total count, before the
                        // confirmation removes them.
                        string message = string.Join("\n", keys.Take(12)) + "\n" + keys.Count + " " + this.menu.owner.text("keys; a backup is retained");
                        KitAlmanacTextEditor.Confirm(this.menu.owner.window, this.menu.owner.text("Remove unused keys"), message, this.menu.removeUnused ?? (this.menu.removeUnused = this.menu.ConfirmRemoveUnused));
                        break;
                    }
                case "Reset filtered settings":
                    {
                        // Resets only the selected entries that belong to this menu's file.
                        this.menu.owner.ResetSelection(this.menu.owner.SelectedEntries().Where(this.menu.inFile ?? (this.menu.inFile = ((ConfigEntryBase entry) =>
                        {
                            return entry.ConfigFile.ConfigFilePath == menu.path;
                        }))));
                        break;
                    }
                case "Undo session":
                    // Without a journal both undo actions silently do nothing.
                    if (this.menu.owner.journal != null)
                    {
                        // Undoes only selected entries of this file, skipping synced entries while
                        // connected as a client.
                        this.menu.owner.ShowOutcome(this.menu.owner.journal.Undo(this.menu.owner.SelectedEntries().Where(this.menu.undoableInFile ?? (this.menu.undoableInFile = this.menu.UndoableInFile))));
                    }
                    break;
                case "Undo all this session":
                    if (this.menu.owner.journal != null)
                    {
                        // Gathers the entries of every indexed file, not just this menu's file, so
                        // this undo spans the whole session.
                        IEnumerable<ConfigEntryBase> entries = this.menu.owner.discovery.Index.Files.SelectMany(this.menu.fileEntries ?? (this.menu.fileEntries = ((IndexedFile file) =>
                        {
                            return menu.owner.discovery.Entries(file.Path);
                        })));
                        this.menu.owner.ShowOutcome(this.menu.owner.journal.Undo(entries.Where(this.menu.undoable ?? (this.menu.undoable = this.menu.Undoable))));
                    }
                    break;
            }
        }
    }
}
