/*
 * Connects syntax checking and highlighting to the text editor and the table editor. Error formats
 * the first issue found. Options builds editor settings with a highlighter and an optional table
 * button. HasTable tests whether text looks tabular, and OpenTable shows the table editor and
 * converts its rows back to delimited lines. Preferences is shared static state set from outside;
 * while it is null, highlighting counts as on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Almanac.Editors;

namespace ZalraRia.Almanac.Runtime.UI;

internal static class AlmanacSyntax
{
    internal static AlmanacPreferences Preferences;
    /// <summary>
    /// On is read each time the highlighter runs, so changing the preference takes effect without
    /// rebuilding the options.
    /// </summary>
    private static bool On => Preferences?.SyntaxHighlighting.Value ?? true;
    private static string T(string english) => Localization.AlmanacText.T(english);

    internal static string Error(string text, SyntaxKind kind)
    {
        var issue = TextSyntax.Find(text, kind);
        return issue is null ? "" : T("Line") + " " + issue.Line + ": " + T(issue.Message);
    }

    internal static KitTextEditorOptions Options(SyntaxKind kind, KitWindow parent, string title, bool table = false)
    {
        // Plain text gets no highlighter at all; other kinds return null instead of highlighted
        // text while the preference is off.
        var options = new KitTextEditorOptions { Highlight = kind == SyntaxKind.Plain ? (Func<string, string>)null : text => On ? TextSyntax.Highlight(text, kind) : null };
        if (table)
        {
            options.ExtraLabel = T("Table");
            options.Extra = (text, set) =>
            {
                // Lines reports the text's line break so JoinLines can write the rows back with
                // the same one; text that is not a table leaves the button doing nothing.
                var shape = TableText.Detect(TableText.Lines(text, out var lineBreak));
                if (shape is null)
                    return;
                // No list separator, validator or list view is passed here; the edited rows are
                // joined back into text and handed to set.
                OpenTable(parent, title, shape, null, null, rows => set(TableText.JoinLines(rows, lineBreak)), null);
            };
        }
        return options;
    }

    internal static bool HasTable(string text)
    {
        var lines = TableText.Lines(text ?? "", out _);
        // Needs at least two non-empty lines before running detection, so a single line never
        // counts as a table.
        return lines.Count(line => line.Length > 0) >= 2 && TableText.Detect(lines) is not null;
    }

    internal static void OpenTable(KitWindow parent, string title, TableShape shape, string listSeparator, Func<string, string> validate, Action<IReadOnlyList<string>> apply, Action<IReadOnlyList<string>> listView)
    {
        var delimiter = shape.Delimiter;
        // Headings are numbered from 1, for example three columns give "Column 1", "Column 2" and
        // "Column 3".
        var headings = Enumerable.Range(1, shape.Columns).Select(i => T("Column") + " " + i).ToArray();
        KitAlmanacTable.Open(parent, title, headings, shape.Rows,
            value => { var error = TableText.CellError(value, delimiter, listSeparator); return error.Length == 0 ? "" : T(error); },
            cells => validate?.Invoke(TableText.Join(cells, delimiter)) ?? "",
            rows => apply(Rows(rows)), T("Add"), T("Remove"),
            listView is null ? null : T("List view"),
            listView is null ? null : rows => listView(Rows(rows)));
        // Turns each row of cells back into one delimited line, for both apply and the list view.
        IReadOnlyList<string> Rows(IReadOnlyList<string[]> rows) => rows.Select(cells => TableText.Join(cells, delimiter)).ToArray();
    }
}
