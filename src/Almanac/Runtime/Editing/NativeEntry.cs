/*
 * Wraps one BepInEx config entry for editing: the constructor snapshots its description tags and
 * derives a SettingShape from the setting type and its acceptable-value constraint, and the editor
 * choice, display text and custom drawers are computed on demand from those two. Text turns the
 * boxed value into the string shown in an editor. Parse goes the other way, turning edited text
 * into a checked, possibly clamped value plus its TOML serialization, and reports any failure as
 * an error result instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Values;
using UnityEngine;

namespace ZalraRia.Almanac.Runtime.Editing;

public sealed class NativeEntry
{
    public NativeEntry(ConfigEntryBase entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Tags = NativeTags.Read(entry.Description.Tags);
        Shape = ShapeOf(entry);
    }

    public ConfigEntryBase Entry { get; }

    public NativeTags Tags { get; }

    public EntryAttributes Attributes => Tags.Attributes;

    public SettingShape Shape { get; }

    /// <summary>
    /// Recomputed on every read, because the current Text() is passed in along with the shape and
    /// attributes.
    /// </summary>
    public EditorChoice Editor =>
        EditorSelector.Select(Shape, Attributes, Text());

    /// <summary>
    /// For KeyCode and KeyboardShortcut settings a CustomHotkeyDrawer tag member is preferred; if
    /// it is absent or not a delegate, every kind falls back to CustomDrawer.
    /// </summary>
    public System.Delegate? CustomDrawer =>
        Tags.First(
            Shape.Kind is SettingKind.KeyCode or SettingKind.KeyboardShortcut
                ? "CustomHotkeyDrawer" : "CustomDrawer") as System.Delegate
        ?? Tags.First("CustomDrawer") as System.Delegate;

    /// <summary>
    /// Takes the first member, in AttributeReader.UguiDrawerMembers order, whose tag value is a
    /// non-null delegate; null when there is none.
    /// </summary>
    public System.Delegate? UguiDrawer =>
        AttributeReader.UguiDrawerMembers
            .Select(name => Tags.First(name) as System.Delegate)
            .FirstOrDefault(drawer => drawer != null);

    public string? RawSerialized() =>
        TomlTypeConverter.ConvertToString(Entry.BoxedValue, Entry.SettingType);

    public string Text()
    {
        var codec = EditorSelector.Codec(Shape, Attributes);
        if (codec == CodecChoice.ModDelegates)
        {
            // The mod's own ObjToStr delegate formats the value, and a null result becomes an
            // empty string.
            return (string?)Attributes.ObjToStr!.DynamicInvoke(Entry.BoxedValue) ?? "";
        }

        // With a TOML converter the text matches the config file form; otherwise ToString is used,
        // and a null value gives an empty string.
        return Shape.HasConverter
            ? RawSerialized()!
            : Entry.BoxedValue?.ToString() ?? "";
    }

    public NativeParsedValue Parse(string text)
    {
        // Exceptions from delegates, codecs, converters or constraints are caught and returned as
        // their base exception message, so callers only need to check Valid.
        try
        {
            var codec = EditorSelector.Codec(Shape, Attributes);
            if (codec == CodecChoice.None)
                return new NativeParsedValue(null, "", false,
                    "Almanac cannot edit this type.");

            object? value;
            var clamped = false;
            if (codec == CodecChoice.ModDelegates)
            {
                value = Attributes.StrToObj!.DynamicInvoke(text);
            }
            else
            {
                // For these kinds ValueCodec first checks and normalizes the text, and may clamp
                // it, before the TOML converter sees it; other kinds reach the converter as typed.
                if (Shape.Kind
                    is SettingKind.String or SettingKind.Integer or SettingKind.Floating
                    or SettingKind.Enum
                    or SettingKind.KeyCode or SettingKind.KeyboardShortcut)
                {
                    var parsed = ValueCodec.Parse(Shape, text);
                    if (!parsed.Ok)
                        return new NativeParsedValue(null, "", false, parsed.Error);
                    text = parsed.Text!;
                    clamped = parsed.WasClamped;
                }

                value = TomlTypeConverter.ConvertToValue(text, Entry.SettingType);
            }

            // Null is accepted only for reference setting types; a non-null value must be an
            // instance of SettingType, which catches delegates or converters that return another
            // type.
            if (value == null
                ? Entry.SettingType.IsValueType
                : !Entry.SettingType.IsInstanceOfType(value))
            {
                return new NativeParsedValue(null, "", false,
                    "The converter returned a different setting type.");
            }

            // Rejects NaN and infinity in floats, doubles and each component of Unity vector,
            // quaternion and colour values.
            if (!Finite(value))
                return new NativeParsedValue(null, "", false,
                    "Enter a number in every field.");

            var range = Entry.Description.AcceptableValues;
            if (range != null)
            {
                // List constraints reject values that are not in the list rather than clamping
                // them.
                if (Shape.AcceptableList != null && !range.IsValid(value))
                    return new NativeParsedValue(null, "", false,
                        "Choose one of the allowed values.");
                // Clamping is detected by comparing serialized text before and after Clamp: with a
                // range of 0 to 10, entering 15 serializes as 15, clamps to 10, and the differing
                // strings set clamped, on top of any clamp ValueCodec already made.
                var unclamped = TomlTypeConverter.ConvertToString(
                    value, Entry.SettingType);
                value = range.Clamp(value);
                // Checked again after Clamp because a clamped value can still fail the constraint
                // or be non-finite.
                if (!range.IsValid(value) || !Finite(value))
                    return new NativeParsedValue(null, "", false,
                        "The value does not satisfy the setting constraint.");
                clamped |= !string.Equals(unclamped,
                    TomlTypeConverter.ConvertToString(value, Entry.SettingType),
                    StringComparison.Ordinal);
            }

            return new NativeParsedValue(value,
                TomlTypeConverter.ConvertToString(value, Entry.SettingType)!,
                clamped);
        }
        catch (Exception ex)
        {
            return new NativeParsedValue(null, "", false, ex.GetBaseException().Message);
        }
    }

    private static bool Finite(object value)
    {
        // Integers, strings, enums and every other type fall through to true.
        bool Number(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        switch (value)
        {
            case float v: return Number(v);
            case double v: return Number(v);
            case Vector2 v: return Number(v.x) && Number(v.y);
            case Vector3 v: return Number(v.x) && Number(v.y) && Number(v.z);
            case Vector4 v: return Number(v.x) && Number(v.y) && Number(v.z) && Number(v.w);
            case Quaternion v: return Number(v.x) && Number(v.y) && Number(v.z) && Number(v.w);
            case Color v: return Number(v.r) && Number(v.g) && Number(v.b) && Number(v.a);
            default: return true;
        }
    }

    /// <summary>
    /// Walks the base type chain so subclasses of a BepInEx constraint also match, comparing the
    /// generic definition name, such as AcceptableValueRange`1, whatever its type argument.
    /// </summary>
    private static bool DerivesFromBepInEx(Type? type, string name)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.IsGenericType
                && current.GetGenericTypeDefinition().FullName
                    == "BepInEx.Configuration." + name + "`1")
            {
                return true;
            }
        }
        return false;
    }

    private static SettingShape ShapeOf(ConfigEntryBase entry)
    {
        var type = entry.SettingType;
        var name = type.FullName ?? type.Name;
        var kind = SettingShape.KindOf(name);
        // Enums get their member names and whether they carry Flags, except KeyCode, which is
        // treated as a key kind; other types record whether TOML can convert them.
        var shape = type.IsEnum && kind != SettingKind.KeyCode
            ? SettingShape.Enum(name, Enum.GetNames(type),
                type.IsDefined(typeof(FlagsAttribute), inherit: false))
            : SettingShape.Of(kind, name, TomlTypeConverter.CanConvert(type));
        if (kind is SettingKind.KeyCode or SettingKind.KeyboardShortcut)
            shape = shape.WithKeyNames(Enum.GetNames(typeof(KeyCode)));

        var range = entry.Description.AcceptableValues;
        if (range == null) return shape;

        if (DerivesFromBepInEx(range.GetType(), "AcceptableValueRange"))
        {
            var rangeType = range.GetType();
            // Bounds are read by reflection and converted to double in the invariant culture, so
            // any numeric range becomes one minimum and maximum pair; the MinValue and MaxValue
            // properties must exist.
            var minimum = Convert.ToDouble(
                rangeType.GetProperty("MinValue")!.GetValue(range),
                CultureInfo.InvariantCulture);
            var maximum = Convert.ToDouble(
                rangeType.GetProperty("MaxValue")!.GetValue(range),
                CultureInfo.InvariantCulture);
            shape = shape.WithRange(minimum, maximum);
        }

        if (DerivesFromBepInEx(range.GetType(), "AcceptableValueList"))
        {
            // Allowed values are kept in their TOML serialized form, the same form Text and Parse
            // produce for converter types.
            var values = ((IEnumerable)range.GetType()
                    .GetProperty("AcceptableValues")!
                    .GetValue(range)!)
                .Cast<object>()
                .Select(value => TomlTypeConverter.ConvertToString(value, type)!);
            shape = shape.WithList(values);
        }
        return shape;
    }
}
