using System;
using System.Collections.Generic;

namespace ZalraRia.Almanac.Attributes
{
    /// <summary>
    /// One tag object of a setting's description, read into plain member values by name.
    /// </summary>
    public sealed class TagObject
    {
        private readonly IReadOnlyDictionary<string, object?> members;

        public TagObject(string typeName, IReadOnlyDictionary<string, object?> members)
        {
            TypeName = typeName ?? "";
            // A null member map becomes empty, so TryGet reports false instead of throwing.
            this.members = members ?? new Dictionary<string, object?>();
        }

        /// <summary>Full CLR type name of the tag.</summary>
        public string TypeName { get; }

        public string ShortName => ShortTypeName(TypeName);

        public bool TryGet(string member, out object? value) => members.TryGetValue(member, out value);

        /// <summary>
        /// The type name without namespace, declaring type or generic arity: "A.B+C`1" is "C".
        /// </summary>
        public static string ShortTypeName(string typeName)
        {
            string name = typeName ?? "";
            int arity = name.IndexOf('`');
            // Cut at the backtick first, so text after it, such as generic arguments with their
            // own dots, cannot move the split point.
            if (arity >= 0) name = name.Substring(0, arity);
            // '.' ends a namespace and '+' a declaring type; the later of the two wins.
            int dot = Math.Max(name.LastIndexOf('.'), name.LastIndexOf('+'));
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }
    }
}
