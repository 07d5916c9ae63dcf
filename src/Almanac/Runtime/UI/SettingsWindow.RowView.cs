/*
 * Builds and refreshes one row of the settings window. Build tears down the row's previous
 * controls and recreates one of three layouts: a section header with collapse and reset buttons, a
 * read-only text row for models without a native entry, or a value editor picked from the entry's
 * editor kind. BuildAdvanced covers the numeric, vector, custom-drawer, uGUI-drawer and
 * dialog-backed kinds; its drawers fall back to simpler editors after failures. RefreshEffective
 * re-reads the entry to set each control's usability, value, tooltip and status text. Controls are
 * registered in the owner window's focus grid, and Dispose releases the same resources Build tears
 * down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace ZalraRia.Almanac.Runtime.UI
{
    public sealed partial class SettingsWindow : IDisposable
    {
        private sealed partial class RowView : IDisposable
        {
            private void Build()
            {
                // Build runs again when a custom drawer fails (see the error callback in
                // BuildAdvanced), so it first drops focus registrations, editors, the text field
                // and the toggle, and clears the row's children before creating new ones.
                UnregisterFocus();
                ReleaseEditors();
                field?.Destroy();
                field = null;
                toggle?.Dispose();
                toggle = null;
                Clear(rect);
                // These references are cleared because the header and info branches return before
                // assigning all of them, and later code tests them for null before touching the
                // buttons.
                cycle = reset = raw = null;
                // Header titles use 18pt text and setting names use 16pt.
                name = Label(rect, "Name", model.Title, new Vector2(8, -4), new Vector2(320, 30), model.Header ? 18 : 16);
                if (model.Header)
                {
                    // Remove returns false when the section was expanded, so the key is added and
                    // the section collapses; otherwise removing it expands the section. The "+ "
                    // prefix therefore marks a collapsed section, and dirty asks the owner to
                    // redraw.
                    cycle = AlmanacButtons.Create(rect, "Collapse",
                        (owner.collapsed.Contains(model.Key) ? "+ " : "- ") + model.Title,
                        () => { if (!owner.collapsed.Remove(model.Key)) owner.collapsed.Add(model.Key); owner.dirty = true; },
                        Vector2.zero, new Vector2(500, 30));
                    // The collapse button already shows the title, so the plain name label is
                    // hidden.
                    name.gameObject.SetActive(false);
                    // Gathers every entry of this file whose computed heading equals this row's
                    // section and hands them to ResetSelection as a single group.
                    reset = AlmanacButtons.Create(rect, "ResetSection", owner.text("Reset section"),
                        () => owner.ResetSelection(owner.discovery.Entries(model.File.Path).Where(entry =>
                        Presentation.Heading(new NativeEntry(entry).Attributes, entry.Definition.Section) == model.Section)),
                        Vector2.zero, new Vector2(150, 30));
                    owner.Help(cycle.gameObject, model.Title, owner.text("Collapse or expand this settings section."));
                    owner.Help(reset.gameObject, owner.text("Reset section"),
                        owner.text("Preview restoring this section's settings to their defaults. Locked and hidden settings remain protected."));
                    // Header rows return here, so RegisterFocus and Reflow at the end of Build do
                    // not run for them.
                    return;
                }
                description = Label(rect, "Description", model.Info, new Vector2(8, -40), new Vector2(710, 36), 14);
                state = Label(rect, "State", "", new Vector2(8, -80), new Vector2(710, 26), 14);
                // Models without a native entry are informational. Their labels become raycast
                // targets so hovering them shows help.
                if (model.Native == null)
                {
                    name.raycastTarget = true; owner.Help(name.gameObject, model.Title, model.Info);
                    description.raycastTarget = true; owner.Help(description.gameObject, model.Title, model.Info);
                    // A non-empty CodecError marks the row read-only, and the error is appended to
                    // both the state line and the name tooltip.
                    if (model.CodecError.Length > 0)
                    {
                        state.text = owner.text("Read-only: value converter failed") + " | " + model.CodecError;
                        name.raycastTarget = true;
                        KitTooltip.Set(name.gameObject, model.Title, model.Info + "\n" + state.text);
                    }
                    return;
                }
                NativeEntry native = model.Native;
                // After a drawer has failed, the fallback editor kind is used instead of the
                // configured one, so the broken drawer is not built again.
                EditorKind kind = drawerFailed
                    ? EditorSelector.Fallback(native.Shape, native.Attributes, native.Text()).Kind
                    : native.Editor.Kind;
                // In text mode BuildAdvanced is never called because of short-circuiting. The
                // basic controls below are also used when BuildAdvanced returns false for a kind
                // it does not handle.
                if (rawMode || !BuildAdvanced(native, kind))
                {
                    // A non-bool BoxedValue shows as Off.
                    if (rawMode == false && kind == EditorKind.Toggle)
                    {
                        toggle = KitToggle.Create(rect, "Value", native.Entry.BoxedValue is bool value && value,
                            next => owner.WriteValue(model.Native, next),
                            new Vector2(350, -3), new Vector2(220, 30), owner.text("On"), owner.text("Off"));
                    }
                    else if (!rawMode && (kind == EditorKind.Dropdown || kind == EditorKind.Cycle))
                    {
                        // The main button steps to the next option through Cycle, and the small
                        // "..." button opens the full choice list.
                        cycle = AlmanacButtons.Create(rect, "Value", native.Text(), Cycle,
                            new Vector2(350, -3), new Vector2(220, 30));
                        choice = AlmanacButtons.Create(rect, "Choices", "...",
                            () => owner.Choices(model.Native, false), Vector2.zero, new Vector2(28, 30));
                    }
                    else
                    {
                        // Every remaining case, including text mode, gets a text field. Its input
                        // is converted by InputText before it is validated or written, and it is
                        // written only when the edit ends with a commit.
                        field = KitTextField.Create(rect, "Value", KitFieldMode.HeaderInput,
                            new Vector2(350, -3), new Vector2(220, 30), null, null);
                        field.Validator = value => model.Native.Parse(InputText(value)).Valid;
                        field.Ended += edit =>
                        {
                            if (edit.Commit) owner.Write(model.Native, InputText(edit.Text));
                        };
                    }
                }

                // The Reset and Text buttons are added after the value control in every native
                // layout, including advanced ones.
                if (Presentation.ShowsResetButton(native.Attributes))
                {
                    reset = AlmanacButtons.Create(rect, "Reset", owner.text("Reset"),
                        () => owner.Reset(model.Native), new Vector2(648, -3), new Vector2(72, 30));
                }
                if (EditorSelector.CanEditAsText(native.Shape, native.Attributes))
                {
                    raw = AlmanacButtons.Create(rect, "TextMode", owner.text("Text"),
                        () => owner.TextEditor(model.Native, true), new Vector2(578, -3), new Vector2(64, 30));
                }
                RegisterFocus();
                Reflow();
            }
            private void RegisterFocus()
            {
                // Focus rows start at 2 plus the model index. Column 1 holds the value control,
                // column 2 the text-mode button and column 3 the reset button.
                int row = 2 + model.Index;
                if (field != null) owner.window.Focusable(field.Input, 1, row);
                if (toggle != null) owner.window.Focusable(toggle.Button, 1, row);
                if (cycle != null) owner.window.Focusable(cycle, 1, row);
                if (raw != null) owner.window.Focusable(raw, 2, row);
                if (reset != null) owner.window.Focusable(reset, 3, row);
                FocusEditors(row);
            }
            private bool Basic(NativeEntry native)
            {
                // Resolves the editor kind the same way Build does, so it agrees with what Build
                // actually created.
                EditorKind kind = drawerFailed
                    ? EditorSelector.Fallback(native.Shape, native.Attributes, native.Text()).Kind
                    : native.Editor.Kind;
                // These are the kinds the basic path can edit, which RefreshEffective counts as
                // usable even when no advanced control exists.
                return kind == EditorKind.Toggle || kind == EditorKind.Dropdown || kind == EditorKind.Cycle ||
                    kind == EditorKind.Slider || kind == EditorKind.Spinner || kind == EditorKind.TextField ||
                    kind == EditorKind.RawText;
            }
            private string DisplayText(NativeEntry native)
            {
                // For plain string settings that do not use the TOML converter, the stored string
                // is shown as-is, with null shown as an empty string. Every other case shows the
                // serialized text.
                return rawMode || native.Shape.Kind != SettingKind.String ||
                    EditorSelector.Codec(native.Shape, native.Attributes) == CodecChoice.TomlConverter
                        ? native.Text()
                        : native.Entry.BoxedValue as string ?? "";
            }
            private string InputText(string value)
            {
                NativeEntry native = model.Native;
                // This is the inverse of DisplayText: for those same plain string settings, the
                // typed text is passed through TomlTypeConverter.ConvertToString before parsing or
                // writing, so the user edits the unescaped value.
                return rawMode || native.Shape.Kind != SettingKind.String ||
                    EditorSelector.Codec(native.Shape, native.Attributes) == CodecChoice.TomlConverter
                        ? value
                        : TomlTypeConverter.ConvertToString(value, typeof(string));
            }
            private void Cycle()
            {
                NativeEntry native = model.Native;
                // AcceptableList takes precedence over EnumNames, and the method does nothing when
                // neither offers any options.
                IReadOnlyList<string> entries = native.Shape.AcceptableList ?? native.Shape.EnumNames;
                if (entries == null || entries.Count == 0) return;
                // When the current serialized value is not in the list, IndexOf returns -1 and (−1
                // + 1) % n selects the first option. With three options and the current value at
                // index 2, (2 + 1) % 3 wraps to index 0.
                int index = entries.ToList().IndexOf(native.RawSerialized());
                object value = TomlTypeConverter.ConvertToValue(entries[(index + 1) % entries.Count], native.Entry.SettingType);
                owner.WriteValue(native, value);
            }
            internal void RefreshEffective()
            {
                // Header and info rows have no native entry, and Dispose nulls model, so both
                // cases end here.
                if (model == null || model.Native == null) return;
                NativeEntry native = model.Native;
                // A hidden or non-browsable entry deactivates the row and marks the owner dirty so
                // the list can be laid out again.
                if (owner.Hidden(native.Entry) || native.Attributes.Browsable == false)
                {
                    rect.gameObject.SetActive(false);
                    owner.dirty = true;
                    return;
                }
                try
                {
                    NativeWriteFacts facts = owner.Facts(native.Entry);
                    string locked = Locked(native, facts);
                    if (model.ServerSet && locked.Length == 0)
                    {
                        locked = owner.text("Set by the server.");
                    }
                    // writeLocked keeps only the real lock reason, before the "edit as text"
                    // message is added below. Reset and Text stay enabled when only the visual
                    // editor is unusable.
                    string writeLocked = locked;
                    // Usable requires three things: no lock, some way to edit (text mode, a basic
                    // kind or an advanced control), and a codec other than None.
                    bool usable = locked.Length == 0 && (rawMode || Basic(native) || HasAdvanced) &&
                        EditorSelector.Codec(native.Shape, native.Attributes) !=
                            CodecChoice.None;
                    GameObject focus = EventSystem.current?.currentSelectedGameObject;
                    // If keyboard focus sits inside a row that is becoming unusable, the selection
                    // is cleared so navigation is not left on a disabled control.
                    if (!usable && focus && focus.transform.IsChildOf(rect)) EventSystem.current.SetSelectedGameObject(null);
                    if (locked.Length == 0 && !usable) locked = owner.text("Edit this value as text.");
                    string displayText = DisplayText(native);
                    // The single-line field turns read-only for values longer than 256 characters
                    // or containing a newline, carriage return or tab.
                    if (field != null && (displayText.Length > 256 ||
                        displayText.IndexOfAny(new[] { '\n', '\r', '\t' }) >= 0))
                    {
                        usable = false;
                        locked = owner.text("This value needs the multiline editor; this preview is read-only.");
                    }
                    if (field != null)
                    {
                        field.SetUsable(usable);
                        // An external file reload must not overwrite or derail a partially typed UI value.
                        if (!field.Focused) field.Text = displayText;
                        KitTooltip.Set(field.Input.gameObject, model.Title, locked + "\n" + displayText);
                    }
                    toggle?.SetUsable(usable, locked);
                    // The toggle is pushed the current value on every refresh, so external changes
                    // show up. A non-bool value shows as Off.
                    if (toggle != null) toggle.SetValue(native.Entry.BoxedValue is bool value && value);
                    if (cycle != null)
                    {
                        cycle.interactable = usable;
                        TMP_Text text = cycle.GetComponentInChildren<TMP_Text>(true);
                        // The cycle button's label is updated to the current serialized text,
                        // since Cycle writes a value without touching the button.
                        if (text != null) text.text = native.Text();
                        KitTooltip.Set(cycle.gameObject, model.Title, locked);
                    }
                    if (reset != null)
                    {
                        reset.interactable = writeLocked.Length == 0;
                        KitTooltip.Set(reset.gameObject, owner.text("Reset"), locked);
                    }
                    if (raw != null) raw.interactable = writeLocked.Length == 0;
                    RefreshEditors(usable);
                    // Server-set rows hide the text, reset and undo buttons entirely instead of
                    // only disabling them.
                    raw?.gameObject.SetActive(!model.ServerSet);
                    reset?.gameObject.SetActive(!model.ServerSet);
                    undo?.gameObject.SetActive(!model.ServerSet);
                    model.NativeConflict = NativeKeyConflicts.Describe(native.Entry.BoxedValue);
                    name.text = model.Title;
                    description.text = owner.DescriptionText(model);
                    string draftError = DraftError(native);
                    // The state line shows, in order of priority, the lock reason, then any draft
                    // error, then the status with sync, timing, chord-clash, conflict and mark
                    // notes appended.
                    state.text = locked.Length > 0 ? locked :
                        draftError.Length > 0 ? draftError :
                        owner.Status(native) + (facts.EntrySynced ? " | " + owner.text("Synced") : "") +
                        Suffix(owner.TimingNote(native, model.File)) + Suffix(owner.ChordClash(native.Entry)) +
                        (model.NativeConflict.Length > 0 ? " | " + model.NativeConflict : "") + owner.MarkText(native);
                    // The setting's owner is always placed first, and a file-only note is appended
                    // after the rest.
                    state.text = owner.SettingOwner(native) + (state.text.Length > 0 ? " | " + state.text : "") +
                        (model.FileOnly ? " | " + owner.text("Normally edited in the config file") : "");
                    name.raycastTarget = true;
                    KitTooltip.Set(name.gameObject, model.Title, native.Entry.Definition + "\n" + model.Info + "\n" + locked);
                    RefreshHelp(locked, displayText);
                }
                catch (Exception error)
                {
                    // Any failure during refresh shows the base exception's message and disables
                    // every control the row holds.
                    if (state != null) state.text = error.GetBaseException().Message;
                    field?.SetUsable(false); toggle?.SetUsable(false, "");
                    if (cycle != null) cycle.interactable = false;
                    if (reset != null) reset.interactable = false;
                    if (raw != null) raw.interactable = false;
                    if (undo != null) undo.interactable = false;
                }
            }
            /// <summary>
            /// Returns the names of the row's active Selectables that currently accept interaction.
            /// </summary>
            internal IEnumerable<string> UsableControls() =>
                rect.GetComponentsInChildren<Selectable>(false).Where(control =>
                    control.gameObject.activeInHierarchy && control.IsInteractable()).Select(control => control.name);
            internal bool ServerSet => model?.ServerSet ?? false;
            internal string RowKey => model?.Key ?? "";
            public void Dispose()
            {
                // Matches Build's teardown, and also nulls model so a later RefreshEffective
                // returns early.
                UnregisterFocus();
                ReleaseEditors();
                field?.Destroy();
                field = null;
                toggle?.Dispose();
                toggle = null;
                model = null;
            }
            private bool HasAdvanced => number != null || vectors.Count > 0 ||
                editor != null || drawer != null || ugui != null;
            private bool BuildAdvanced(NativeEntry native, EditorKind kind)
            {
                // Spinner and slider kinds share one numeric widget. Its range is passed only when
                // the shape has one, its step defaults to 1, and its formatter converts the value
                // to the setting type with the Inv culture before serializing.
                if (kind == EditorKind.Spinner || kind == EditorKind.Slider)
                {
                    EditorChoice choice = EditorSelector.Fallback(native.Shape, native.Attributes, native.Text());
                    number = KitAlmanacNumber.Create(rect, "Number", new Vector2(350, -3), new Vector2(220, 30),
                        native.Text(), text => native.Parse(text).Valid,
                        text => owner.Write(model.Native, text), Step,
                        native.Shape.HasRange ? native.Shape.RangeMin : (double?)null,
                        native.Shape.HasRange ? native.Shape.RangeMax : (double?)null,
                        choice.Step ?? 1, choice.Percent,
                        value => owner.Serialize(native, Convert.ChangeType(value, native.Entry.SettingType, Inv)));
                    // The unit label is created only when the Unit attribute is non-empty, and it
                    // gets a tooltip repeating the unit.
                    if (!string.IsNullOrEmpty(native.Attributes.Unit))
                    {
                        unit = Label(rect, "Unit", native.Attributes.Unit, Vector2.zero,
                            new Vector2(48, 30), 14);
                        unit.raycastTarget = true;
                        KitTooltip.Set(unit.gameObject, owner.text("Unit"), native.Attributes.Unit);
                    }
                    return true;
                }
                if (kind == EditorKind.VectorRow)
                {
                    // The component count comes from the fallback choice's Fields value, and each
                    // field is offset 55 units to the right of the previous one.
                    int count = EditorSelector.Fallback(native.Shape, native.Attributes, native.Text()).Fields;
                    string[] labels = { "X", "Y", "Z", "W" };
                    for (int index = 0; index < count; index++)
                    {
                        // The loop variable is copied so each Ended handler keeps its own
                        // component index; a for loop's variable is shared by all closures.
                        int component = index;
                        KitTextField componentField = KitTextField.Create(rect, "Component" + index, KitFieldMode.HeaderInput,
                            new Vector2(350 + index * 55, -3), new Vector2(50, 30), null, null);
                        // Components must parse as finite floats with the Inv culture, so NaN and
                        // infinity are rejected.
                        componentField.Validator = text => float.TryParse(text, NumberStyles.Float, Inv, out var parsed) &&
                            !float.IsNaN(parsed) && !float.IsInfinity(parsed);
                        componentField.Ended += edit =>
                        {
                            // A component is applied only on commit and only while the field
                            // reports its text as valid.
                            if (edit.Commit && componentField.Valid)
                            {
                                ChangeVector(component, float.Parse(edit.Text, Inv));
                            }
                        };
                        vectors.Add(componentField);
                        vectorLabels.Add(Label(rect, "Label" + index, labels[index], Vector2.zero, new Vector2(18, 30), 14));
                    }
                    return true;
                }
                if (kind == EditorKind.UguiDrawer && !drawerFailed)
                {
                    // A uGUI drawer that throws while it is being built records the error and the
                    // row is rebuilt with the fallback kind.
                    try
                    {
                        BuildUgui(native);
                        name.gameObject.SetActive(Presentation.ShowsSettingName(native.Attributes, true));
                        return true;
                    }
                    catch (Exception error)
                    {
                        UguiFailed(native, error);
                        return BuildAdvanced(native, EditorSelector.Fallback(
                            native.Shape, native.Attributes, native.Text()).Kind);
                    }
                }
                if (kind == EditorKind.CustomDrawer && !drawerFailed)
                {
                    // A custom drawer gets its own child RectTransform, which becomes drawerRect.
                    GameObject custom = new GameObject("CustomDrawer", typeof(RectTransform));
                    custom.transform.SetParent(rect, false);
                    drawerRect = (RectTransform)custom.transform;
                    try
                    {
                        // The drawer is handed a draw delegate, a usability check and a write
                        // callback. The check blocks drawing while a dialog is open, when the
                        // entry is hidden, or when it is locked; lock facts are read fresh on each
                        // call.
                        drawer = KitAlmanacDrawer.Create(drawerRect, native.Entry,
                            () => native.CustomDrawer.DynamicInvoke(native.Entry),
                            () => KitAlmanacDialog.Active == null && !owner.Hidden(native.Entry) &&
                                Locked(new NativeEntry(native.Entry), owner.Facts(native.Entry)).Length == 0,
                            value => owner.WriteValue(new NativeEntry(native.Entry), value),
                            error =>
                            {
                                owner.writes[native.Entry] = new WriteState { Error = true, Message = error.Message };
                                owner.dirty = true;
                                // The first drawer error only records a message. The second marks
                                // the drawer failed, disposes it and rebuilds the row, and the
                                // rebuild then resolves the fallback kind because drawerFailed is
                                // set.
                                if (++drawerErrors >= 2)
                                {
                                    drawerFailed = true;
                                    owner.failedDrawers.Add(native.Entry);
                                    drawer?.Dispose();
                                    drawer = null;
                                    Build();
                                }
                            });
                        name.gameObject.SetActive(Presentation.ShowsSettingName(native.Attributes, true));
                        return true;
                    }
                    catch (Exception error)
                    {
                        // An exception while the drawer is created fails it at once with no second
                        // chance, and the row falls back immediately.
                        drawerFailed = true;
                        owner.failedDrawers.Add(native.Entry);
                        owner.writes[native.Entry] = new WriteState { Error = true, Message = error.GetBaseException().Message };
                        owner.dirty = true;
                        return BuildAdvanced(native, EditorSelector.Fallback(native.Shape, native.Attributes, native.Text()).Kind);
                    }
                }
                // These kinds cannot be edited inline, so the row shows an Edit button that opens
                // them through OpenEditor.
                if (kind == EditorKind.MultilineText || kind == EditorKind.ListEditor || kind == EditorKind.FlagsDropdown ||
                    kind == EditorKind.KeyCapture || kind == EditorKind.ShortcutCapture || kind == EditorKind.ColorPicker)
                {
                    editor = AlmanacButtons.Create(rect, "Edit", owner.text("Edit..."), OpenEditor,
                        new Vector2(350, -3), new Vector2(220, 30));
                    return true;
                }
                // Returning false makes Build fall back to the toggle, cycle or text-field
                // controls.
                return false;
            }
            private void BuildUgui(NativeEntry native)
            {
                // Any earlier drawer root is destroyed before a new one is created, so repeated
                // builds do not stack drawers.
                if (drawerRect != null) UnityEngine.Object.Destroy(drawerRect.gameObject);
                GameObject root = new GameObject("UguiDrawer",
                    typeof(RectTransform), typeof(RectMask2D));
                root.transform.SetParent(rect, false);
                drawerRect = (RectTransform)root.transform;
                drawerRect.anchorMin = drawerRect.anchorMax = drawerRect.pivot = new Vector2(0f, 1f);
                // Read-only is decided once at build time, from the ReadOnly attribute or a
                // current lock.
                uguiReadOnly = native.Attributes.ReadOnly == true || Locked(native, owner.Facts(native.Entry)).Length > 0;
                uguiValue = native.RawSerialized();
                GameObject content = new GameObject("Content", typeof(RectTransform));
                content.transform.SetParent(drawerRect, false);
                RectTransform surface = (RectTransform)content.transform;
                surface.anchorMin = surface.anchorMax = surface.pivot = new Vector2(0f, 1f);
                surface.anchoredPosition = Vector2.zero;
                surface.sizeDelta = new Vector2(owner.rightWidth - 20f, 70f);
                // The drawer gets the right pane's width minus 380, but never less than 220.
                ugui = new AlmanacUguiScope(surface, Math.Max(220f, owner.rightWidth - 380f), uguiReadOnly,
                    error => UguiFailed(native, error));
                AlmanacUguiScope.Invoke(native.UguiDrawer, ugui, native.Entry);
                if (drawerRect != null) Reflow();
            }
            private void UguiFailed(NativeEntry native, Exception error)
            {
                owner.writes[native.Entry] = new WriteState { Error = true, Message = error.GetBaseException().Message };
                owner.dirty = true;
                // Without a scope, the first error counts as a failure. Once a scope exists, the
                // second error marks the drawer failed.
                if (++drawerErrors >= 2 || ugui == null)
                {
                    drawerFailed = true;
                    owner.failedDrawers.Add(native.Entry);
                }
            }
            private string Step(int direction)
            {
                NativeEntry native = model.Native;
                // The step is the Step attribute if set, otherwise 1% of the range, otherwise 1.
                // For example, a 0..50 range gives 0.5.
                decimal step = (decimal)(native.Attributes.Step ??
                    (native.Shape.HasRange ? (native.Shape.RangeMax - native.Shape.RangeMin) / 100d : 1d));
                // Integer steps are rounded and at least 1. Math.Round on a decimal rounds halves
                // to even, so 0.5 becomes 0 and is raised to 1, and 2.5 becomes 2.
                if (native.Shape.Kind == SettingKind.Integer) step = Math.Max(1, Math.Round(step));
                // direction gives the sign of the change. The sum is computed in decimal and
                // converted to the setting type with the Inv culture, then serialized for the
                // numeric widget.
                object value = Convert.ChangeType(Convert.ToDecimal(native.Entry.BoxedValue, Inv) + step * direction, native.Entry.SettingType, Inv);
                return owner.Serialize(native, value);
            }
        }
    }
}
