using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Editors
{
    /// <summary>
    /// What a list's items have in common when read as a table: a delimiter and a shape.
    /// </summary>
    public sealed class TableShape
    {
        internal TableShape(char delimiter, int columns, IReadOnlyList<string[]> rows)
        {
            Delimiter = delimiter;
            Columns = columns;
            Rows = rows;
        }

        /// <summary>The cell separator shared by every item.</summary>
        public char Delimiter { get; }

        /// <summary>The number of cells per item; at least two.</summary>
        public int Columns { get; }

        /// <summary>The items, split into their cells.</summary>
        public IReadOnlyList<string[]> Rows { get; }
    }

    /// <summary>
    /// The table in a list's text: every item splits into the same number of cells on one of a few separators.
    /// </summary>
    public static class TableText
    {
        /// <summary>
        /// Tables of more columns than this are left as text.
        /// </summary>
        public const int MaxColumns = 6;

        /// <summary>
        /// Null when the items are not a table: every non-empty item must split into the same number of cells,
        /// from two to <see cref="MaxColumns"/>, on one candidate delimiter that is not part of the list separator.
        /// </summary>
        /// <param name="listSeparator">The list's own separator, ruled out as the table's delimiter when the two share a character.</param>
        /// <param name="items">The list's items; empty ones are ignored when detecting and become rows of empty cells.</param>
        public static TableShape Detect(IReadOnlyList<string> items, string listSeparator = null)
        {
            // A null item throws here. Empty items are skipped only for detection.
            List<string> rows = items.Where(item => item.Length > 0).ToList();
            // An empty list, or one of only empty items, is never a table.
            if (rows.Count == 0)
            {
                return null;
            }

            // The first candidate that fits wins, so "a|b;c" reads as two pipe-delimited cells.
            foreach (char delimiter in Candidates)
            {
                // A candidate found anywhere in the list separator is skipped, so a ", " separator
                // rules out the comma.
                if (listSeparator != null && listSeparator.IndexOf(delimiter) >= 0)
                {
                    continue;
                }

                // This counts delimiters, one fewer than cells. "a|b|c" gives 2 delimiters and 3
                // cells.
                int columns = Count(rows[0], delimiter);
                // The first item sets the count and every other non-empty item must match it. The
                // limit of 6 cells allows at most 5 delimiters.
                if (columns < 1 || columns + 1 > MaxColumns || rows.Any(item => Count(item, delimiter) != columns))
                {
                    continue;
                }

                // An empty item becomes a row of empty cells.
                List<string[]> split = items
                    .Select(item => item.Length == 0 ? new string[columns + 1].Select(_ => "").ToArray() : item.Split(delimiter))
                    .ToList();
                // Each non-empty item has exactly columns delimiters, so Split yields columns + 1
                // cells for every row.
                return new TableShape(delimiter, columns + 1, split);
            }

            return null;
        }

        /// <summary>
        /// Cells joined by their delimiter; a row of only empty cells is the empty item.
        /// </summary>
        public static string Join(IReadOnlyList<string> cells, char delimiter)
        {
            // This mirrors Detect's empty-row rule, so an empty item round-trips as empty.
            if (cells.All(cell => cell.Length == 0))
            {
                return "";
            }

            return string.Join(delimiter.ToString(), cells);
        }

        /// <summary>The diagnostic for a cell that would make the item ambiguous, or the empty string.</summary>
        public static string CellError(string cell, char delimiter, string listSeparator)
        {
            // The delimiter is tested before the separator and line breaks, so a cell breaking
            // several rules reports this one.
            if (cell.IndexOf(delimiter) >= 0)
            {
                return "A cell cannot contain the column separator";
            }
            if (!string.IsNullOrEmpty(listSeparator) && cell.Contains(listSeparator))
            {
                return "A cell cannot contain the list separator";
            }
            if (cell.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                return "A cell cannot contain a line break";
            }
            return "";
        }

        /// <summary>Splits a file's text into lines, recording its break so a save writes the break it found.</summary>
        public static IReadOnlyList<string> Lines(string text, out string lineBreak)
        {
            // Any CRLF makes CRLF the break for the whole file. A lone LF elsewhere then stays
            // inside its line.
            lineBreak = text.Contains("\r\n") ? "\r\n" : "\n";
            // A trailing break yields a final empty line, which JoinLines writes back as the
            // trailing break.
            return text.Split(new[] { lineBreak }, StringSplitOptions.None);
        }

        /// <summary>Lines joined back into text.</summary>
        public static string JoinLines(IEnumerable<string> rows, string lineBreak)
        {
            return string.Join(lineBreak, rows);
        }

        private static int Count(string text, char c)
        {
            int n = 0;
            foreach (char d in text)
            {
                if (d == c)
                {
                    n++;
                }
            }
            return n;
        }

        // Tried in this order.
        private static readonly char[] Candidates = { '|', ';', ':', '=', ',', '\t' };
    }
}
