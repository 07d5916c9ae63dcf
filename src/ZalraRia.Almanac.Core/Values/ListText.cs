/*
 * Splits text on a separator string into trimmed items, and joins items back with the separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Values
{
    public static class ListText
    {
        /// <summary>
        /// Null or empty text gives no items, and a missing separator gives one trimmed item. Empty
        /// pieces are kept, so "a,,b" split on "," gives three items with an empty middle one.
        /// </summary>
        public static IReadOnlyList<string> Split(string? text, string? separator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Array.Empty<string>();
            }

            if (string.IsNullOrEmpty(separator))
            {
                return new[] { text!.Trim() };
            }

            return text!.Split(new[] { separator! }, StringSplitOptions.None)
                .Select(s => s.Trim())
                .ToArray();
        }

        /// <summary>
        /// A null separator joins the items directly; items are neither trimmed nor escaped.
        /// </summary>
        public static string Join(IEnumerable<string> items, string? separator) =>
            string.Join(separator ?? string.Empty, items);
    }
}
