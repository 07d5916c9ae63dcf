/*
 * Turns the text a user types for a setting into a checked value plus canonical text, guided by
 * the SettingShape's kind, type name, range and acceptable list. Parse runs the parser for the
 * kind first. It then clamps Integer and Floating results to the shape's range, and finally checks
 * the possibly clamped text against the acceptable list. Each step returns a ParseResult, and a
 * failed one stops the chain. ColorValue, ShortcutValue, KeyNames and BepInExText do the parsing
 * and printing for their kinds, and their printed forms are what the list check compares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Almanac.Editors;

namespace ZalraRia.Almanac.Values
{
    /// <summary>
    /// Outcome of one parse. On success, Text is the canonical print and Value is the parsed
    /// object, whose runtime type depends on the kind: bool, decimal, double, string, string[],
    /// float[], ColorValue or ShortcutValue. On failure, Error holds a message for the user.
    /// </summary>
    public sealed class ParseResult
    {
        /// <summary>
        /// Starts as "" so failed results carry an empty Text rather than null.
        /// </summary>
        public string Text { get; private set; } = "";

        /// <summary>
        /// Only the three factories below create instances, so Ok is true exactly for results made
        /// by Success.
        /// </summary>
        private ParseResult()
        {
        }

        public bool Ok { get; private set; }
        public object Value { get; private set; }
        public string Error { get; private set; }

        /// <summary>True when Text came from clamping a number that was out of range.</summary>
        public bool WasClamped { get; private set; }

        /// <summary>True when the type is converted by the mod's own converter.</summary>
        public bool NeedsModConverter { get; private set; }

        /// <summary>
        /// clamped is passed as true only by Clamp, when a number was replaced by a range bound.
        /// </summary>
        internal static ParseResult Success(string text, object value, bool clamped = false)
        {
            return new ParseResult { Ok = true, Text = text, Value = value, WasClamped = clamped };
        }

        internal static ParseResult Fail(string error)
        {
            return new ParseResult { Error = error };
        }

        /// <summary>
        /// Ok stays false here as with Fail, but NeedsModConverter lets a caller tell a kind this
        /// codec cannot handle apart from bad input.
        /// </summary>
        internal static ParseResult ConverterNeeded()
        {
            return new ParseResult { Error = "This type is converted by the mod's own converter.", NeedsModConverter = true };
        }

        /// <summary>
        /// Gives "Ok " plus the canonical text, e.g. "Ok 1.5", or "Error " plus the message.
        /// </summary>
        public override string ToString()
        {
            return Ok ? "Ok " + Text : "Error " + Error;
        }
    }

    /// <summary>
    /// Parses user editing input and prints canonical text.
    ///
    /// Canonical means "parses back to an equal value", not "exactly what the user typed".
    /// </summary>
    public static class ValueCodec
    {
        /// <summary>
        /// Every numeric parse and print uses the invariant culture, so "1.5" means the same on any
        /// machine and printed text parses back the same way.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static ParseResult Parse(SettingShape shape, string text)
        {
            // Null text is treated as empty, so each kind parser can call Trim and Split without a
            // null check. String and KeyboardShortcut accept empty input ("" and "None"), while
            // the other kinds fail on it.
            string input = text ?? "";
            ParseResult result = ParseKind(shape, input);
            if (!result.Ok)
            {
                return result;
            }

            // Only numeric kinds are clamped, and a range on any other kind is ignored. Clamping
            // runs after the type check, so an integer outside its type's bounds has already
            // failed rather than being clamped.
            if (shape.HasRange && (shape.Kind == SettingKind.Integer || shape.Kind == SettingKind.Floating))
            {
                result = Clamp(shape, result);
            }

            // The list is checked after clamping, so it compares the final text. For example, with
            // range 0..10 and list {"10"}, typing 15 clamps to "10" and passes.
            if (shape.AcceptableList != null)
            {
                result = CheckList(shape, result);
            }

            return result;
        }

        /// <summary>
        /// Each case returns canonical text, so equal values print identically. Kinds without a
        /// case fall to the default and report that the mod's converter is needed.
        /// </summary>
        private static ParseResult ParseKind(SettingShape shape, string text)
        {
            switch (shape.Kind)
            {
                case SettingKind.Bool:
                {
                    // bool.TryParse ignores case, so "TRUE" is accepted and printed back as
                    // lowercase "true".
                    if (!bool.TryParse(text.Trim(), out bool value))
                    {
                        return ParseResult.Fail("Expected true or false.");
                    }
                    return ParseResult.Success(value ? "true" : "false", value);
                }

                case SettingKind.Integer:
                    return Integer(shape, text);

                case SettingKind.Floating:
                    return Floating(shape, text);

                case SettingKind.String:
                {
                    // Typed text is read as escaped cfg text: unescaping gives the raw value and
                    // re-escaping gives the canonical text. For example, typing C:\path keeps the
                    // unknown escape \p, so the raw value is C:\path and the text becomes
                    // C:\\path.
                    string raw = BepInExText.Unescape(text);
                    return ParseResult.Success(BepInExText.Escape(raw), raw);
                }

                case SettingKind.Enum:
                    return Enum(shape, text);

                case SettingKind.KeyCode:
                {
                    // KeyNames does not trim, so the text is trimmed here first; with a known-key
                    // list, the result takes that list's casing.
                    if (!KeyNames.TryCanonical(text.Trim(), shape.KeyNames, out string key, out string keyError))
                    {
                        return ParseResult.Fail(keyError);
                    }
                    return ParseResult.Success(key, key);
                }

                case SettingKind.KeyboardShortcut:
                {
                    // ShortcutValue trims the whole text and each "+" part itself, and its
                    // ToString gives the "Main + Modifier" form used as canonical text.
                    if (!ShortcutValue.TryParse(text, shape.KeyNames, out ShortcutValue shortcut, out string shortcutError))
                    {
                        return ParseResult.Fail(shortcutError);
                    }
                    return ParseResult.Success(shortcut.ToString(), shortcut);
                }

                case SettingKind.Color:
                {
                    // Canonical color text is always eight uppercase hex digits without "#", e.g.
                    // "#ff8000" becomes "FF8000FF".
                    if (!ColorValue.TryParse(text, out ColorValue color))
                    {
                        return ParseResult.Fail("Expected a color as RRGGBBAA hex.");
                    }
                    return ParseResult.Success(color.ToHex(), color);
                }

                case SettingKind.Vector2:
                    return Vector(text, "xy");
                case SettingKind.Vector3:
                    return Vector(text, "xyz");
                case SettingKind.Vector4:
                // A quaternion uses the same four-axis text as Vector4, so both parse to a
                // four-element float array.
                case SettingKind.Quaternion:
                    return Vector(text, "xyzw");

                default:
                    return ParseResult.ConverterNeeded();
            }
        }

        private static ParseResult Integer(SettingShape shape, string text)
        {
            // Going through decimal lets the full Int64 and UInt64 ranges be compared exactly.
            // AllowLeadingSign admits only a sign before the digits, so "1.0", "1e3" and "1,000"
            // fail.
            if (!decimal.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, Inv, out decimal value))
            {
                return ParseResult.Fail("Expected a whole number.");
            }

            // Type names outside the table get the widest span any integer type could hold, from
            // the Int64 minimum to the UInt64 maximum.
            if (!IntegerBounds(shape.ShortTypeName, out decimal min, out decimal max))
            {
                min = long.MinValue;
                max = ulong.MaxValue;
            }
            if (value < min || value > max)
            {
                return ParseResult.Fail("Expected a whole number from " + min.ToString(Inv) + " to " + max.ToString(Inv) + ".");
            }

            // The decimal print drops leading zeros and a plus sign, e.g. "+007" becomes "7".
            return ParseResult.Success(value.ToString(Inv), value);
        }

        /// <summary>
        /// Keyed on the short CLR type name. It returns false for anything else so the caller can
        /// fall back.
        /// </summary>
        private static bool IntegerBounds(string type, out decimal min, out decimal max)
        {
            switch (type)
            {
                case "SByte": min = sbyte.MinValue; max = sbyte.MaxValue; return true;
                case "Byte": min = byte.MinValue; max = byte.MaxValue; return true;
                case "Int16": min = short.MinValue; max = short.MaxValue; return true;
                case "UInt16": min = ushort.MinValue; max = ushort.MaxValue; return true;
                case "Int32": min = int.MinValue; max = int.MaxValue; return true;
                case "UInt32": min = uint.MinValue; max = uint.MaxValue; return true;
                case "Int64": min = long.MinValue; max = long.MaxValue; return true;
                case "UInt64": min = 0; max = ulong.MaxValue; return true;
                default: min = 0; max = 0; return false;
            }
        }

        private static ParseResult Floating(SettingShape shape, string text)
        {
            string input = text.Trim();
            if (shape.ShortTypeName == "Decimal")
            {
                // Decimal-typed settings are parsed as decimal to keep their exact digits. Decimal
                // also keeps the typed scale, so "1.50" prints as "1.50".
                if (!decimal.TryParse(input, NumberStyles.Float, Inv, out decimal value))
                {
                    return ParseResult.Fail("Expected a number such as 1.5.");
                }
                return ParseResult.Success(value.ToString(Inv), value);
            }

            // NaN and infinities are refused for every double-backed type. NumberStyles.Float
            // allows a sign, a decimal point and an exponent, but not thousands separators.
            if (!double.TryParse(input, NumberStyles.Float, Inv, out double number) || double.IsNaN(number) || double.IsInfinity(number))
            {
                return ParseResult.Fail("Expected a number such as 1.5.");
            }

            if (shape.ShortTypeName == "Single")
            {
                // A value past the float range is refused here, because casting it would give
                // infinity.
                if (Math.Abs(number) > float.MaxValue)
                {
                    return ParseResult.Fail("The number is too large.");
                }
                // Rounding to float first makes the text describe what a float will store. For
                // example, "0.1" prints "0.1", but the stored double is 0.100000001490116.
                float single = (float)number;
                return ParseResult.Success(single.ToString("R", Inv), (double)single);
            }

            // "R" gives the shortest text that parses back to the same double.
            return ParseResult.Success(number.ToString("R", Inv), number);
        }

        /// <summary>
        /// A number outside the range is replaced by the range's lower bound when below it and its upper
        /// bound otherwise, printed the same way as typing that number.
        /// </summary>
        private static ParseResult Clamp(SettingShape shape, ParseResult parsed)
        {
            decimal decimalValue;
            // Integer results and Decimal-typed floating results carry a decimal and continue
            // below; double results are settled inside the next branch.
            if (parsed.Value is decimal decimalParsed)
            {
                decimalValue = decimalParsed;
            }
            else if (parsed.Value is double number)
            {
                // The bounds are inclusive: a value equal to RangeMin or RangeMax passes
                // unchanged, with WasClamped false.
                if (number >= shape.RangeMin && number <= shape.RangeMax)
                {
                    return parsed;
                }
                double bound = number < shape.RangeMin ? shape.RangeMin : shape.RangeMax;
                // A Single setting prints the bound as a float, so a bound such as 0.1 prints the
                // same as typing 0.1 would.
                string boundText = shape.ShortTypeName == "Single" ? ((float)bound).ToString("R", Inv) : bound.ToString("R", Inv);
                return ParseResult.Success(boundText, bound, true);
            }
            else
            {
                // Any other value type has no number to compare and passes through.
                return parsed;
            }

            decimal min = (decimal)shape.RangeMin;
            decimal max = (decimal)shape.RangeMax;
            if (decimalValue >= min && decimalValue <= max)
            {
                return parsed;
            }

            decimal clamped = decimalValue < min ? min : max;
            // For an Integer, the text drops any fraction of the bound while Value keeps the bound
            // as it is. For example, a bound of 10.7 prints "10" with Value 10.7.
            string text = shape.Kind == SettingKind.Integer ? decimal.Truncate(clamped).ToString(Inv) : clamped.ToString(Inv);
            return ParseResult.Success(text, clamped, true);
        }

        private static ParseResult CheckList(SettingShape shape, ParseResult parsed)
        {
            foreach (string acceptable in shape.AcceptableList)
            {
                // Each entry is parsed with the same shape, so it is compared in canonical form;
                // for example, an entry "TRUE" matches input "true". ParseKind is used rather than
                // Parse, so entries are neither clamped nor list-checked, and an entry that fails
                // to parse is compared as written.
                ParseResult candidate = ParseKind(shape, acceptable);
                string candidateText = candidate.Ok ? candidate.Text : acceptable;
                if (string.Equals(candidateText, parsed.Text, StringComparison.Ordinal))
                {
                    return parsed;
                }
            }
            // The message lists the entries as written in the shape, not their canonical forms.
            return ParseResult.Fail("Allowed values: " + string.Join(", ", shape.AcceptableList) + ".");
        }

        private static ParseResult Enum(SettingShape shape, string text)
        {
            IReadOnlyList<string> names = shape.EnumNames;

            if (!shape.IsFlags)
            {
                // A non-flags enum matches one declared name ignoring case and returns the
                // declared spelling, e.g. "red" gives "Red" when Red is declared.
                string single = names.FirstOrDefault(n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (single == null)
                {
                    return ParseResult.Fail("Allowed values: " + string.Join(", ", names) + ".");
                }
                return ParseResult.Success(single, single);
            }

            // The set is ordinal because it only ever holds declared spellings, so a flag repeated
            // in any casing is added once.
            HashSet<string> chosen = new HashSet<string>(StringComparer.Ordinal);
            // Each comma-separated part must name a flag. An empty part, as from a trailing comma
            // or empty input, fails with an "Unknown flag" message.
            foreach (string part in text.Split(','))
            {
                string canonical = names.FirstOrDefault(n => string.Equals(n, part.Trim(), StringComparison.OrdinalIgnoreCase));
                if (canonical == null)
                {
                    return ParseResult.Fail("Unknown flag '" + part.Trim() + "'. Allowed: " + string.Join(", ", names) + ".");
                }
                chosen.Add(canonical);
            }

            // "None" is dropped only alongside other flags, so "None, A" prints "A", while "None"
            // alone stays "None".
            if (chosen.Count > 1)
            {
                chosen.Remove("None");
            }

            // Flags are printed in declaration order, ", " separated.
            string[] ordered = names.Where(chosen.Contains).ToArray();
            string printed = string.Join(", ", ordered);
            // Value is the ordered array of names, not a combined number.
            return ParseResult.Success(printed, ordered);
        }

        /// <summary>
        /// Vectors are written as {"x":1.0,"y":2.0}, with no space after the comma.
        /// </summary>
        private static ParseResult Vector(string text, string axes)
        {
            string input = text.Trim();
            // After trimming, a brace is required at each end, and text shorter than two
            // characters cannot hold both.
            if (input.Length < 2 || input[0] != '{' || input[input.Length - 1] != '}')
            {
                return ParseResult.Fail("Expected {\"x\":1.0,...}.");
            }

            input = input.Substring(1, input.Length - 2);
            Dictionary<char, float> values = new Dictionary<char, float>();
            // Splitting on every comma works because invariant-culture numbers contain none. "{}"
            // yields one empty pair and fails the colon check.
            foreach (string pair in input.Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon < 0)
                {
                    return ParseResult.Fail("Expected \"axis\":number pairs.");
                }

                string name = pair.Substring(0, colon).Trim();
                // The trimmed name must be exactly one of this vector's axis letters in double
                // quotes and not already seen, so {"x":1,"x":2} and {"z":1} for a Vector2 fail.
                if (name.Length != 3 || name[0] != '"' || name[2] != '"' || axes.IndexOf(name[1]) < 0 || values.ContainsKey(name[1]))
                {
                    return ParseResult.Fail("Unexpected component " + name + ".");
                }

                // A component that fails to parse, is NaN or parses to infinity is refused,
                // matching the floating-kind rules.
                if (!float.TryParse(pair.Substring(colon + 1).Trim(), NumberStyles.Float, Inv, out float number) || float.IsNaN(number) || float.IsInfinity(number))
                {
                    return ParseResult.Fail("Component " + name + " is not a number.");
                }

                values[name[1]] = number;
            }

            // Duplicates were already refused, so a count below the number of axes means a
            // component is missing.
            if (values.Count != axes.Length)
            {
                return ParseResult.Fail("Expected components " + string.Join(", ", axes.ToCharArray()) + ".");
            }

            // Shortest round-trip text, then a ".0" so the value cannot read as an integer.
            float[] ordered = axes.Select(a => values[a]).ToArray();
            // Components are printed in axis order whatever order they were typed, e.g. {"y":2,
            // "x":1} becomes {"x":1.0,"y":2.0}.
            string body = string.Join(",", axes.Select((a, i) => "\"" + a + "\":" + JsonFloat(ordered[i])));
            // Value is a float array in axis order, x first.
            return ParseResult.Success("{" + body + "}", ordered);
        }

        private static string JsonFloat(float value)
        {
            string shortest = value.ToString("R", Inv);
            // Text with an exponent is kept as is, e.g. 1E+20 stays "1E+20", while 3 becomes
            // "3.0".
            return shortest.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? shortest + ".0" : shortest;
        }
    }

    /// <summary>
    /// An RRGGBB or RRGGBBAA color, optionally preceded by "#"; six-digit text is opaque.
    /// </summary>
    public readonly struct ColorValue : IEquatable<ColorValue>
    {
        public ColorValue(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public string ToHex()
        {
            // Channels are written in R, G, B, A order as two uppercase hex digits each, and alpha
            // is always included, so the result is always eight characters.
            return R.ToString("X2", CultureInfo.InvariantCulture)
                + G.ToString("X2", CultureInfo.InvariantCulture)
                + B.ToString("X2", CultureInfo.InvariantCulture)
                + A.ToString("X2", CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out ColorValue color)
        {
            color = default;
            string input = (text ?? "").Trim();
            if (input.StartsWith("#", StringComparison.Ordinal))
            {
                input = input.Substring(1);
            }

            // Only 6 or 8 digits are accepted after trimming and removing "#"; short forms and
            // other lengths fail.
            if (input.Length != 6 && input.Length != 8)
            {
                return false;
            }

            // Alpha stays opaque when the text has no alpha channel.
            byte[] channels = new byte[] { 0, 0, 0, 255 };
            // Half the length gives three or four channels, so with six digits the fourth slot
            // keeps its preset 255. AllowHexSpecifier accepts either case, so "ff" and "FF" both
            // give 255. Any non-hex pair fails the whole parse and leaves color at default.
            for (int i = 0; i < input.Length / 2; i++)
            {
                if (!byte.TryParse(input.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out channels[i]))
                {
                    return false;
                }
            }

            color = new ColorValue(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }

        public bool Equals(ColorValue other)
        {
            return R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override bool Equals(object obj)
        {
            return obj is ColorValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The four bytes fill separate bit ranges of the int, so distinct colors always hash
            // differently.
            return (R << 24) | (G << 16) | (B << 8) | A;
        }

        public override string ToString()
        {
            return ToHex();
        }
    }

    /// <summary>
    /// Canonical form puts the main key first, then the modifiers, with a space on EACH side of every "+",
    /// and "None" for the empty shortcut.
    /// </summary>
    public sealed class ShortcutValue : IEquatable<ShortcutValue>
    {
        /// <summary>
        /// The empty shortcut has main key "" and no modifiers; TryParse hands back this same
        /// instance for empty or "None" input.
        /// </summary>
        public static readonly ShortcutValue Empty = new ShortcutValue("", Array.Empty<string>());

        private ShortcutValue(string mainKey, IReadOnlyList<string> modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public string MainKey { get; }
        public IReadOnlyList<string> Modifiers { get; }
        public bool IsEmpty => MainKey.Length == 0;

        /// <summary>
        /// Throws FormatException with TryParse's message instead of returning false. A null
        /// knownKeys admits any well-formed key name.
        /// </summary>
        public static ShortcutValue Parse(string text, IReadOnlyList<string> knownKeys = null)
        {
            if (!TryParse(text, knownKeys, out ShortcutValue value, out string error))
            {
                throw new FormatException(error);
            }
            return value;
        }

        public static bool TryParse(string text, IReadOnlyList<string> knownKeys, out ShortcutValue value, out string error)
        {
            // value starts as Empty and error as "", which stand as the result on the early
            // successful returns.
            value = Empty;
            error = "";
            string input = (text ?? "").Trim();
            if (input.Length == 0 || string.Equals(input, "None", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            List<string> keys = new List<string>();
            // Each "+"-separated part must be a valid key name, so an empty part, as in "Ctrl++A",
            // fails in KeyNames.
            foreach (string part in input.Split('+'))
            {
                if (!KeyNames.TryCanonical(part.Trim(), knownKeys, out string key, out error))
                {
                    return false;
                }
                // "None" and repeated keys are dropped.
                if (!string.Equals(key, "None", StringComparison.OrdinalIgnoreCase)
                    && !keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                {
                    keys.Add(key);
                }
            }

            // Parts that were all "None", e.g. "None + None", give the empty shortcut.
            if (keys.Count == 0)
            {
                return true;
            }

            // The first key is the main one.
            value = new ShortcutValue(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public override string ToString()
        {
            // For example, main key "A" with modifier "LeftControl" prints "A + LeftControl".
            return IsEmpty ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>Same main key and same set of modifiers, ignoring case.</summary>
        public bool Equals(ShortcutValue other)
        {
            if (other == null)
            {
                return false;
            }
            if (!string.Equals(MainKey, other.MainKey, StringComparison.OrdinalIgnoreCase) || Modifiers.Count != other.Modifiers.Count)
            {
                return false;
            }
            // Equal counts, plus every modifier on this side being found on the other, make the
            // comparison order-insensitive. This relies on TryParse having already removed
            // repeated modifiers.
            return Modifiers.All(m => other.Modifiers.Any(o => string.Equals(m, o, StringComparison.OrdinalIgnoreCase)));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ShortcutValue);
        }

        public override int GetHashCode()
        {
            // Uses only the main key, ignoring case, and the modifier count, neither of which
            // depends on modifier order, so shortcuts that are equal hash the same.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(MainKey) ^ Modifiers.Count;
        }
    }

    public static class KeyNames
    {
        public static bool TryCanonical(string name, IReadOnlyList<string> knownKeys, out string canonical, out string error)
        {
            canonical = "";
            error = "";
            // Only letters, digits and underscore are allowed, so spaces, "+" and "," inside a
            // name fail; callers pass names already trimmed.
            if (name.Length == 0 || name.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            {
                error = "Not a key name: '" + name + "'";
                return false;
            }

            // With no known list, any well-formed name is accepted with its typed casing.
            // Otherwise the name must match an entry ignoring case and takes that entry's casing,
            // e.g. "space" becomes "Space" when "Space" is listed.
            if (knownKeys != null && knownKeys.Count > 0)
            {
                string match = knownKeys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    error = "Unknown key: '" + name + "'";
                    return false;
                }
                canonical = match;
                return true;
            }

            canonical = name;
            return true;
        }
    }

    /// <summary>
    /// The subset of BepInEx.Configuration's escaper that the panel shows as a string: control characters,
    /// backslash and quotes. Escape/Unescape round-trip, which is what cfg string values need.
    /// </summary>
    public static class BepInExText
    {
        public static string Escape(string text)
        {
            // Null and empty both give "".
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // The capacity is only a starting size; escapes make the output longer than the input.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length + 2);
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

        public static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
            {
                // Text without a backslash has nothing to unescape and is returned as is, with
                // null becoming "".
                return text ?? "";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash as the last character has no escape letter after it and is copied
                // literally.
                if (c != '\\' || i == text.Length - 1)
                {
                    builder.Append(c);
                    continue;
                }

                // The pre-increment consumes the escape letter, so the loop resumes after it.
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
                    // Unknown escapes keep both characters, e.g. "\q" stays "\q", so no text is
                    // dropped.
                    default: builder.Append('\\').Append(escaped); break;
                }
            }
            return builder.ToString();
        }
    }
}
