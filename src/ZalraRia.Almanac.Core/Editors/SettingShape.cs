using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Almanac.Attributes;

namespace ZalraRia.Almanac.Editors
{
    /// <summary>
    /// The discrete value shape fed to the selector each round: plain data, no Unity and no config objects.
    /// </summary>
    public sealed class SettingShape
    {
        private SettingShape(SettingKind kind, string typeName, bool hasConverter)
        {
            Kind = kind;
            // An empty string replaces null, so TypeName is never null.
            TypeName = typeName ?? "";
            HasConverter = hasConverter;
        }

        public SettingKind Kind { get; }

        /// <summary>
        /// Full CLR type name of the setting.
        /// Carried separately from the kind so settings nothing else recognizes can still be named.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// Whether the TOML converter can read and write the setting's type.
        /// </summary>
        public bool HasConverter { get; }

        /// <summary>Whether the enum is a flags enum.</summary>
        public bool IsFlags { get; private set; }

        /// <summary>
        /// Whether the numeric setting has a range.
        /// </summary>
        public bool HasRange { get; private set; }
        public double RangeMin { get; private set; }
        public double RangeMax { get; private set; }

        /// <summary>The acceptable values, or null when any value is accepted.</summary>
        public IReadOnlyList<string> AcceptableList { get; private set; }

        /// <summary>Enum member names as the dropdown orders them.</summary>
        public IReadOnlyList<string> EnumNames { get; private set; } = NoNames;

        /// <summary>
        /// hasConverter defaults to true. With false, a list becomes read-only, and an unrecognized
        /// type becomes read-only unless it has codec delegates.
        /// </summary>
        public static SettingShape Of(SettingKind kind, string typeName, bool hasConverter = true)
        {
            return new SettingShape(kind, typeName, hasConverter);
        }

        public static SettingShape Bool()
        {
            return Of(SettingKind.Bool, "System.Boolean");
        }

        public static SettingShape String()
        {
            return Of(SettingKind.String, "System.String");
        }

        public static SettingShape Integer(string typeName)
        {
            return Of(SettingKind.Integer, typeName);
        }

        public static SettingShape Floating(string typeName)
        {
            return Of(SettingKind.Floating, typeName);
        }

        public static SettingShape Enum(string typeName, IEnumerable<string> names, bool flags = false)
        {
            SettingShape shape = Of(SettingKind.Enum, typeName);
            // The names are copied into an array, so later changes to the source do not reach the
            // shape. A null sequence throws here.
            shape.EnumNames = names.ToArray();
            shape.IsFlags = flags;
            return shape;
        }

        /// <summary>
        /// A copy with a numeric range; the minimum may not be above the maximum.
        /// </summary>
        public SettingShape WithRange(double min, double max)
        {
            // Equal bounds are allowed. The throw happens before any copy is made.
            if (min > max)
            {
                throw new ArgumentException("Range minimum is above maximum");
            }

            // Every With method returns a copy and leaves the receiver unchanged, so one shape can
            // be specialized several times.
            SettingShape copy = Copy();
            copy.HasRange = true;
            copy.RangeMin = min;
            copy.RangeMax = max;
            return copy;
        }

        /// <summary>A copy with an acceptable-value list.</summary>
        public SettingShape WithList(IEnumerable<string> values)
        {
            SettingShape copy = Copy();
            copy.AcceptableList = values.ToArray();
            return copy;
        }

        /// <summary>
        /// The short name of the type, for labels and diagnostics.
        /// </summary>
        public string ShortTypeName
        {
            get { return TagObject.ShortTypeName(TypeName); }
        }

        /// <summary>The keycode dropdown's entries.</summary>
        public IReadOnlyList<string> KeyNames { get; private set; } = NoNames;

        public SettingShape WithKeyNames(IEnumerable<string> names)
        {
            SettingShape copy = Copy();
            copy.KeyNames = names.ToArray();
            return copy;
        }

        /// <summary>
        /// Maps a CLR type name to a kind; arrays and generic lists are lists, unknown names are <see cref="SettingKind.Other"/>.
        /// </summary>
        /// <param name="typeName">A CLR type name resolved from a setting descriptor's own value type.</param>
        public static SettingKind KindOf(string typeName)
        {
            string name = typeName ?? "";
            // Arrays are tested first, so an array of any element type, generic ones included, is
            // a list.
            if (name.EndsWith("[]", StringComparison.Ordinal))
            {
                return SettingKind.List;
            }

            // Of the generic types, only the list-like ones are lists.
            int arity = name.IndexOf('`');
            // The text before the backtick is the open generic name, so List, IList and HashSet of
            // anything are lists and Dictionary is Other.
            if (arity >= 0)
            {
                string generic = TagObject.ShortTypeName(name.Substring(0, arity));
                return generic == "List" || generic == "IList" || generic == "HashSet"
                        ? SettingKind.List
                        : SettingKind.Other;
            }

            // Matching is on the short name, so a KeyCode or Color from any namespace maps here.
            // Decimal counts as floating.
            switch (TagObject.ShortTypeName(name))
            {
                case "Boolean": return SettingKind.Bool;
                case "SByte": case "Int16": case "Int32": case "Int64":
                case "Byte": case "UInt16": case "UInt32": case "UInt64": return SettingKind.Integer;
                case "Decimal": case "Single": case "Double": return SettingKind.Floating;
                case "String": return SettingKind.String;
                case "KeyCode": return SettingKind.KeyCode;
                case "KeyboardShortcut": return SettingKind.KeyboardShortcut;
                case "Color": return SettingKind.Color;
                case "Vector2": return SettingKind.Vector2;
                case "Vector3": return SettingKind.Vector3;
                case "Vector4": return SettingKind.Vector4;
                case "Quaternion": return SettingKind.Quaternion;
                default: return SettingKind.Other;
            }
        }

        /// <summary>
        /// Copy must carry every privately set property. One left out would reset to its default on
        /// every With call.
        /// </summary>
        private SettingShape Copy()
        {
            return new SettingShape(Kind, TypeName, HasConverter)
            {
                IsFlags = IsFlags,
                EnumNames = EnumNames,
                HasRange = HasRange,
                RangeMin = RangeMin,
                RangeMax = RangeMax,
                AcceptableList = AcceptableList,
                KeyNames = KeyNames,
            };
        }

        /// <summary>
        /// Shared empty array, so EnumNames and KeyNames are never null by default.
        /// </summary>
        private static readonly string[] NoNames = new string[0];

        public override string ToString()
        {
            return Kind.ToString() + " " + TypeName;
        }
    }
}
