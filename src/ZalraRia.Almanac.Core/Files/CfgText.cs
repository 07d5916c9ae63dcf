/*
 * Converts settings to and from an INI-like text of "[Section]" headers, "Key = Value" rows and "#
 * " note lines, and works out which edited values differ from the originals. The usual path is
 * Render on the original rows, free text editing, Parse on the result, then Plan against the same
 * original rows. Parse and Plan both collect every error instead of stopping at the first one, so
 * a CfgPlan can report all problems together. Parse never sets Note, so notes written by Render
 * are lost on a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Almanac.Files
{
    /// <summary>
    /// One setting as text; Note, if any, is written by Render as comment lines above the row.
    /// </summary>
    public sealed class CfgRow
    {
        public CfgRow(string section, string key, string value, string? note = null)
        {
            Section = section;
            Key = key;
            Value = value;
            Note = note;
        }

        public string Section { get; }
        public string Key { get; }
        public string Value { get; }
        public string? Note { get; }
    }

    public sealed class CfgParse
    {
        internal CfgParse(IReadOnlyList<CfgRow> values, IReadOnlyList<string> errors)
        {
            Values = values;
            Errors = errors;
        }

        public IReadOnlyList<CfgRow> Values { get; }
        public IReadOnlyList<string> Errors { get; }
    }

    public sealed class CfgChange
    {
        internal CfgChange(string section, string key, string before, string value)
        {
            Section = section;
            Key = key;
            Before = before;
            Value = value;
        }

        public string Section { get; }
        public string Key { get; }
        public string Before { get; }
        public string Value { get; }
    }

    public sealed class CfgPlan
    {
        internal CfgPlan(IReadOnlyList<CfgChange> changes, IReadOnlyList<string> errors)
        {
            Changes = changes;
            Errors = errors;
        }

        public IReadOnlyList<CfgChange> Changes { get; }
        public IReadOnlyList<string> Errors { get; }
        /// <summary>
        /// False when there is any error, including parse errors carried into the plan, or when no
        /// value actually changed.
        /// </summary>
        public bool CanApply => Errors.Count == 0 && Changes.Count > 0;
    }

    public static class CfgText
    {
        public static string Render(IEnumerable<CfgRow> rows)
        {
            var output = new StringBuilder();
            var first = true;
            // GroupBy yields sections in order of first appearance, so rows of one section that
            // are not adjacent still end up under a single header.
            foreach (var section in rows.GroupBy(row => row.Section, StringComparer.Ordinal))
            {
                // A blank line separates sections; no blank line is written before the first
                // header.
                if (!first)
                {
                    output.Append('\n');
                }

                first = false;
                output.Append('[').Append(section.Key).Append("]\n");
                foreach (var row in section)
                {
                    if (!string.IsNullOrEmpty(row.Note))
                    {
                        // A multi-line note becomes one "# " line per part, with any trailing '\r'
                        // removed so CRLF notes do not leave stray carriage returns.
                        foreach (var note in row.Note.Split('\n'))
                        {
                            output.Append("# ").Append(note.TrimEnd('\r')).Append('\n');
                        }
                    }

                    output.Append(row.Key).Append(" = ").Append(row.Value).Append('\n');
                }
            }

            return output.ToString();
        }

        public static CfgParse Parse(string? text)
        {
            var values = new List<CfgRow>();
            var errors = new List<string>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            string? section = null;

            // CRLF is turned into LF before splitting, and the zero-based index gives one-based
            // line numbers in error messages. Null text becomes one empty line and yields no rows
            // and no errors.
            foreach (var (raw, index) in (text ?? "").Replace("\r\n", "\n").Split('\n').Select((value, index) => (value, index)))
            {
                var line = raw.Trim();
                var prefix = "Line " + (index + 1) + ": ";
                // Only lines that begin with '#' after trimming are comments; a '#' later in a
                // line stays part of the value.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // "[ Foo ]" gives section "Foo"; "[]" gives an empty but non-null section, so
                // settings after it are accepted.
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                // The split is at the first '=', so a value may contain '='. For example, "A =
                // b=c" gives key "A" and value "b=c".
                var separator = line.IndexOf('=');
                if (separator < 0)
                {
                    errors.Add(prefix + "expected Key = Value.");
                    continue;
                }

                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                if (key.Length == 0)
                {
                    errors.Add(prefix + "missing key.");
                }
                else if (section is null)
                {
                    errors.Add(prefix + "setting outside a [Section].");
                }
                else if (!keys.Add(section + "\n" + key))
                {
                    errors.Add(prefix + "duplicate setting " + section + " / " + key + ".");
                }
                else
                {
                    values.Add(new CfgRow(section, key, value));
                }
            }

            return new CfgParse(values.AsReadOnly(), errors.AsReadOnly());
        }

        /// <summary>
        /// Settings are matched by exact section and key. Edited rows that are not in the original
        /// are errors, while original settings left out of the edit count as unchanged, never as
        /// deleted. If the original list repeats a setting, its last row is the one compared.
        /// </summary>
        public static CfgPlan Plan(IEnumerable<CfgRow> original, CfgParse edited)
        {
            var current = new Dictionary<string, CfgRow>(StringComparer.Ordinal);
            foreach (var row in original)
            {
                current[row.Section + "\n" + row.Key] = row;
            }

            // Parse errors come first, so they appear before any unknown-setting errors.
            var errors = new List<string>(edited.Errors);
            var changes = new List<CfgChange>();
            foreach (var row in edited.Values)
            {
                if (!current.TryGetValue(row.Section + "\n" + row.Key, out var before))
                {
                    errors.Add("Unknown setting " + row.Section + " / " + row.Key + "; " +
                        "only listed settings can be edited.");
                    continue;
                }

                // Values compare ordinally, so a change in case alone counts as a change.
                if (!string.Equals(before.Value, row.Value, StringComparison.Ordinal))
                {
                    changes.Add(new CfgChange(row.Section, row.Key, before.Value, row.Value));
                }
            }

            return new CfgPlan(changes.AsReadOnly(), errors.AsReadOnly());
        }
    }
}
