/*
 * Lays out uGUI controls under one RectTransform as a simple flow layout. It keeps a cursor (x, y)
 * whose y grows more negative downward. Outside a horizontal group, each control ends its line;
 * inside one, controls run left to right until the group is disposed. Group nesting lives in a
 * stack that Horizontal, Vertical, Box and Row push and their disposers pop. User callbacks are
 * suppressed in read-only mode and run through Safe, which sends exceptions to the failed
 * callback. Invoke uses reflection to call drawer delegates with a scope, a container or an
 * interface proxy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI;

public sealed class AlmanacUguiScope
{
    /// <summary>
    /// Line is the standard control height and Gap the spacing between controls and between lines.
    /// </summary>
    private const float Line = 30f;
    private const float Gap = 4f;
    private readonly RectTransform root;
    private readonly float width;
    /// <summary>
    /// The top of the stack says whether the current group flows horizontally (true) or stacks
    /// vertically.
    /// </summary>
    private readonly Stack<bool> horizontal = new();
    private readonly Action<Exception> failed;
    /// <summary>
    /// lineHeight tracks the tallest control on the current line, so NewLine moves down by that
    /// height plus Gap.
    /// </summary>
    private float x, y, lineHeight = Line;
    /// <summary>
    /// count makes each generated GameObject name unique, for example "UguiLabel0", then
    /// "UguiField1".
    /// </summary>
    private int count;

    internal AlmanacUguiScope(RectTransform root, float width, bool readOnly, Action<Exception> failed)
    { this.root = root; this.width = width; IsReadOnly = readOnly; this.failed = failed; }
    public Transform Container => root;
    public bool IsReadOnly { get; }
    /// <summary>
    /// Adds the unfinished line's height when x is past zero; two vertical labels leave y at -68
    /// and x at 0, giving a height of 68.
    /// </summary>
    internal float Height => -y + (x > 0 ? lineHeight : 0);

    /// <summary>
    /// The spacing, padding and colour arguments are not used here; the four group methods differ
    /// only in flow direction.
    /// </summary>
    public IDisposable Horizontal(float spacing = Gap) => Group(true);
    public IDisposable Vertical(float spacing = Gap) => Group(false);
    public IDisposable Box(Color? backgroundColor = null, float padding = Gap, float spacing = Gap) => Group(false);
    public IDisposable Row(Color? backgroundColor = null, float padding = Gap, float spacing = Gap) => Group(true);
    public void Label(string text, float width = -1)
    {
        var label = KitAlmanacDialog.Label(root, Name("Label"), text ?? "", Vector2.zero, Vector2.one);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        // The default width is at most 160 and never below 40, because Free has a floor of 40.
        Place(label.rectTransform, width < 0 ? Math.Min(160, Free) : width);
    }
    public void TextField(string value, Action<string> onCommit, float width = -1)
    {
        var field = KitTextField.Create(root, Name("Field"), KitFieldMode.Free, Vector2.zero, Vector2.one);
        field.Text = value ?? "";
        field.SetUsable(!IsReadOnly);
        // Only committed edits reach onCommit, and the read-only check is repeated here as well as
        // disabling the field.
        field.Ended += edit => { if (edit.Commit && !IsReadOnly) Safe(() => onCommit?.Invoke(edit.Text)); };
        Place(field.Rect, width < 0 ? Math.Min(200, Free) : width);
    }
    public void Button(string text, Action onClick, float width = 50)
        => Button(text, onClick, width, null);
    public void Button(string text, Action onClick, float width, string tooltip)
    {
        var button = AlmanacButtons.Create(root, Name("Button"), text ?? "", () => { if (!IsReadOnly) Safe(() => onClick?.Invoke()); }, Vector2.zero, Vector2.one);
        button.interactable = !IsReadOnly;
        if (!string.IsNullOrEmpty(tooltip))
            KitTooltip.Set(button.gameObject, text ?? "", tooltip);
        // The button grows to fit its caption plus 16 pixels when the requested width is too
        // small.
        Place(button.transform as RectTransform, Math.Max(width, AlmanacButtons.CaptionWidth(button) + 16));
    }
    public void Slider(float value, float min, float max, Action<float> onChanged, float width = 120, string format = null)
    {
        // current holds the last accepted value, so step buttons move from it rather than from the
        // starting value.
        var current = value;
        var size = Math.Max(100, width);
        // The default "R" format with invariant culture round-trips the float exactly.
        Func<float, string> text = v => v.ToString(format ?? "R", CultureInfo.InvariantCulture);
        KitAlmanacNumber number = null;
        Func<string, bool> accept = t => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n >= min && n <= max;
        Action<string> changed = t =>
        {
            if (IsReadOnly || !float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return;
            current = v;
            // number is null only while Create is still running, so the null check covers
            // callbacks fired during construction.
            number?.Set(text(v), v);
            Safe(() => onChanged?.Invoke(v));
        };
        // Each step moves a twentieth of the range, clamped; for min 0, max 10 and current 4, a
        // step of 1 gives 4.5.
        number = KitAlmanacNumber.Create(root, Name("Slider"), new Vector2(At().x, At().y), new Vector2(size, Line), text(value), accept, changed,
            step => text(Mathf.Clamp(current + step * (max - min) / 20, min, max)),
            min, max, (max - min) / 100);
        number.SetUsable(!IsReadOnly);
        // The control reserves 62 pixels of height when it has a slider bar, otherwise one
        // standard line.
        Advance(size, number.Slider != null ? 62 : Line);
    }
    public void Toggle(bool value, string label, Action<bool> onChanged)
    {
        var toggle = KitToggle.Create(root, Name("Toggle"), value, on => { if (!IsReadOnly) Safe(() => onChanged?.Invoke(on)); }, Vector2.zero, new Vector2(80f, Line), Localization.AlmanacText.T("On"), Localization.AlmanacText.T("Off"));
        toggle.SetUsable(!IsReadOnly, "");
        // Outside a flow group, a temporary horizontal entry keeps the toggle and its label on one
        // line, and the line is closed afterwards.
        bool flowing = Flowing;
        if (!flowing) horizontal.Push(true);
        Place(toggle.Button.transform as RectTransform, 80);
        if (!string.IsNullOrEmpty(label)) Label(label);
        if (!flowing) { horizontal.Pop(); NewLine(); }
    }
    public void Space(float pixels)
    { if (Flowing) x += Math.Max(0, pixels); else { NewLine(); y -= Math.Max(0, pixels); } }
    public void Separator(float height = 1, Color? color = null)
    {
        // A separator always starts on a fresh line and spans the scope's full width.
        NewLine();
        var line = new GameObject(Name("Separator"), typeof(RectTransform), typeof(Image)) { layer = root.gameObject.layer };
        line.transform.SetParent(root, false);
        line.GetComponent<Image>().color = color ?? new Color(0.78f, 0.67f, 0.45f, 0.6f);
        line.GetComponent<Image>().raycastTarget = false;
        KitAlmanacDialog.Place(line.transform as RectTransform, new Vector2(0, y - 2), new Vector2(this.width, Math.Max(1, height)));
        y -= Math.Max(1, height) + Gap;
    }
    private bool Flowing => horizontal.Count > 0 && horizontal.Peek();
    private float Free => Math.Max(40, width - x);
    private string Name(string kind) => "Ugui" + kind + count++.ToString(CultureInfo.InvariantCulture);
    private Vector2 At() { if (!Flowing) NewLine(); return new Vector2(x, y); }
    /// <summary>
    /// NewLine runs on both open and close, so groups never share a line with surrounding controls;
    /// the Count check keeps an extra pop from throwing.
    /// </summary>
    private IDisposable Group(bool flow) { NewLine(); horizontal.Push(flow); return new Closer(() => { if (horizontal.Count > 0) horizontal.Pop(); NewLine(); }); }
    /// <summary>
    /// Does nothing while x is 0, so repeated calls never add blank lines.
    /// </summary>
    private void NewLine() { if (x > 0) { y -= lineHeight + Gap; x = 0; lineHeight = Line; } }
    private void Place(RectTransform rect, float size)
    {
        var at = At();
        KitAlmanacDialog.Place(rect, at, new Vector2(size, Line));
        Advance(size, Line);
    }
    /// <summary>
    /// Outside a flow group, each control ends its own line right after being placed.
    /// </summary>
    private void Advance(float size, float height) { x += size + Gap; lineHeight = Math.Max(lineHeight, height); if (!Flowing) NewLine(); }
    /// <summary>
    /// Exceptions from user callbacks go to failed instead of escaping into the UI event.
    /// </summary>
    private void Safe(Action action) { try { action(); } catch (Exception error) { failed(error); } }
    /// <summary>
    /// A drawer with no parameters is called bare. A first parameter of type Transform gets the
    /// container, one the scope fits gets the scope itself, and any other interface gets a proxy;
    /// every other type throws NotSupportedException. With two parameters, the config entry is
    /// passed second.
    /// </summary>
    internal static void Invoke(Delegate drawer, AlmanacUguiScope scope, ConfigEntryBase entry)
    {
        var parameters = drawer.Method.GetParameters();
        if (parameters.Length == 0)
        {
            drawer.DynamicInvoke(Array.Empty<object>());
            return;
        }
        var first = parameters[0].ParameterType;
        var value = first == typeof(Transform) ? scope.Container :
            first.IsAssignableFrom(typeof(AlmanacUguiScope)) ? scope : first.IsInterface ? AlmanacUguiScopeProxy.Create(first, scope) : throw new NotSupportedException("Unsupported uGUI drawer parameter " + first.FullName + ".");
        if (parameters.Length == 2)
            drawer.DynamicInvoke(value, entry);
        else
            drawer.DynamicInvoke(value);
    }
    /// <summary>
    /// done ensures disposing twice pops the group stack only once.
    /// </summary>
    private sealed class Closer(Action close) : IDisposable
    {
        private bool done;
        public void Dispose() { if (!done) { done = true; close(); } }
    }
}
