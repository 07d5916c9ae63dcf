// Stand-in for BepInEx's TomlTypeConverter: turns setting values into the text written in a .cfg file and
// back, for bool, every integer and floating type, decimal, string (escaped), enums and flags enums,
// KeyCode, KeyboardShortcut, Color (RRGGBBAA hex), Vector2/3/4 and Quaternion ({"x":1.0,"y":2.0}).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static readonly Dictionary<Type, (Func<object, string> ToText, Func<string, Type, object> ToValue)> Converters =
            new Dictionary<Type, (Func<object, string>, Func<string, Type, object>)>
            {
                [typeof(string)] = (value => Escape((string)value), (text, _) => Unescape(text)),
                [typeof(bool)] = (value => (bool)value ? "true" : "false", (text, _) => bool.Parse(text)),
                [typeof(byte)] = Number(), [typeof(sbyte)] = Number(), [typeof(short)] = Number(), [typeof(ushort)] = Number(),
                [typeof(int)] = Number(), [typeof(uint)] = Number(), [typeof(long)] = Number(), [typeof(ulong)] = Number(),
                [typeof(float)] = Number("R"), [typeof(double)] = Number("R"), [typeof(decimal)] = Number(),
                [typeof(KeyboardShortcut)] = (value => ((KeyboardShortcut)value).Serialize(), (text, _) => KeyboardShortcut.Deserialize(text)),
                [typeof(Color)] = (value => ColorText((Color)value), (text, _) => ParseColor(text)),
                [typeof(Vector2)] = (value => { var v = (Vector2)value; return Json(("x", v.x), ("y", v.y)); },
                    (text, _) => { var c = Components(text, "xy"); return new Vector2(c[0], c[1]); }),
                [typeof(Vector3)] = (value => { var v = (Vector3)value; return Json(("x", v.x), ("y", v.y), ("z", v.z)); },
                    (text, _) => { var c = Components(text, "xyz"); return new Vector3(c[0], c[1], c[2]); }),
                [typeof(Vector4)] = (value => { var v = (Vector4)value; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                    (text, _) => { var c = Components(text, "xyzw"); return new Vector4(c[0], c[1], c[2], c[3]); }),
                [typeof(Quaternion)] = (value => { var v = (Quaternion)value; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                    (text, _) => { var c = Components(text, "xyzw"); return new Quaternion(c[0], c[1], c[2], c[3]); }),
            };

        public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type);

        /// <summary>A mod teaches the converter its own type.</summary>
        public static bool AddConverter(Type type, TypeConverter converter)
        {
            // Unlike BepInEx, which throws ArgumentNullException for a null type or converter and
            // logs a warning when a converter already exists before returning false, this stub
            // checks for no null and returns false silently, and only for a type already in its
            // table.
            if (Converters.ContainsKey(type)) return false;
            Converters[type] = (value => converter.ConvertToString(value, type), converter.ConvertToObject);
            return true;
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            return Converters.TryGetValue(valueType, out var converter)
                ? converter.ToText(value)
                : throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Converters.TryGetValue(valueType, out var converter)
                ? converter.ToValue(value, valueType)
                : throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
        }

        private static (Func<object, string>, Func<string, Type, object>) Number(string format = null) =>
            (value => ((IFormattable)value).ToString(format, Inv), (text, type) => Convert.ChangeType(text, type, Inv));

        private static string ColorText(Color color) =>
            string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(c => ((byte)Math.Round(Math.Min(1f, Math.Max(0f, c)) * 255f)).ToString("X2", Inv)));

        private static Color ParseColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            // This accepts only 6 or 8 hex digits. BepInEx parses colors through Unity's
            // ColorUtility.TryParseHtmlString, which also takes the 3- and 4-digit short forms.
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Expected a color as RRGGBBAA hex: " + text);
            float Channel(int i) => i * 2 < hex.Length ? byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, Inv) / 255f : 1f;
            return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
        }

        private static string Json(params (string Name, float Value)[] components) =>
            "{" + string.Join(",", components.Select(c => "\"" + c.Name + "\":" + JsonFloat(c.Value))) + "}";

        private static string JsonFloat(float value)
        {
            string text = value.ToString("R", Inv);
            return text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? text + ".0" : text;
        }

        private static float[] Components(string text, string axes)
        {
            var values = new float[axes.Length];
            foreach (string pair in text.Trim().TrimStart('{').TrimEnd('}').Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon < 0) throw new FormatException("Expected {\"x\":1.0,...}: " + text);
                int axis = axes.IndexOf(pair.Substring(0, colon).Trim().Trim('"'));
                if (axis < 0) throw new FormatException("Unexpected component in " + text);
                values[axis] = float.Parse(pair.Substring(colon + 1).Trim(), NumberStyles.Float, Inv);
            }
            return values;
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\0': builder.Append(@"\0"); break;
                    case '\a': builder.Append(@"\a"); break;
                    case '\b': builder.Append(@"\b"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\v': builder.Append(@"\v"); break;
                    case '\f': builder.Append(@"\f"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\'': builder.Append(@"\'"); break;
                    case '\\': builder.Append(@"\\"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? "";
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i == text.Length - 1)
                {
                    builder.Append(c);
                    continue;
                }
                char escaped = text[++i];
                switch (escaped)
                {
                    case '0': builder.Append('\0'); break;
                    case 'a': builder.Append('\a'); break;
                    case 'b': builder.Append('\b'); break;
                    case 't': builder.Append('\t'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'v': builder.Append('\v'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'r': builder.Append('\r'); break;
                    case '\'': builder.Append('\''); break;
                    case '\\': builder.Append('\\'); break;
                    case '"': builder.Append('"'); break;
                    default: builder.Append('\\').Append(escaped); break;
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>A mod's own text form of its type, for AddConverter.</summary>
    public sealed class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }
}
