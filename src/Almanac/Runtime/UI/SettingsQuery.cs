/*
 * Parses a search string once into folded required and excluded words, then tests texts against
 * them. Matches folds the tested text the same way as the words, so both sides compare in one
 * form.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalraRia.Almanac.Runtime.UI;

// Search query: bare words are required, -word excludes, "quoted text"
// keeps spaces. Matching is accent- and case-insensitive.
internal sealed class SettingsQuery
{
    private readonly System.Collections.Generic.List<string> required = new();
    private readonly System.Collections.Generic.List<string> excluded = new();

    internal bool Empty => required.Count + excluded.Count == 0;

    internal SettingsQuery(string text)
    {
        var token = new StringBuilder();
        var quoted = false;
        var source = text ?? "";
        for (var index = 0; index < source.Length; index++)
        {
            var c = source[index];
            // Quote characters toggle quoted mode and are dropped, so an unclosed quote keeps the
            // rest of the input as one token.
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted) { Finish(token); continue; }
            token.Append(c);
        }

        // Flushes the last token, which has no trailing whitespace to end it.
        Finish(token);
    }

    internal bool Matches(string text)
    {
        text = Fold(text);
        foreach (var word in required)
        {
            // Ordinal substring test on folded text, so a query with no words matches any text.
            if (!text.Contains(word)) return false;
        }

        foreach (var word in excluded)
        {
            if (text.Contains(word)) return false;
        }

        return true;
    }

    // Strips combining marks and lowercases, so "Café" finds "cafe".
    private static string Fold(string text)
    {
        var builder = new StringBuilder();
        var normalized = (text ?? "").Normalize(NormalizationForm.FormD);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private void Finish(StringBuilder token)
    {
        var word = token.ToString();
        token.Clear();
        var minus = word.StartsWith("-");
        // Only one leading minus is removed, so "--x" excludes "-x".
        if (minus) word = word.Substring(1);
        word = Fold(word);
        // A lone "-" or an empty token from repeated spaces folds to empty and is dropped.
        if (word.Length > 0) (minus ? excluded : required).Add(word);
    }
}
