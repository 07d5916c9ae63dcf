/*
 * Calls EditorSelector.Select with a SettingShape, the entry's EntryAttributes and its current
 * text, and checks the editor kind along with fields such as Step, Unit, Integral and field count.
 * The shape sets the default editor, attributes such as step, unit, list separator, drawers and
 * converters override or refine it, and for strings the current value matters too.
 * SettingShape.KindOf, Codec, CanEditAsText and Fallback are checked alongside.
 */
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using Xunit;

namespace Almanac.Tests;

public class EditorSelectorTests
{
    /// <summary>
    /// An empty attribute set, so these cases show what the shape and value choose on their own.
    /// </summary>
    private static readonly EntryAttributes None = new();

    [Fact]
    public void Each_value_shape_gets_its_editor()
    {
        Assert.Equal(EditorKind.Toggle, EditorSelector.Select(SettingShape.Bool(), None, "true").Kind);
        Assert.Equal(EditorKind.Cycle, EditorSelector.Select(SettingShape.Enum("E", new[] { "A", "B" }), None, "A").Kind);
        // The third Enum argument, true, gives a flags dropdown instead of the Cycle that the same
        // enum gets without it.
        Assert.Equal(EditorKind.FlagsDropdown, EditorSelector.Select(SettingShape.Enum("E", new[] { "A", "B" }, true), None, "A").Kind);
        Assert.Equal(EditorKind.Dropdown, EditorSelector.Select(SettingShape.String().WithList(new[] { "x" }), None, "x").Kind);
        Assert.Equal(EditorKind.KeyCapture, EditorSelector.Select(SettingShape.Of(SettingKind.KeyCode, "KeyCode"), None, "F1").Kind);
        Assert.Equal(EditorKind.ShortcutCapture, EditorSelector.Select(SettingShape.Of(SettingKind.KeyboardShortcut, "KeyboardShortcut"), None, "").Kind);
        Assert.Equal(EditorKind.ColorPicker, EditorSelector.Select(SettingShape.Of(SettingKind.Color, "Color"), None, "").Kind);
        var quaternion = EditorSelector.Select(SettingShape.Of(SettingKind.Quaternion, "Quaternion"), None, "");
        // A quaternion is edited as one row of four numeric fields.
        Assert.Equal((EditorKind.VectorRow, 4), (quaternion.Kind, quaternion.Fields));
    }

    [Fact]
    public void Numbers_with_a_range_are_sliders_and_others_spinners()
    {
        // No Step attribute is given, and the step of 0.02 is a hundredth of the 0 to 2 range.
        var slider = EditorSelector.Select(SettingShape.Floating("System.Single").WithRange(0, 2), None, "1");
        Assert.Equal((EditorKind.Slider, 0.02), (slider.Kind, slider.Step!.Value));
        // An Int32 with no range gets a spinner; the Step and Unit attributes pass through, and
        // Integral follows the integer type.
        var spinner = EditorSelector.Select(SettingShape.Integer("System.Int32"), new EntryAttributes { Step = 5, Unit = "m" }, "1");
        Assert.Equal((EditorKind.Spinner, 5.0, "m", true), (spinner.Kind, spinner.Step!.Value, spinner.Unit, spinner.Integral));
    }

    [Fact]
    public void Strings_are_lists_multiline_or_a_field_by_hints_and_length()
    {
        // A ListSeparator attribute decides the editor whatever the value holds, while a newline
        // or a 121-character value turns a plain string into multiline text.
        Assert.Equal(EditorKind.ListEditor, EditorSelector.Select(SettingShape.String(), new EntryAttributes { ListSeparator = "," }, "a,b").Kind);
        Assert.Equal(EditorKind.MultilineText, EditorSelector.Select(SettingShape.String(), None, "a\nb").Kind);
        Assert.Equal(EditorKind.MultilineText, EditorSelector.Select(SettingShape.String(), None, new string('x', 121)).Kind);
        Assert.Equal(EditorKind.TextField, EditorSelector.Select(SettingShape.String(), None, "short").Kind);
    }

    [Fact]
    public void Drawers_win_and_other_types_depend_on_a_codec()
    {
        // With both the uGUI and custom drawer flags set the uGUI drawer wins, and a hotkey drawer
        // flag turns a KeyCode from key capture into CustomDrawer. Fallback ignores the custom
        // drawer and gives the enum's Cycle.
        Assert.Equal(EditorKind.UguiDrawer, EditorSelector.Select(SettingShape.Bool(), new EntryAttributes { HasCustomUguiDrawer = true, HasCustomDrawer = true }, "").Kind);
        Assert.Equal(EditorKind.CustomDrawer, EditorSelector.Select(SettingShape.Of(SettingKind.KeyCode, "KeyCode"), new EntryAttributes { HasCustomHotkeyDrawer = true }, "").Kind);
        Assert.Equal(EditorKind.Cycle, EditorSelector.Fallback(SettingShape.Enum("E", new[] { "A" }), new EntryAttributes { HasCustomDrawer = true }, "").Kind);

        // A type with no converter is shown but cannot be edited as text, while ObjToStr and
        // StrToObj delegates from the mod make it editable as raw text.
        var other = SettingShape.Of(SettingKind.Other, "My.Type", hasConverter: false);
        Assert.Equal(EditorKind.ReadOnlyText, EditorSelector.Select(other, None, "").Kind);
        Assert.False(EditorSelector.CanEditAsText(other, None));
        var delegates = new EntryAttributes { ObjToStr = (System.Func<object, string>)(o => ""), StrToObj = (System.Func<string, object>)(s => s) };
        Assert.Equal(CodecChoice.ModDelegates, EditorSelector.Codec(other, delegates));
        Assert.Equal(EditorKind.RawText, EditorSelector.Select(other, delegates, "").Kind);
        // A List shape whose third argument is false also falls back to read-only text.
        Assert.Equal(EditorKind.ReadOnlyText, EditorSelector.Select(SettingShape.Of(SettingKind.List, "System.String[]", false), None, "").Kind);
    }

    [Fact]
    public void Kinds_come_from_type_names()
    {
        // Generic list and array type names both map to List and Dictionary does not, and
        // WithRange rejects a minimum above the maximum.
        Assert.Equal(SettingKind.List, SettingShape.KindOf("System.Collections.Generic.List`1[[System.String]]"));
        Assert.Equal(SettingKind.Other, SettingShape.KindOf("System.Collections.Generic.Dictionary`2"));
        Assert.Equal(SettingKind.Integer, SettingShape.KindOf("System.UInt16"));
        Assert.Equal(SettingKind.List, SettingShape.KindOf("System.Int32[]"));
        Assert.Throws<System.ArgumentException>(() => SettingShape.Integer("System.Int32").WithRange(2, 1));
    }
}
