/*
 * Derives a lowercase key from English text. Each run of characters outside a-z and 0-9 becomes a
 * single '_', a leading digit gets a "t_" prefix, and text with no such characters gives "t". For
 * example, "Max. players (per room)" gives "max_players_per_room". Keys longer than 60 characters
 * are cut and end with a hash of the full text.
 */
using System;
using System.Text;

namespace ZalraRia.Almanac.Localization
{
    public static class TextKey
    {
        public const int MaximumLength = 60;
        private const int HashLength = 8;

        public static string For(string english)
        {
            var result = new StringBuilder(english.Length);
            var separator = false;
            foreach (var rawCharacter in english)
            {
                // Lowercasing happens before the range check, so uppercase ASCII letters are kept,
                // while accented and other non-ASCII letters count as separators.
                var character = char.ToLowerInvariant(rawCharacter);
                if ((character is >= 'a' and <= 'z') || (character is >= '0' and <= '9'))
                {
                    // An underscore is written only between two kept runs, so leading and trailing
                    // punctuation never produces one.
                    if (separator && result.Length > 0)
                    {
                        result.Append('_');
                    }

                    result.Append(character);
                    separator = false;
                }
                else
                {
                    separator = true;
                }
            }

            var key = result.Length == 0 ? "t" : result.ToString();
            if (key[0] is >= '0' and <= '9')
            {
                key = "t_" + key;
            }

            if (key.Length > MaximumLength)
            {
                // 60 - 8 - 1 leaves 51 characters before "_" and the hash; a trailing '_' is
                // trimmed, so the result can be shorter than 60. The hash is of the original text,
                // so texts whose keys share the first 51 characters still get different keys.
                var stableBudget = MaximumLength - HashLength - 1;
                var stable = key.Substring(0, stableBudget).TrimEnd('_');
                key = stable + "_" + Fnv(english).ToString("x8");
            }

            return key;
        }

        /// <summary>
        /// 32-bit FNV-1a over UTF-16 code units; the unsigned multiply wraps on overflow in the
        /// default unchecked context.
        /// </summary>
        private static uint Fnv(string value)
        {
            var hash = 2166136261;
            foreach (var character in value)
            {
                hash ^= character;
                hash *= 16777619;
            }

            return hash;
        }
    }
}
