/*
 * Table-driven checks of ValueCodec.Parse over shapes built by SettingShape. Each case parses
 * typed text and inspects Ok, the canonical Text, the decoded Value, WasClamped, Error or
 * NeedsModConverter. The shape carries the type together with any range, key names, enum names or
 * allowed list, so one Parse call gives type-specific results.
 */
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Values;
using Xunit;

namespace Almanac.Tests;

public class ValueCodecTests
{
    /// <summary>
    /// 12 clamps to 10 and -3 to 0, while the Single 99 clamps to the same upper bound of 10.
    /// </summary>
    [Theory]
    [InlineData("System.Int32", "12", "10", true)]
    [InlineData("System.Int32", "-3", "0", true)]
    [InlineData("System.Int32", "7", "7", false)]
    [InlineData("System.Single", "2.5", "2.5", false)]
    [InlineData("System.Single", "99", "10", true)]
    public void Numbers_in_a_range_are_clamped_and_say_so(string type, string typed, string text, bool clamped)
    {
        // KindOf maps the type name to a kind, and every row uses the same 0 to 10 range.
        var kind = SettingShape.KindOf(type);
        var result = ValueCodec.Parse(SettingShape.Of(kind, type).WithRange(0, 10), typed);
        Assert.True(result.Ok);
        Assert.Equal(text, result.Text);
        Assert.Equal(clamped, result.WasClamped);
    }

    /// <summary>
    /// 300 overflows Byte, 1.5 is no Int32, NaN is refused as a Double, and yes is no Boolean
    /// spelling.
    /// </summary>
    [Theory]
    [InlineData("System.Byte", "300")]
    [InlineData("System.Int32", "1.5")]
    [InlineData("System.Double", "NaN")]
    [InlineData("System.Boolean", "yes")]
    public void Numbers_and_bools_outside_their_type_are_refused(string type, string typed)
    {
        Assert.False(ValueCodec.Parse(SettingShape.Of(SettingShape.KindOf(type), type), typed).Ok);
    }

    [Fact]
    public void Enums_take_any_case_and_flags_print_in_declaration_order_without_none()
    {
        var single = SettingShape.Enum("Mode", new[] { "Off", "Fast", "Slow" });
        // Case and surrounding spaces are ignored, and the declared spelling is returned.
        Assert.Equal("Fast", ValueCodec.Parse(single, " fast ").Text);
        Assert.False(ValueCodec.Parse(single, "Medium").Ok);

        var flags = SettingShape.Enum("Parts", new[] { "None", "Head", "Body", "Legs" }, flags: true);
        // Flags print in declaration order, Head before Legs, and None is dropped when other names
        // are present.
        Assert.Equal("Head, Legs", ValueCodec.Parse(flags, "legs, None, head").Text);
        Assert.False(ValueCodec.Parse(flags, "Head, Tail").Ok);
    }

    [Fact]
    public void Keys_and_shortcuts_are_canonical_key_names()
    {
        var keys = new[] { "None", "F1", "LeftControl", "A" };
        var key = SettingShape.Of(SettingKind.KeyCode, "UnityEngine.KeyCode").WithKeyNames(keys);
        Assert.Equal("F1", ValueCodec.Parse(key, "f1").Text);
        Assert.False(ValueCodec.Parse(key, "F13").Ok);

        var shortcut = SettingShape.Of(SettingKind.KeyboardShortcut, "BepInEx.Configuration.KeyboardShortcut").WithKeyNames(keys);
        // Names match regardless of case and the repeated A is kept once, giving A + LeftControl.
        Assert.Equal("A + LeftControl", ValueCodec.Parse(shortcut, "a+leftcontrol+A").Text);
        // Empty input gives None.
        Assert.Equal("None", ValueCodec.Parse(shortcut, "").Text);
        // Ctrl is not among the given key names, so this input is refused.
        Assert.False(ValueCodec.Parse(shortcut, "A+Ctrl-").Ok);
    }

    [Fact]
    public void Colors_are_RRGGBBAA_and_six_digits_are_opaque()
    {
        var color = SettingShape.Of(SettingKind.Color, "UnityEngine.Color");
        // The # is optional, digits are upper-cased, and six digits gain an FF alpha.
        Assert.Equal("FF8000FF", ValueCodec.Parse(color, "#ff8000").Text);
        Assert.Equal("00000080", ValueCodec.Parse(color, "00000080").Text);
        Assert.False(ValueCodec.Parse(color, "red").Ok);
    }

    [Fact]
    public void Vectors_need_every_axis_and_print_as_json_floats()
    {
        var vector = SettingShape.Of(SettingKind.Vector3, "UnityEngine.Vector3");
        // Axes are read in any order but printed x, y, z, with whole numbers written as 1.0.
        Assert.Equal("{\"x\":1.0,\"y\":2.5,\"z\":-3.0}", ValueCodec.Parse(vector, "{ \"z\": -3, \"x\":1, \"y\":2.5 }").Text);
        // A missing z is refused, as is an unknown w axis.
        Assert.False(ValueCodec.Parse(vector, "{\"x\":1,\"y\":2}").Ok);
        Assert.False(ValueCodec.Parse(vector, "{\"x\":1,\"y\":2,\"w\":3}").Ok);
    }

    [Fact]
    public void Strings_round_trip_through_bepinex_escapes()
    {
        // The literal holds backslash escapes: Value is the unescaped string, while Text keeps the
        // escaped form.
        var result = ValueCodec.Parse(SettingShape.String(), "a\\nb \\\"c\\\"");
        Assert.Equal("a\nb \"c\"", result.Value);
        Assert.Equal("a\\nb \\\"c\\\"", result.Text);
        // A tab and a trailing backslash survive escaping and unescaping.
        Assert.Equal("tab\there\\", BepInExText.Unescape(BepInExText.Escape("tab\there\\")));
    }

    [Fact]
    public void An_acceptable_list_refuses_values_outside_it()
    {
        var shape = SettingShape.String().WithList(new[] { "Low", "High" });
        Assert.True(ValueCodec.Parse(shape, "High").Ok);
        // The error lists the allowed values in the order given.
        Assert.Equal("Allowed values: Low, High.", ValueCodec.Parse(shape, "Mid").Error);
    }

    [Fact]
    public void Other_types_need_the_mods_converter()
    {
        // The Other kind is not parsed here; the result only flags that the mod's converter is
        // needed.
        Assert.True(ValueCodec.Parse(SettingShape.Of(SettingKind.Other, "My.Type"), "x").NeedsModConverter);
    }
}
