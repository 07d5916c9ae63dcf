/*
 * Maps retired plugin IDs to their current ones, so an old and a new ID compare as the same plugin
 * and an old config file name resolves to the new one.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Almanac.Index
{
    public static class LegacyPluginIds
    {
        private static readonly Dictionary<string, string> Renamed = new(StringComparer.Ordinal)
        {
            ["com.zalraria.barter"] = "com.cyribex.barter",
            ["com.zalraria.solstice"] = "com.cyribex.solstice",
        };

        public static IReadOnlyDictionary<string, string> All => Renamed;

        /// <summary>
        /// Null gives ""; IDs not in the table come back unchanged, and matching is exact and
        /// case-sensitive.
        /// </summary>
        public static string Current(string? id) => id is null ? "" : Renamed.TryGetValue(id, out var current) ? current : id;

        public static bool Same(string? a, string? b) => string.Equals(Current(a), Current(b), StringComparison.Ordinal);

        /// <summary>
        /// Only a bare file name without '/' that equals "&lt;old id&gt;.cfg", ignoring case, is
        /// rewritten; anything else is returned as given.
        /// </summary>
        public static string CurrentFile(string? fileKey)
        {
            if (string.IsNullOrEmpty(fileKey) || fileKey!.IndexOf('/') >= 0)
            {
                return fileKey ?? "";
            }

            foreach (var pair in Renamed)
            {
                if (string.Equals(fileKey, pair.Key + ".cfg", StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value + ".cfg";
                }
            }

            return fileKey;
        }
    }
}
