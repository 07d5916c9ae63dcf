// Stand-in for Crucible's UI kit dialogs for Almanac: each dialog is its own KitWindow panel under the parent window's
// panel, with a "Title" label and named Buttons (Save, Cancel, Confirm, Apply, None, All, Add, Remove, Option<n>).
// The topmost open dialog is Active; closing one runs Closed; a dialog's answer reaches its caller's callback.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitAlmanacDialog : MonoBehaviour
    {
        private static readonly List<KitAlmanacDialog> open = new List<KitAlmanacDialog>();
        private bool closed;

        public static KitAlmanacDialog Active => open.Count > 0 ? open[open.Count - 1] : null;
        public KitWindow Window { get; private set; }
        public KitWindow Parent { get; private set; }
        public RectTransform Panel => Window == null ? null : Window.Panel;
        public event Action Tick;
        public event Action Closed;

        public static bool CloseTopmost()
        {
            var top = Active;
            if (top == null) return false;
            top.Dispose();
            return true;
        }

        public static TMP_Text Label(RectTransform parent, string name, string text, Vector2 at, Vector2 size)
        {
            var label = KitCanvas.Text(parent, name, text, 16, Color.white, TextAlignmentOptions.TopLeft, true);
            Place(label.rectTransform, at, size);
            return label;
        }

        public static void Place(RectTransform rect, Vector2 at, Vector2 size) => KitCanvas.Place(rect, at, size);

        internal static KitAlmanacDialog Open(KitWindow parent, string title, Vector2 size)
        {
            var window = KitWindow.Create(title, size, parent != null && parent.Panel != null ? parent.Panel : KitCanvas.Root);
            var dialog = window.gameObject.AddComponent<KitAlmanacDialog>();
            dialog.Window = window;
            dialog.Parent = parent;
            Label(window.Panel, "Title", title, new Vector2(20, -15), new Vector2(size.x - 40, 30));
            open.Add(dialog);
            window.Open();
            return dialog;
        }

        /// <summary>Adds the dialog's row of buttons along its bottom edge, right to left.</summary>
        internal Button[] Buttons(int row, params (string Name, string Caption, Action Click)[] buttons)
        {
            var size = Panel.sizeDelta;
            var made = new Button[buttons.Length];
            for (int index = 0; index < buttons.Length; index++)
            {
                var at = new Vector2(size.x - 20 - (buttons.Length - index) * 130, -size.y + 50);
                made[index] = KitButton.Create(Panel, buttons[index].Name, buttons[index].Caption, buttons[index].Click, at, new Vector2(120, 32));
                Window.Focusable(made[index], index, row);
            }
            return made;
        }

        /// <summary>Hands the answer to the caller, then closes.</summary>
        internal void Finish(Action answer)
        {
            try { answer(); }
            finally { Dispose(); }
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;
            open.Remove(this);
            Window?.Close();
            Closed?.Invoke();
            Window?.Destroy();
        }

        private void Update() => Tick?.Invoke();
        private void OnDestroy() => Dispose();
    }

    public static class KitAlmanacChoice
    {
        public static void Open(KitWindow parent, string title, IReadOnlyList<string> options, IEnumerable<string> selected, bool multiple,
            Action<IReadOnlyList<string>> chosen, Func<string, string> caption = null, Func<string, string> description = null)
        {
            var picked = new HashSet<string>(selected ?? Array.Empty<string>());
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(560, 130 + options.Count * 36));
            var buttons = new Button[options.Count];
            void Show() { for (int index = 0; index < buttons.Length; index++) buttons[index].Tint(picked.Contains(options[index])); }
            for (int index = 0; index < options.Count; index++)
            {
                string option = options[index], label = caption?.Invoke(option) ?? option;
                buttons[index] = KitButton.Create(dialog.Panel, "Option" + index, label, () =>
                {
                    if (!multiple) { dialog.Finish(() => chosen(new[] { option })); return; }
                    if (!picked.Remove(option)) picked.Add(option);
                    Show();
                }, new Vector2(20, -55 - index * 36), new Vector2(520, 32));
                dialog.Window.Focusable(buttons[index], 0, index + 1);
                if (description != null) KitTooltip.Set(buttons[index].gameObject, label, description(option));
            }
            Show();
            if (multiple)
                dialog.Buttons(options.Count + 1,
                    ("None", "None", () => { picked.Clear(); Show(); }),
                    ("All", "All", () => { picked.UnionWith(options); Show(); }),
                    ("Apply", "Apply", () => dialog.Finish(() => chosen(options.Where(picked.Contains).ToArray()))),
                    ("Cancel", "Cancel", dialog.Dispose));
            else dialog.Buttons(options.Count + 1, ("Cancel", "Cancel", dialog.Dispose));
        }
    }

    public sealed class KitTextEditorOptions
    {
        /// <summary>Returns the text marked up for display, or null to show it plain.</summary>
        public Func<string, string> Highlight { get; set; }
        public string ExtraLabel { get; set; }
        /// <summary>Runs with the current text and a setter that replaces it.</summary>
        public Action<string, Action<string>> Extra { get; set; }
    }

    public static class KitAlmanacTextEditor
    {
        public static void Open(KitWindow parent, string title, string text, Func<string, string> validate, Action<string> apply, bool readOnly = false, KitTextEditorOptions syntax = null)
        {
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(900, 640));
            var field = KitTextField.Create(dialog.Panel, "Text", KitFieldMode.Free, new Vector2(20, -55), new Vector2(860, 440));
            var shown = KitAlmanacDialog.Label(dialog.Panel, "Highlight", "", new Vector2(20, -55), new Vector2(860, 440));
            var error = KitAlmanacDialog.Label(dialog.Panel, "Error", "", new Vector2(20, -505), new Vector2(860, 70));
            field.Input.lineType = TMP_InputField.LineType.MultiLineNewline;
            field.SetUsable(!readOnly);
            dialog.Window.Focusable(field.Input, 0, 1);
            Button saveButton = null;
            void Check(string value)
            {
                string problem = validate?.Invoke(value) ?? "";
                error.text = problem;
                if (saveButton != null) saveButton.interactable = problem.Length == 0;
                shown.text = syntax?.Highlight?.Invoke(value) ?? value;
            }
            void Save()
            {
                string value = field.Text, problem = validate?.Invoke(value) ?? "";
                if (problem.Length > 0) { error.text = problem; return; }
                try { apply(value); }
                catch (Exception failure) { error.text = failure.GetBaseException().Message; return; }
                dialog.Dispose();
            }
            var buttons = new List<(string, string, Action)>();
            if (syntax?.Extra != null) buttons.Add(("Extra", syntax.ExtraLabel ?? "", () => syntax.Extra(field.Text, value => field.Text = value)));
            if (!readOnly) buttons.Add(("Save", "Save", Save));
            buttons.Add(("Cancel", "Cancel", dialog.Dispose));
            var made = dialog.Buttons(2, buttons.ToArray());
            if (!readOnly) saveButton = made[made.Length - 2];
            field.Changed += Check;
            field.Text = text ?? "";
            Check(field.Text);
        }

        public static void Confirm(KitWindow parent, string title, string message, Action confirmed)
        {
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(700, 460));
            KitAlmanacDialog.Label(dialog.Panel, "Message", message, new Vector2(20, -55), new Vector2(660, 330));
            dialog.Buttons(1, ("Confirm", "Confirm", () => dialog.Finish(confirmed)), ("Cancel", "Cancel", dialog.Dispose));
        }
    }

    public static class KitAlmanacTable
    {
        public static void Open(KitWindow parent, string title, string[] headings, IReadOnlyList<string[]> rows, Func<string, string> cellError, Func<string[], string> rowError,
            Action<IReadOnlyList<string[]>> apply, string addLabel, string removeLabel, string listLabel = null, Action<IReadOnlyList<string[]>> listView = null)
        {
            var data = rows.Select(row => Enumerable.Range(0, headings.Length).Select(column => column < row.Length ? row[column] : "").ToArray()).ToList();
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(900, 640));
            float width = (740f / Math.Max(1, headings.Length));
            for (int column = 0; column < headings.Length; column++)
                KitAlmanacDialog.Label(dialog.Panel, "Heading" + column, headings[column], new Vector2(20 + column * width, -50), new Vector2(width - 4, 26));
            var body = KitCanvas.Rect("Rows", dialog.Panel, new Vector2(20, -80), new Vector2(860, 420));
            var error = KitAlmanacDialog.Label(dialog.Panel, "Error", "", new Vector2(20, -510), new Vector2(860, 60));
            void Build()
            {
                foreach (Transform old in body.Cast<Transform>().ToList())
                {
                    old.gameObject.SetActive(false);
                    old.name = "retired";
                    UnityEngine.Object.Destroy(old.gameObject);
                }
                for (int index = 0; index < data.Count; index++)
                {
                    var cells = data[index];
                    var line = KitCanvas.Rect("Row" + index, body, new Vector2(0, -index * 36), new Vector2(860, 32));
                    for (int column = 0; column < cells.Length; column++)
                    {
                        int at = column;
                        var cell = KitTextField.Create(line, "Cell" + column, KitFieldMode.Free, new Vector2(column * width, 0), new Vector2(width - 4, 32), null, cells[column]);
                        cell.Changed += value => cells[at] = value;
                        dialog.Window.Focusable(cell.Input, column, index + 1);
                    }
                    var remove = KitButton.Create(line, "Remove", removeLabel, () => { data.Remove(cells); Build(); }, new Vector2(750, 0), new Vector2(110, 32));
                    dialog.Window.Focusable(remove, cells.Length, index + 1);
                }
            }
            void Apply(Action<IReadOnlyList<string[]>> answer)
            {
                for (int index = 0; index < data.Count; index++)
                {
                    string problem = data[index].Select(cell => cellError?.Invoke(cell)).FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? rowError?.Invoke(data[index]);
                    if (!string.IsNullOrEmpty(problem)) { error.text = (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + problem; return; }
                }
                dialog.Finish(() => answer(data.ToArray()));
            }
            Build();
            var buttons = new List<(string, string, Action)> { ("Add", addLabel, () => { data.Add(Enumerable.Repeat("", headings.Length).ToArray()); Build(); }) };
            if (listLabel != null && listView != null) buttons.Add(("List", listLabel, () => dialog.Finish(() => listView(data.ToArray()))));
            buttons.Add(("Apply", "Apply", () => Apply(apply)));
            buttons.Add(("Cancel", "Cancel", dialog.Dispose));
            dialog.Buttons(1000, buttons.ToArray());
        }
    }

    public static class KitAlmanacKeyCapture
    {
        private static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        public static void Open(KitWindow parent, string title, bool shortcut, Action<KeyboardShortcut> chosen)
        {
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(520, 200));
            KitAlmanacDialog.Label(dialog.Panel, "Prompt", shortcut ? "Press a key combination." : "Press a key.", new Vector2(20, -55), new Vector2(480, 60));
            dialog.Buttons(1, ("None", "None", () => dialog.Finish(() => chosen(new KeyboardShortcut(KeyCode.None)))), ("Cancel", "Cancel", dialog.Dispose));
            dialog.Tick += () =>
            {
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    if (key == KeyCode.None || key == KeyCode.Escape || Modifiers.Contains(key) || !UnityEngine.Input.GetKeyDown(key)) continue;
                    var held = shortcut ? Modifiers.Where(UnityEngine.Input.GetKey).ToArray() : Array.Empty<KeyCode>();
                    dialog.Finish(() => chosen(new KeyboardShortcut(key, held)));
                    return;
                }
            };
        }
    }

    public static class KitAlmanacColor
    {
        public static void Open(KitWindow parent, string title, Color value, Action<Color> chosen)
        {
            var dialog = KitAlmanacDialog.Open(parent, title, new Vector2(520, 300));
            string[] names = { "R", "G", "B", "A" };
            float[] parts = { value.r, value.g, value.b, value.a };
            var fields = new KitTextField[4];
            var preview = KitCanvas.Rect("Preview", dialog.Panel, new Vector2(300, -55), new Vector2(200, 150)).gameObject.AddComponent<Image>();
            preview.color = value;
            bool Read(int index, out float part) => float.TryParse(fields[index].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out part) && part >= 0 && part <= 1;
            Color Current() => new Color(Read(0, out var r) ? r : 0, Read(1, out var g) ? g : 0, Read(2, out var b) ? b : 0, Read(3, out var a) ? a : 0);
            for (int index = 0; index < 4; index++)
            {
                int at = index;
                KitAlmanacDialog.Label(dialog.Panel, "Label" + names[index], names[index], new Vector2(20, -60 - index * 40), new Vector2(30, 32));
                fields[index] = KitTextField.Create(dialog.Panel, names[index], KitFieldMode.Free, new Vector2(60, -55 - index * 40), new Vector2(200, 32), null, parts[index].ToString("R", CultureInfo.InvariantCulture));
                fields[index].Validator = text => Read(at, out _);
                fields[index].Changed += _ => preview.color = Current();
                dialog.Window.Focusable(fields[index].Input, 0, index + 1);
            }
            dialog.Buttons(5, ("Save", "Save", () => { if (fields.All(field => field.Valid)) dialog.Finish(() => chosen(Current())); }), ("Cancel", "Cancel", dialog.Dispose));
        }
    }
}
