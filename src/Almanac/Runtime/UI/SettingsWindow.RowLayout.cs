/*
 * Lays out, refreshes and wires up the controls of one settings row in the settings window, plus a
 * separate row type for per-world overrides. RowView picks a popup editor from the entry's editor
 * kind and converts vector-like values to float arrays and back. It positions the name, value
 * controls, action buttons, description and state lines from the window's right-hand width, and
 * applies a tagged text color only when it keeps enough contrast against the panel background.
 * WorldRowView builds its controls once in its constructor by setting kind, and its Refresh
 * re-reads the live world row to set usability and status text. Both register their controls for
 * keyboard focus by column and row, and unregister them when released or disposed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Runtime.Editing;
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
        private sealed partial class RowView : System.IDisposable
        {
            private void OpenEditor()
            {
                // When the inline drawer has failed, the kind comes from EditorSelector.Fallback
                // on the entry's shape, attributes and text, not from the entry's own editor. Any
                // kind not matched below opens the raw text editor.
                var native = model.Native;
                var kind = drawerFailed ? EditorSelector.Fallback(native.Shape, native.Attributes, native.Text()).Kind : native.Editor.Kind;
                // Raw mode wins over every kind, so a row in raw mode always opens the text editor
                // with the raw flag set, even for enums or colors.
                if (rawMode || kind == EditorKind.MultilineText) owner.TextEditor(native, rawMode);
                else if (kind == EditorKind.Cycle || kind == EditorKind.Dropdown || kind == EditorKind.FlagsDropdown) owner.Choices(native, kind == EditorKind.FlagsDropdown);
                else if (kind == EditorKind.KeyCapture || kind == EditorKind.ShortcutCapture)
                {
                    // Locked returns the reasons the entry cannot be edited; any reason at all
                    // stops the capture popup from opening.
                    if (SettingsWindow.Locked(native, owner.Facts(native.Entry)).Length != 0) return;
                    // A shortcut capture writes the whole chord, while a plain key capture writes
                    // only its main key. FollowDependency is called as soon as the popup is
                    // opened, separately from the write callback.
                    KitAlmanacKeyCapture.Open(owner.window, model.Title, kind == EditorKind.ShortcutCapture, chord => owner.WriteValue(native,
                        kind == EditorKind.ShortcutCapture ? (object)chord : chord.MainKey)); owner.FollowDependency(native);
                }
                else if (kind == EditorKind.ColorPicker)
                {
                    if (SettingsWindow.Locked(native, owner.Facts(native.Entry)).Length != 0) return;
                    // The current value is unboxed as a Color to seed the picker, and each picked
                    // color is written back through WriteValue.
                    KitAlmanacColor.Open(owner.window, model.Title, (Color)native.Entry.BoxedValue, value => owner.WriteValue(native, value)); owner.FollowDependency(native);
                }
                else if (kind == EditorKind.ListEditor) owner.ListEditor(native);
                else owner.TextEditor(native, true);
            }
            /// <summary>
            /// Flattens the current value into x, y, z, w order, giving 2, 3 or 4 floats. Any value
            /// that is not a Vector2, Vector3 or Vector4 is unboxed as a Quaternion.
            /// </summary>
            private float[] Vector()
            {
                var value = model.Native.Entry.BoxedValue;
                if (value is Vector2 two) return new[] { two.x, two.y };
                if (value is Vector3 three) return new[] { three.x, three.y, three.z };
                if (value is Vector4 four) return new[] { four.x, four.y, four.z, four.w };
                var quaternion = (Quaternion)value; return new[] { quaternion.x, quaternion.y, quaternion.z, quaternion.w };
            }
            private void ChangeVector(int component, float value)
            {
                // The value is read fresh from the entry, so edits to other components that were
                // already written are kept. For example, Vector3 (1, 2, 3) with component 1 set to
                // 5 becomes (1, 5, 3).
                var values = Vector(); values[component] = value;
                // The rebuilt type follows the entry's declared Shape.Kind, not the boxed type,
                // and any kind not listed is rebuilt as a Quaternion.
                object changed = model.Native.Shape.Kind switch
                {
                    SettingKind.Vector4 => (object)new Vector4(values[0], values[1], values[2], values[3]),
                    SettingKind.Vector3 => new Vector3(values[0], values[1], values[2]),
                    SettingKind.Vector2 => new Vector2(values[0], values[1]),
                    _ => new Quaternion(values[0], values[1], values[2], values[3])
                };
                owner.WriteValue(model.Native, changed);
            }
            internal void Reflow()
            {
                // Nothing is laid out until the row has a model and a name label. Below a
                // right-hand width of 620 the row stacks, and its controls move to a second line
                // at -38 instead of sitting beside the name at -3.
                if (model == null || name == null) return; var content = owner.rightWidth - 20f; var stacked = owner.rightWidth < 620f;
                // The undo button is created lazily on the first reflow, for non-header rows with
                // a native entry only. It gets a zero position because Set places it further down.
                if (undo == null && model.Native != null && !model.Header) undo = AlmanacButtons.Create(rect, "Undo", owner.text.Invoke("Undo"), () => owner.UndoEntry(model.Native), Vector2.zero, new Vector2(68, 30));
                var rawWidth = RowButtons.Width(RowButtons.Text, AlmanacButtons.CaptionWidth(raw)); var resetWidth = RowButtons.Width(RowButtons.Reset, AlmanacButtons.CaptionWidth(reset));
                // Each button width is computed from its caption, and Cluster combines the three
                // widths into the space the action buttons need.
                var undoWidth = RowButtons.Width(RowButtons.Undo, AlmanacButtons.CaptionWidth(undo)); var buttons = RowButtons.Cluster(rawWidth, resetWidth, undoWidth);
                // When stacked, the value column starts at 8 and takes what is left after the
                // buttons, at least 100: content 580 with buttons taking 200 gives 580 - 8 - 200 =
                // 372. Otherwise Columns splits the width between the name and value columns.
                var layout = stacked ? (tag: 8f, value: Mathf.Max(100f, content - 8f - buttons))
                                     : RowButtons.Columns(content, buttons);
                var left = layout.tag; var top = stacked ? -38f : -3f; var width = layout.value;
                // Side by side, the name stops 20 short of the value column but never drops below
                // 220 wide; when stacked it spans the full content width.
                Set(name.rectTransform, new Vector2(8, -4), new Vector2(stacked ? content : Mathf.Max(220f, left - 20f), 30));
                // Header rows show only the name, a cycle control and a reset button, so they
                // return before any value or action control is placed.
                if (model.Header)
                {
                    var headerReset = RowButtons.Width(144f, AlmanacButtons.CaptionWidth(reset));
                    Set(name.rectTransform, new Vector2(8, -4), new Vector2(content, 30));
                    // The cycle takes what the reset button leaves, minus a 12 gap, with a minimum
                    // width of 120.
                    if (cycle != null) Set(cycle.transform as RectTransform, new Vector2(8, -2), new Vector2(Mathf.Max(120f, content - headerReset - 12f), 30));
                    if (reset != null) Set(reset.transform as RectTransform, new Vector2(content - headerReset, -2), new Vector2(headerReset, 30));
                    return;
                }
                if (field != null) Set(field.Rect, new Vector2(left, top), new Vector2(width, 30));
                // A toggle keeps a compact width between 80 and 110, whatever the value column
                // width is.
                if (toggle != null) Set(toggle.Button.transform as RectTransform, new Vector2(left, top), new Vector2(Mathf.Clamp(width, 80f, 110f), 30));
                if (cycle != null) Set(cycle.transform as RectTransform, new Vector2(left, top), new Vector2(width, 30));
                if (choice != null)
                {
                    // With a choice button, the cycle placed above is shrunk by 32 so a 28-wide
                    // choice button fits at the right end with a 4 gap.
                    Set(cycle.transform as RectTransform, new Vector2(left, top), new Vector2(Mathf.Max(50f, width - 32f), 30));
                    Set(choice.transform as RectTransform, new Vector2(left + width - 28f, top), new Vector2(28, 30));
                }
                if (editor != null) Set(editor.transform as RectTransform, new Vector2(left, top), new Vector2(width, 30));
                // Action buttons start 6 after the value column, 4 apart. The offset advances even
                // when a button is missing, so each button keeps a fixed slot.
                var actionLeft = left + width + 6f;
                if (raw != null) Set(raw.transform as RectTransform, new Vector2(actionLeft, top), new Vector2(rawWidth, 30));
                actionLeft += rawWidth + 4f;
                if (reset != null) Set(reset.transform as RectTransform, new Vector2(actionLeft, top), new Vector2(resetWidth, 30));
                actionLeft += resetWidth + 4f;
                if (undo != null) Set(undo.transform as RectTransform, new Vector2(actionLeft, top), new Vector2(undoWidth, 30));
                number?.Place(new Vector2(left, top), width);
                if (unit != null && number != null)
                {
                    // The unit label takes up to 48, but only what the width beyond 100 allows. At
                    // width 180 the unit is 48 and the field is 180 - 64 - 48 = 68; at width 120
                    // the unit is 20 and the field is held at its 36 minimum.
                    var unitWidth = Mathf.Min(48f, Mathf.Max(0f, width - 100f)); number.Field.Rect.sizeDelta = new Vector2(Mathf.Max(36f, width - 64f - unitWidth), 30);
                    Set(unit.rectTransform, new Vector2(left + width - 32f - unitWidth, top), new Vector2(unitWidth, 30));
                }
                // Components share the value column equally, each slot holding an 18-wide label
                // and then a field 22 narrower than the slot. Width 300 with three components
                // gives slots at left, left+100 and left+200 with 78-wide fields.
                for (var i = 0; i < vectors.Count; i++) { var x = left + i * (width / vectors.Count); Set(vectorLabels[i].rectTransform, new Vector2(x, top), new Vector2(18, 30)); Set(vectors[i].Rect, new Vector2(x + 18f, top), new Vector2(Mathf.Max(20f, width / vectors.Count - 22f), 30)); }
                if (drawerRect != null) Set(drawerRect, new Vector2(left, top), new Vector2(width, 70));
                // A slider, drawer or ugui control needs an extra 40, which pushes the description
                // and state lines down.
                var hasSlider = number?.Slider != null || drawer != null || ugui != null;
                var controlsHeight = hasSlider ? 40f : 0f;
                // Extra description height only counts while descriptions are shown inline.
                var extra = owner.InlineDescriptions ? model.DescriptionExtra : 0f;
                if (description != null) { Set(description.rectTransform, new Vector2(8, stacked ? -76f - controlsHeight : -40f - controlsHeight), new Vector2(content, 36f + extra)); description.gameObject.SetActive(owner.InlineDescriptions); }
                // With descriptions hidden, the state line moves up 40 into their place. The extra
                // height is subtracted so the line sits below an enlarged description: shown
                // inline with extra 20, the state lands at -80 - 20 = -100 when not stacked.
                var pull = owner.InlineDescriptions ? 0f : 40f; pull -= extra;
                if (state != null) Set(state.rectTransform, new Vector2(8, (stacked ? -116f - controlsHeight : -80f - controlsHeight) + pull), new Vector2(content, 24));
                // The owner button is created lazily once CanChangeOwner allows it, and then
                // stays; RefreshEditors only toggles whether it can be clicked.
                if (model.Native != null && ownership == null && owner.CanChangeOwner(model.Native.Entry)) ownership = AlmanacButtons.Create(rect, "Owner", owner.text.Invoke("Owner"), () => owner.ChangeOwner(model.Native.Entry), Vector2.zero, new Vector2(140, 24));
                if (ownership != null)
                {
                    Set(ownership.transform as RectTransform, new Vector2(content - 142f, (stacked ? -116f - controlsHeight : -80f - controlsHeight) + pull), new Vector2(140, 24));
                    // The state line is narrowed so it ends before the 140-wide owner button, but
                    // it keeps at least 100.
                    if (state != null) state.rectTransform.sizeDelta = new Vector2(System.Math.Max(100f, content - 154f), 24);
                }
            }
            private void RefreshEditors(bool can)
            {
                var native = model.Native;
                // The ugui drawer is rebuilt only when the serialized value or the effective
                // read-only state differs from what it was last built with. If the failure handler
                // marks the drawer as failed, the whole row is rebuilt with the fallback editor.
                if (ugui != null && !drawerFailed && (native.RawSerialized() != uguiValue || (!can || native.Attributes.ReadOnly.GetValueOrDefault()) != uguiReadOnly))
                {
                    try { BuildUgui(native); }
                    catch (System.Exception exception) { UguiFailed(native, exception); if (drawerFailed) Build(); }
                }
                // White from SafeTagColor means no usable tag color, so the name falls back to the
                // window's mark color.
                if (name != null) { var color = SafeTagColor(native, "EntryColor"); name.color = color == Color.white ? owner.MarkColor(native) : color; }
                if (description != null) description.color = SafeTagColor(native, "DescriptionColor");
                // The numeric value is converted to double with the invariant culture before it
                // goes to the number control.
                if (number != null) { number.SetUsable(can); number.Set(model.Native.Text(), System.Convert.ToDouble(model.Native.Entry.BoxedValue, SettingsWindow.Inv)); }
                var values = vectors.Count > 0 ? Vector() : System.Array.Empty<float>();
                // Focused fields are skipped so a refresh does not overwrite text the user is
                // typing. "R" formatting keeps the float exact when the text is parsed back.
                for (var i = 0; i < vectors.Count; i++) { vectors[i].SetUsable(can); if (!vectors[i].Focused) vectors[i].Text = values[i].ToString("R", SettingsWindow.Inv); }
                if (editor != null) editor.interactable = can;
                if (choice != null) choice.interactable = can;
                // Undo needs the row to be editable and the entry to have changed this session,
                // and it is blocked for synced entries while connected as a client.
                if (undo != null) undo.interactable = can && owner.ChangedInSession(model.Native.Entry) && (!owner.Facts(model.Native.Entry).ConnectedAsClient || !owner.Facts(model.Native.Entry).EntrySynced);
                if (ownership != null)
                {
                    ownership.interactable = owner.CanChangeOwner(model.Native.Entry);
                    var label = ownership.GetComponentInChildren<TMP_Text>();
                    // A custom ownerLabel callback takes precedence; otherwise the label reflects
                    // whether the entry is synced.
                    if (label != null) label.text = owner.ownerLabel?.Invoke(model.Native.Entry) ?? (owner.Facts(model.Native.Entry).EntrySynced ? owner.text.Invoke("Owner: Host or server") : owner.text.Invoke("Owner: Each player"));
                }
            }
            /// <summary>
            /// Returns the tag's color only when it stays readable on the panel background, and
            /// white otherwise, which callers treat as "no color".
            /// </summary>
            private Color SafeTagColor(NativeEntry native, string member)
            {
                bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
                var value = native.Tags.First(member); Color color;
                switch (value)
                {
                    case Color constant: color = constant; break;
                    case Color32 constant: color = constant; break;
                    default: return Color.white;
                }
                // NaN, infinite or fully transparent colors are rejected before the channels are
                // clamped to 0..1.
                if (!Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a) || color.a <= 0f) return Color.white;
                color = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), Mathf.Clamp01(color.a));
                var panel = owner.window?.Panel; var background = panel != null ? KitPanel.Background(panel) : null;
                var sprite = background?.sprite; var texture = sprite?.texture;
                // GetPixel needs a readable texture, and a faded panel (group alpha below .99)
                // would change what is actually behind the text, so both cases give up and return
                // white.
                if (background == null || sprite == null || texture == null || !texture.isReadable || panel.GetComponent<CanvasGroup>() is { } group && group.alpha < .99f)
                    return Color.white;
                try
                {
                    var rect = sprite.textureRect;
                    // A 3 by 3 grid at the quarter, half and three-quarter points of the sprite's
                    // texture rect is sampled. All nine samples must pass for the color to be
                    // used.
                    float[] positions = { .25f, .5f, .75f };
                    foreach (var vertical in positions) foreach (var horizontal in positions)
                    {
                        var x = Mathf.Clamp(Mathf.FloorToInt(rect.x + horizontal * rect.width), 0, texture.width - 1);
                        var y = Mathf.Clamp(Mathf.FloorToInt(rect.y + vertical * rect.height), 0, texture.height - 1);
                        // Each sample is tinted by the image color. A translucent spot means the
                        // real backdrop is unknown, so white is returned.
                        var sample = texture.GetPixel(x, y) * background.color;
                        if (sample.a < .99f) return Color.white;
                        var composited = Luminance(Color.Lerp(sample, color, color.a)); var behind = Luminance(sample);
                        // The contrast ratio compares the text color blended over the sample with
                        // the sample itself, and must reach 4.5. White on black gives (1 + .05) /
                        // (0 + .05) = 21.
                        if ((System.Math.Max(composited, behind) + .05) / (System.Math.Min(composited, behind) + .05) < 4.5) return Color.white;
                    }
                    return color;
                }
                catch { return Color.white; }
            }
            /// <summary>
            /// Relative luminance: each sRGB channel is linearized, then weighted .2126, .7152 and
            /// .0722, and alpha is ignored. A channel of 0.5 linearizes to about 0.214.
            /// </summary>
            private static double Luminance(Color color)
            {
                double Linear(float value) => value <= .04045f ? value / 12.92 : System.Math.Pow((value + .055) / 1.055, 2.4);
                return .2126 * Linear(color.r) + .7152 * Linear(color.g) + .0722 * Linear(color.b);
            }
            /// <summary>
            /// Reports the first invalid draft in the order text field, number field, vector
            /// fields. It gives the parse error, or an empty string when there is none.
            /// </summary>
            private string DraftError(NativeEntry native)
            {
                if (field != null && !field.Valid) return native.Parse(InputText(field.Text)).Error ?? "";
                if (number != null && !number.Field.Valid) return native.Parse(number.Field.Text).Error ?? "";
                if (vectors.Any(vector => !vector.Valid)) return owner.text.Invoke("Enter a number in every field.");
                return "";
            }

            /// <summary>
            /// Focus columns per row: 1 is the input or editor, 2 and 3 are decrease and increase,
            /// 4 is undo, 5 is choice, 6 is the slider and 7 is owner. Vector components take
            /// columns 1 to n.
            /// </summary>
            private void FocusEditors(int row)
            {
                if (number != null)
                {
                    owner.window.Focusable(number.Field.Input, 1, row);
                    owner.window.Focusable(number.Less, 2, row); owner.window.Focusable(number.More, 3, row);
                    if (number.Slider != null) owner.window.Focusable(number.Slider, 6, row);
                }
                for (var i = 0; i < vectors.Count; i++) owner.window.Focusable(vectors[i].Input, i + 1, row);
                if (editor != null) owner.window.Focusable(editor, 1, row);
                if (undo != null) owner.window.Focusable(undo, 4, row);
                if (choice != null) owner.window.Focusable(choice, 5, row);
                if (ownership != null) owner.window.Focusable(ownership, 7, row);
            }
            private void UnregisterFocus()
            {
                if (owner.window == null || rect == null) return;
                // Passing true includes inactive children, so hidden controls are also removed
                // from focus navigation.
                foreach (var control in rect.GetComponentsInChildren<Selectable>(true)) owner.window.Unfocusable(control);
            }
            private void ReleaseEditors()
            {
                // Number and drawer are disposed and vector fields destroyed; the other controls
                // only have their references dropped here.
                number?.Dispose(); number = null;
                foreach (var vector in vectors) vector.Destroy();
                vectors.Clear(); vectorLabels.Clear(); drawer?.Dispose(); drawer = null; ugui = null; drawerRect = null;
                editor = undo = choice = ownership = null; unit = null;
            }

            internal bool Contains(Transform selected) => selected.IsChildOf(rect);
            /// <summary>
            /// Rows without a model report an empty key.
            /// </summary>
            internal string Key => model?.Key ?? "";
            internal void Reset() { if (model?.Native != null) owner.Reset(model.Native); }
            internal void Nudge(int amount) => number?.Step(amount);
            /// <summary>
            /// Returns true and focuses the text input when the currently selected object is one of
            /// this row's inputs. With no event system nothing matches and it returns false.
            /// </summary>
            internal bool Activate()
            {
                var selected = EventSystem.current?.currentSelectedGameObject;
                if (field != null && selected == field.Input.gameObject)
                { field.Focus(); return true; }
                if (number != null && selected == number.Field.Input.gameObject)
                { number.Field.Focus(); return true; }
                foreach (var vector in vectors)
                    if (selected == vector.Input.gameObject) { vector.Focus(); return true; }
                return false;
            }
            private void RefreshHelp(string reason, string displayed)
            {
                // One help text is composed for the setting and attached to every control, and
                // most controls also get a short hint for that action.
                var native = model.Native; var help = owner.SettingHelp(native, model.Info, displayed, reason);
                owner.Help(name.gameObject, model.Title, help);
                if (description != null) { description.raycastTarget = true; owner.Help(description.gameObject, model.Title, help); }
                if (state != null) { state.raycastTarget = true; owner.Help(state.gameObject, model.Title, help); }
                toggle?.Tooltip(model.Title, help);
                if (field != null) owner.Help(field.Input.gameObject, model.Title, help, owner.text.Invoke("Enter a value, then confirm to apply it."));
                if (cycle != null) owner.Help(cycle.gameObject, model.Title, help, owner.text.Invoke("Choose the next available value."));
                if (choice != null) owner.Help(choice.gameObject, model.Title, help, owner.text.Invoke("Open the full list of choices."));
                if (raw != null) owner.Help(raw.gameObject, model.Title, help, owner.text.Invoke("Edit the serialized value as text. Validation and permissions still apply."));
                if (reset != null) owner.Help(reset.gameObject, owner.text.Invoke("Reset"), help, owner.text.Invoke("Restore this setting's default value."));
                if (undo != null) owner.Help(undo.gameObject, owner.text.Invoke("Undo"), help, owner.text.Invoke("Restore this setting's value from before this session. Remote server changes cannot be undone here."));
                if (editor != null) owner.Help(editor.gameObject, model.Title, help, owner.text.Invoke("Open the editor for this setting."));
                if (ownership != null) owner.Help(ownership.gameObject, owner.text.Invoke("Owner"), help, owner.text.Invoke("Change who may edit this setting. Only the owning system can grant permission."));
                if (number != null)
                {
                    owner.Help(number.Field.Input.gameObject, model.Title, help, owner.text.Invoke("Enter a number, or use the buttons to adjust it within its allowed range."));
                    owner.Help(number.Less.gameObject, model.Title, help, owner.text.Invoke("Decrease this value."));
                    owner.Help(number.More.gameObject, model.Title, help, owner.text.Invoke("Increase this value."));
                    if (number.Slider != null) owner.Help(number.Slider.gameObject, model.Title, help, owner.text.Invoke("Adjust this value within its allowed range."));
                }
                foreach (var vector in vectors)
                    owner.Help(vector.Input.gameObject, model.Title, help, owner.text.Invoke("Edit this coordinate. Confirm to apply the complete value."));
                if (drawerRect != null)
                    foreach (var control in drawerRect.GetComponentsInChildren<Selectable>(true))
                    {
                        var tip = control.GetComponent<UITooltip>();
                        // Drawer controls keep their own tooltip when it has text; only unlabeled
                        // ones receive the setting help.
                        if (tip == null || string.IsNullOrWhiteSpace(tip.m_text)) owner.Help(control.gameObject, model.Title, help);
                    }
            }
            private void RefreshLocalizedActions()
            {
                owner.LocalizedCaption(raw, "Text");
                // Header rows reset the whole section, so their caption differs.
                owner.LocalizedCaption(reset, model?.Header == true ? "Reset section" : "Reset");
                owner.LocalizedCaption(undo, "Undo");
                owner.LocalizedCaption(editor, "Edit...");
                toggle?.SetLabels(owner.text.Invoke("On"), owner.text.Invoke("Off"));
            }
            private void ToggleCollapsed()
            {
                // Remove returns false when the key was not collapsed, so the key is added
                // instead. The dirty flag requests a rebuild.
                if (!owner.collapsed.Remove(model.Key)) owner.collapsed.Add(model.Key);
                owner.dirty = true;
            }
            /// <summary>
            /// Resets every entry in this row's file whose computed heading equals the row's
            /// section.
            /// </summary>
            private void ResetSection() => owner.ResetSelection(owner.discovery.Entries(model.File.Path)
                .Where(entry => Presentation.Heading(new NativeEntry(entry).Attributes, entry.Definition.Section) == model.Section));
            private void WriteToggle(bool value) => owner.WriteValue(model.Native, value);
            private void OpenChoices() => owner.Choices(model.Native, false);
            private bool ValidInput(string value) => model.Native.Parse(InputText(value)).Valid;
            /// <summary>
            /// Only edits flagged as commits are written, after InputText processes the text.
            /// </summary>
            private void CommitField(KitFieldEdit edit) { if (edit.Commit) owner.Write(model.Native, InputText(edit.Text)); }
            private void ResetValue() => owner.Reset(model.Native);
            private void OpenRawText() => owner.TextEditor(model.Native, true);
        }
        private sealed partial class WorldRowView : System.IDisposable
        {
            private readonly SettingsWindow owner;
            /// <summary>
            /// A snapshot taken when the row is built; Refresh and Step look up the live row and
            /// fall back to this snapshot.
            /// </summary>
            private readonly WorldSettingMetadata shown;
            public string Key { get; }
            private readonly RectTransform rect;
            private readonly TMP_Text label, detail, status;
            private readonly Button clear;
            private Button edit;
            private KitToggle toggle;
            private KitAlmanacNumber number;
            /// <summary>
            /// Matches only when both the key and the underlying config are the same.
            /// </summary>
            internal bool Matches(RowModel row) => Key == row.Key && shown.Config == row.World?.Config;
            internal bool Contains(Transform selected) => selected.IsChildOf(rect);
            internal void Nudge(int amount) => number?.Step(amount);
            internal bool Activate()
            {
                if (number != null && EventSystem.current?.currentSelectedGameObject == number.Field.Input.gameObject)
                { number.Field.Focus(); return true; }
                return false;
            }
            /// <summary>
            /// Uses RowView's stacking rule but reserves room for the 140-wide clear button. Bool
            /// settings get a toggle, integer and floating ones a number control, and anything else
            /// an edit button that opens a text editor on the live value.
            /// </summary>
            internal WorldRowView(SettingsWindow owner, RectTransform rect, RowModel row)
            {
                this.owner = owner; this.rect = rect; shown = row.World; Key = row.Key;
                var native = new NativeEntry(shown.Config); var value = WorldValue(shown);
                var content = owner.rightWidth - 20f; var stacked = owner.rightWidth < 620f;
                // For example, rightWidth 500 gives content 480, which stacks, so the value column
                // is 480 - 154 = 326 wide.
                var layout = stacked ? (tag: 8f, value: Mathf.Max(100f, content - 154f)) : RowButtons.Columns(content, 150f);
                var left = layout.tag; var top = stacked ? -38f : -3f; var width = layout.value;
                label = Label(rect, "Name", row.Title, new Vector2(8, -4), new Vector2(stacked ? content : Mathf.Max(220f, left - 20f), 30), 16);
                if (native.Shape.Kind == SettingKind.Bool)
                    toggle = KitToggle.Create(rect, "Value", bool.TryParse(value, out var flag) && flag, on => owner.WriteWorld(shown, on ? "true" : "false"),
                        new Vector2(left, top), new Vector2(Mathf.Clamp(width, 80f, 110f), 30), owner.text("On"), owner.text("Off"));
                else if (native.Shape.Kind == SettingKind.Integer || native.Shape.Kind == SettingKind.Floating)
                {
                    // Input counts as valid when WorldInputError returns an empty string. The
                    // range is passed only when the shape has one, and the step defaults to 1.
                    number = KitAlmanacNumber.Create(rect, "Number", new Vector2(left, top), new Vector2(width, 30), value,
                        text => owner.WorldInputError(shown, text).Length == 0, text => owner.WriteWorld(shown, text), Step,
                        native.Shape.HasRange ? native.Shape.RangeMin : (double?)null, native.Shape.HasRange ? native.Shape.RangeMax : (double?)null,
                        native.Attributes.Step ?? 1);
                    number.Place(new Vector2(left, top), width);
                }
                else edit = AlmanacButtons.Create(rect, "Edit", owner.text("Edit..."), () => KitAlmanacTextEditor.Open(owner.window, row.Title,
                    WorldValue(owner.LiveWorldRow(shown) ?? shown), text => owner.WorldInputError(shown, text), text => owner.WriteWorld(shown, text)),
                    new Vector2(left, top), new Vector2(width, 30));
                // Writing null removes the world value, so the config value applies again.
                clear = AlmanacButtons.Create(rect, "Clear", owner.text("Use config value"), () => owner.WriteWorld(shown, null),
                    new Vector2(left + width + 6f, top), new Vector2(140, 30));
                var below = number?.Slider != null ? 40f : 0f;
                detail = Label(rect, "Description", row.Info, new Vector2(8, (stacked ? -76f : -40f) - below), new Vector2(content, 36), 14);
                status = Label(rect, "State", "", new Vector2(8, (stacked ? -116f : -80f) - below), new Vector2(content, 24), 14);
                // Focus rows are offset by 2 from the row index.
                int index = 2 + row.Index;
                if (toggle != null) owner.window.Focusable(toggle.Button, 1, index);
                if (number != null) { owner.window.Focusable(number.Field.Input, 1, index); owner.window.Focusable(number.Less, 2, index); owner.window.Focusable(number.More, 3, index); }
                if (edit != null) owner.window.Focusable(edit, 1, index);
                owner.window.Focusable(clear, 4, index);
            }
            internal void Refresh()
            {
                var live = owner.LiveWorldRow(shown);
                // A missing live row means the world or session changed. Any non-empty reason
                // disables the controls and is shown in place of the status.
                var reason = live == null ? owner.text("The world or session changed; reopen this edit.") : owner.WorldReason(live, new NativeEntry(live.Config));
                var value = WorldValue(live ?? shown); var usable = reason.Length == 0;
                toggle?.SetUsable(usable, reason);
                toggle?.SetValue(bool.TryParse(value, out var flag) && flag);
                // Text that cannot be parsed gives a slider value of 0, and a focused field is
                // left alone.
                if (number != null) { number.SetUsable(usable); if (!number.Field.Focused) number.Set(value, double.TryParse(value, System.Globalization.NumberStyles.Float, Inv, out var parsed) ? parsed : 0); }
                if (edit != null) edit.interactable = usable;
                // Clear only makes sense while the world holds its own text.
                clear.interactable = usable && live?.WorldText != null;
                status.text = owner.text("World") + ": " + value + " | " + (reason.Length > 0 ? reason : owner.WorldStatus(live));
                KitTooltip.Set(label.gameObject, label.text, detail.text + "\n" + status.text);
            }
            private string Step(int direction)
            {
                var native = new NativeEntry(shown.Config);
                // The step comes from the attribute, else 1% of the range, else 1. Integers round
                // it with a minimum of 1: range 0..50 gives 0.5, which rounds to 0 and is raised
                // to 1.
                var step = native.Attributes.Step ?? (native.Shape.HasRange ? (native.Shape.RangeMax - native.Shape.RangeMin) / 100d : 1d);
                if (native.Shape.Kind == SettingKind.Integer) step = System.Math.Max(1, System.Math.Round(step));
                // If the current world text does not parse, stepping starts from 0. A floating
                // range of 0..250 steps by 2.5, so 10 stepped down gives "7.5".
                double.TryParse(WorldValue(owner.LiveWorldRow(shown) ?? shown), System.Globalization.NumberStyles.Float, Inv, out var current);
                return (current + step * direction).ToString("R", Inv);
            }
            public void Dispose()
            {
                // Every selectable under the row, inactive ones included, is removed from focus
                // before the number and toggle are disposed.
                if (owner.window != null) foreach (var control in rect.GetComponentsInChildren<Selectable>(true)) owner.window.Unfocusable(control);
                number?.Dispose(); number = null;
                toggle?.Dispose(); toggle = null;
                edit = null;
            }
        }
    }
}
