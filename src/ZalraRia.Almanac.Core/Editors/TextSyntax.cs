/*
 * Classifies a text document as JSON, YAML, cfg or plain, renders it with rich-text colour tags,
 * and finds its first syntax mistake. Detect picks the kind from the file extension, then from the
 * content; Highlight and Find both take that kind and dispatch to per-syntax routines.
 * Highlighting works line by line for cfg and YAML and token by token for JSON, and every literal
 * '<' is escaped so document text cannot open a tag. The checkers report a mistake by throwing the
 * private Failure exception from any depth, and Find turns the first one into a SyntaxIssue; cfg
 * and plain text are never checked.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalraRia.Almanac.Editors
{
    /// <summary>
    /// A real mistake in a text document, at a line to jump to.
    /// </summary>
    public sealed class SyntaxIssue
    {
        /// <summary>
        /// The checkers count rows from 0 and add one before constructing this, so Line arrives
        /// 1-based.
        /// </summary>
        public SyntaxIssue(int line, string message)
        {
            Line = line;
            Message = message;
        }

        /// <summary>The line the mistake is on, 1-based.</summary>
        public int Line { get; }

        public string Message { get; }

        public override string ToString()
        {
            return "Line " + Line + ": " + Message;
        }

        /// <summary>
        /// Carries an issue out of any depth of the checkers' recursion; Find catches it, so
        /// checking stops at the first mistake found.
        /// </summary>
        internal sealed class Failure : Exception
        {
            public Failure(SyntaxIssue issue)
            {
                Issue = issue;
            }

            public SyntaxIssue Issue { get; }
        }
    }

    /// <summary>
    /// Recognizes, highlights and checks JSON, YAML and cfg text.
    /// </summary>
    public static class TextSyntax
    {
        /// <summary>
        /// Written verbatim into the color tags Paint emits; NumberColor also covers true, false,
        /// null and bare JSON words, and SectionColor also covers YAML anchors and aliases.
        /// </summary>
        public const string KeyColor = "#E8C27A";
        public const string SectionColor = "#F0A050";
        public const string StringColor = "#B8D88A";
        public const string NumberColor = "#8EC4E8";
        public const string CommentColor = "#8A8070";
        public const string MarkColor = "#C8B89A";

        /// <summary>Text longer than this is shown without highlighting.</summary>
        public const int HighlightLimit = 60000;

        /// <summary>The syntax of a file, by its extension first and its content second.</summary>
        public static SyntaxKind Detect(string fileName, string text)
        {
            // Lowercased so ".JSON" matches too; the extension beats the content, so a ".cfg" file
            // holding JSON is still treated as cfg.
            string name = (fileName ?? "").ToLowerInvariant();
            if (name.EndsWith(".json"))
            {
                return SyntaxKind.Json;
            }
            if (name.EndsWith(".yml") || name.EndsWith(".yaml"))
            {
                return SyntaxKind.Yaml;
            }
            if (name.EndsWith(".cfg"))
            {
                return SyntaxKind.Cfg;
            }

            // The whole trimmed text must open and close with a matching pair: "{}" qualifies, a
            // lone "{" fails the length test, and "[...}" is not a pair.
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length >= 2)
            {
                if ((trimmed[0] == '{' && trimmed[trimmed.Length - 1] == '}') || (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']'))
                {
                    return SyntaxKind.Json;
                }
            }

            // YAML is guessed only for multi-line text, and one line that is a list item, a
            // document marker or a key is enough; "title: x\nmore" is YAML through its first line.
            // Cfg is never chosen from content.
            if (trimmed.IndexOf('\n') >= 0)
            {
                foreach (string raw in trimmed.Split('\n'))
                {
                    string line = raw.TrimStart();
                    if (line.StartsWith("- ") || line == "-" || line == "---" || YamlKeyEnd(line) > 0)
                    {
                        return SyntaxKind.Yaml;
                    }
                }
            }

            return SyntaxKind.Plain;
        }

        /// <summary>The text with colour tags for its syntax.</summary>
        public static string Highlight(string text, SyntaxKind kind)
        {
            if (text == null)
            {
                text = "";
            }
            // Plain text and text over HighlightLimit still pass through Escape, so a stray '<'
            // stays literal.
            if (kind == SyntaxKind.Plain || text.Length > HighlightLimit)
            {
                return Escape(text);
            }

            StringBuilder builder = new StringBuilder(text.Length * 2);
            if (kind == SyntaxKind.Json)
            {
                Json(text, builder);
                return builder.ToString();
            }

            // Running while start <= text.Length also handles the empty line after a final '\n',
            // and a '\n' is appended only between lines, so the output has as many lines as the
            // input; any '\r' stays inside its line.
            int start = 0;
            while (start <= text.Length)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0)
                {
                    end = text.Length;
                }

                string line = text.Substring(start, end - start);
                // Every kind other than Plain, Json and Cfg reaching this point is drawn as YAML.
                if (kind == SyntaxKind.Cfg)
                {
                    CfgLine(line, builder);
                }
                else
                {
                    YamlLine(line, builder);
                }

                if (end < text.Length)
                {
                    builder.Append('\n');
                }
                start = end + 1;
            }
            return builder.ToString();
        }

        /// <summary>The first mistake in the text, or null when there is none.</summary>
        public static SyntaxIssue Find(string text, SyntaxKind kind)
        {
            if (text == null)
            {
                text = "";
            }

            // Only JSON and YAML have checkers; any other kind returns null whatever its content.
            try
            {
                if (kind == SyntaxKind.Json)
                {
                    JsonCheck.Run(text);
                }
                else if (kind == SyntaxKind.Yaml)
                {
                    YamlCheck(text);
                }
                return null;
            }
            catch (SyntaxIssue.Failure failure)
            {
                return failure.Issue;
            }
        }

        /// <summary>The first mistake as text, or the empty string.</summary>
        public static string Check(string text, SyntaxKind kind)
        {
            return Find(text, kind)?.ToString() ?? "";
        }

        /// <summary>The text with every tag opener made literal.</summary>
        public static string Escape(string text)
        {
            // Each '<' becomes a '<' wrapped in a noparse tag, so the renderer prints it rather
            // than reading a tag; text without '<' comes back as it was.
            if (text.IndexOf('<') >= 0)
            {
                return text.Replace("<", "<noparse><</noparse>");
            }
            return text;
        }

        private static void Paint(StringBuilder builder, string color, string text)
        {
            // Empty segments add nothing, so no empty colour tags appear, for example when a YAML
            // line has no comment tail.
            if (text.Length == 0)
            {
                return;
            }
            builder.Append("<color=").Append(color).Append('>').Append(Escape(text)).Append("</color>");
        }

        private static void Value(StringBuilder builder, string value)
        {
            // Only the trimmed core is coloured and the surrounding whitespace is copied as is; "
            // 42 " becomes a space, 42 in NumberColor, then a space.
            string core = value.Trim();
            if (core.Length == 0)
            {
                builder.Append(Escape(value));
                return;
            }

            // core[0] is not whitespace and everything before the core is, so its first occurrence
            // in value is exactly where the core begins.
            int start = value.IndexOf(core[0]);
            builder.Append(value, 0, start);
            Paint(builder, Scalar(core), core);
            builder.Append(value, start + core.Length, value.Length - start - core.Length);
        }

        private static string Scalar(string core)
        {
            // A leading quote marks a string even when the closing quote is missing.
            if (core.Length > 0 && (core[0] == '"' || core[0] == '\''))
            {
                return StringColor;
            }

            // YAML-style literals and anything double.TryParse reads in invariant culture take
            // NumberColor: "1e3", "-0.5" and "~" do, "yes" and "1,000" do not.
            string lower = core.ToLowerInvariant();
            if (lower == "true" || lower == "false" || lower == "null" || lower == "~"
                || double.TryParse(core, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                return NumberColor;
            }
            return StringColor;
        }

        private static void CfgLine(string line, StringBuilder builder)
        {
            string trimmed = line.TrimStart();
            // A '#' or ';' after the indentation makes the whole line a comment, indentation
            // included; a ';' later in the line is not treated as one.
            if (trimmed.StartsWith("#") || trimmed.StartsWith(";"))
            {
                Paint(builder, CommentColor, line);
                return;
            }
            if (trimmed.StartsWith("[") && trimmed.TrimEnd().EndsWith("]"))
            {
                Paint(builder, SectionColor, line);
                return;
            }

            // The first '=' splits key from value, so "a=b=c" has key "a" and value "b=c"; a line
            // without '=' is written unstyled.
            int equals = line.IndexOf('=');
            if (equals < 0)
            {
                builder.Append(Escape(line));
                return;
            }

            // The key keeps its spacing: "name = x" paints "name " as the key and " x" goes
            // through Value.
            Paint(builder, KeyColor, line.Substring(0, equals));
            Paint(builder, MarkColor, "=");
            Value(builder, line.Substring(equals + 1));
        }

        /// <summary>The index of the colon that ends a YAML key, or -1 when the line has no key.</summary>
        private static int YamlKeyEnd(string line)
        {
            int index = 0;
            // A quoted key must close on its own line and be followed at once by a colon and then
            // a space or the line end; escapes are not recognised, so the first matching quote
            // closes it.
            if (line.Length > 0 && (line[0] == '"' || line[0] == '\''))
            {
                int close = line.IndexOf(line[0], 1);
                if (close < 0)
                {
                    return -1;
                }

                index = close + 1;
                if (index >= line.Length || line[index] != ':' || (index + 1 != line.Length && line[index + 1] != ' '))
                {
                    return -1;
                }
                return index;
            }

            for (; index < line.Length; index++)
            {
                char c = line[index];
                if (c == '#' || c == '"' || c == '\'' || c == '{' || c == '[')
                {
                    return -1;
                }
                if (c == ':' && (index + 1 == line.Length || line[index + 1] == ' '))
                {
                    // An index of 0 would be an empty key such as ": x", so it reports no key;
                    // callers can test keyEnd > 0.
                    return index > 0 ? index : -1;
                }
            }
            return -1;
        }

        private static int CommentStart(string line)
        {
            // Holds the open quote character, so a '#' inside "..." or '...' is not a comment.
            char quote = '\0';
            for (int index = 0; index < line.Length; index++)
            {
                char c = line[index];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '#')
                {
                    // A '#' starts a comment only at the line start or after a space or tab: "a: b
                    // # note" gives 5, "a#b" gives -1.
                    if (index == 0 || line[index - 1] == ' ' || line[index - 1] == '\t')
                    {
                        return index;
                    }
                }
            }
            return -1;
        }

        private static void YamlLine(string line, StringBuilder builder)
        {
            // The comment tail is split off first, so keys and values are sought only in the body,
            // and the tail is painted whole at the end.
            int comment = CommentStart(line);
            string body = comment >= 0 ? line.Substring(0, comment) : line;
            string tail = comment >= 0 ? line.Substring(comment) : "";

            // Only spaces count as indentation and are copied uncoloured; a leading tab stays part
            // of the content.
            int indent = 0;
            while (indent < body.Length && body[indent] == ' ')
            {
                indent++;
            }
            builder.Append(body, 0, indent);

            string rest = body.Substring(indent);
            if (rest.TrimEnd() == "---" || rest.TrimEnd() == "...")
            {
                Paint(builder, MarkColor, rest);
                Paint(builder, CommentColor, tail);
                return;
            }

            // Each leading "- " is painted as a mark and the spaces after it are kept, so a nested
            // "- - x" gives two marks before x.
            while (rest.StartsWith("- ") || rest == "-")
            {
                Paint(builder, MarkColor, "-");
                int spaces = 1;
                while (spaces < rest.Length && rest[spaces] == ' ')
                {
                    spaces++;
                }
                // Copies the spaces after the dash: for "-  x", spaces reaches 3, two spaces are
                // copied and rest becomes "x".
                builder.Append(rest, 1, spaces - 1);
                rest = rest.Substring(spaces);
            }

            int keyEnd = YamlKeyEnd(rest);
            if (keyEnd > 0)
            {
                Paint(builder, KeyColor, rest.Substring(0, keyEnd));
                Paint(builder, MarkColor, ":");
                rest = rest.Substring(keyEnd + 1);
            }

            // An anchor or alias takes SectionColor for the rest of the body, including any text
            // after it.
            if (rest.TrimStart().StartsWith("&") || rest.TrimStart().StartsWith("*"))
            {
                Paint(builder, SectionColor, rest);
            }
            else
            {
                Value(builder, rest);
            }
            Paint(builder, CommentColor, tail);
        }

        /// <summary>
        /// A single tokenising pass that validates nothing, so malformed JSON is still coloured
        /// token by token.
        /// </summary>
        private static void Json(string text, StringBuilder builder)
        {
            int index = 0;
            while (index < text.Length)
            {
                char c = text[index];
                if (c == '"')
                {
                    int end = index + 1;
                    // A string runs to its closing quote or to the line end, whichever comes
                    // first; a backslash skips the next character, so \" does not close it.
                    while (end < text.Length && text[end] != '"' && text[end] != '\n')
                    {
                        end += text[end] == '\\' ? 2 : 1;
                    }
                    // end + 1 takes in the closing quote; the Min covers a string left open at the
                    // text end or a backslash step that overshoots it.
                    end = Math.Min(end + 1, text.Length);

                    // Looking past spaces and tabs for ':' decides key or value, so in "\"id\" :
                    // 1" the quoted id takes KeyColor.
                    int next = end;
                    while (next < text.Length && (text[next] == ' ' || text[next] == '\t'))
                    {
                        next++;
                    }

                    Paint(builder, next < text.Length && text[next] == ':' ? KeyColor : StringColor, text.Substring(index, end - index));
                    index = end;
                }
                else if (c == '-' || char.IsDigit(c) || char.IsLetter(c))
                {
                    // Numbers and bare words share NumberColor, and the run also takes '.', '-'
                    // and '+', so "1.5e+3" is one token.
                    int end = index;
                    while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '.' || text[end] == '-' || text[end] == '+'))
                    {
                        end++;
                    }
                    Paint(builder, NumberColor, text.Substring(index, end - index));
                    index = end;
                }
                else if (c == '{' || c == '}' || c == '[' || c == ']' || c == ':' || c == ',')
                {
                    Paint(builder, MarkColor, c.ToString());
                    index++;
                }
                else
                {
                    // Whitespace and other characters pass through; '<' gets the same noparse
                    // wrapping as Escape gives it.
                    builder.Append(c == '<' ? "<noparse><</noparse>" : c.ToString());
                    index++;
                }
            }
        }

        /// <summary>
        /// A light YAML check that finds only tabs in indentation, unbalanced flow brackets and
        /// unclosed quotes. Line always throws, so the only value returned is the empty string and
        /// every problem leaves as an exception.
        /// </summary>
        private static string YamlCheck(string text)
        {
            string[] lines = text.Split('\n');
            // depth counts open '[' and '{'; opened is the row of the outermost one still open.
            int depth = 0;
            int opened = 0;
            // A quoted scalar may go on over the next lines; a block scalar (| or >) holds the more indented lines below it.
            char quote = '\0';
            // quoted is the row where the open quote began, for its message; block is the header's
            // indent, or -1 outside a block scalar.
            int quoted = 0;
            int block = -1;
            for (int row = 0; row < lines.Length; row++)
            {
                // Dropping '\r' makes CRLF text check the same as LF text.
                string line = lines[row].TrimEnd('\r');

                int start = 0;
                // A tab in leading whitespace fails at once, even on a line inside a block scalar
                // or an open quote, since this scan runs before those are skipped.
                for (; start < line.Length && (line[start] == ' ' || line[start] == '\t'); start++)
                {
                    if (line[start] == '\t')
                    {
                        return Line(row, "Tab used for indentation; use spaces");
                    }
                }

                // A blank line, or one indented deeper than the block's header, belongs to the
                // block scalar and is not scanned: after "text: |" at indent 0, "  a [b" is
                // skipped, and the next line at indent 0 ends the block.
                if (quote == '\0' && block >= 0 && (start == line.Length || start > block))
                {
                    continue;
                }
                block = -1;
                int end = line.Length;
                for (int index = start; index < line.Length; index++)
                {
                    char c = line[index];
                    // Inside single quotes, a doubled '' is an escaped quote and does not close
                    // it.
                    if (quote == '\'')
                    {
                        if (c == '\'')
                        {
                            if (index + 1 < line.Length && line[index + 1] == '\'')
                            {
                                index++;
                            }
                            else
                            {
                                quote = '\0';
                            }
                        }
                    }
                    else if (quote == '"')
                    {
                        // Inside double quotes, a backslash skips the next character, so \" stays
                        // in the string.
                        if (c == '\\')
                        {
                            index++;
                        }
                        else if (c == '"')
                        {
                            quote = '\0';
                        }
                    }
                    else
                    {
                        // Outside quotes, a '#' at the content start or after a space ends the
                        // scan, so brackets in a comment are not counted.
                        if (c == '#' && (index == start || line[index - 1] == ' '))
                        {
                            end = index;
                            break;
                        }
                        // A quote opens only at the content start or after a space, colon, dash,
                        // bracket, brace or comma, so the apostrophe in "don't" is not a quote.
                        if ((c == '"' || c == '\'') && (index == start || " :-[{,".IndexOf(line[index - 1]) >= 0))
                        {
                            quote = c;
                            quoted = row;
                            continue;
                        }
                        if (c == '[' || c == '{')
                        {
                            // Only the outermost bracket's row is kept, so an unclosed nest is
                            // reported where it began.
                            if (depth == 0)
                            {
                                opened = row;
                            }
                            depth++;
                        }
                        else if (c == ']' || c == '}')
                        {
                            // A close with nothing open fails at once on its own row.
                            if (--depth < 0)
                            {
                                return Line(row, "Closing bracket without an opening one");
                            }
                        }
                    }
                }

                // head is the uncommented content without trailing chomping and indentation
                // indicators, so "text: |-" and "text: >2" both end in the block marker, which
                // must stand alone or after a space; "a: x|" opens no block.
                string head = line.Substring(start, end - start).TrimEnd().TrimEnd("+-0123456789".ToCharArray());
                if (quote == '\0' && head.Length > 0 && (head[head.Length - 1] == '|' || head[head.Length - 1] == '>') && (head.Length == 1 || head[head.Length - 2] == ' '))
                {
                    block = start;
                }
            }

            // An open quote wins over brackets and is reported at the row where it began.
            if (quote != '\0')
            {
                return Line(quoted, "Unclosed quote");
            }
            // A negative depth has already failed, so this is the balanced case.
            if (depth <= 0)
            {
                return "";
            }
            return Line(opened, "Unclosed bracket");
        }

        /// <summary>
        /// Turns a 0-based row into the 1-based SyntaxIssue line and always throws; the string
        /// return type only lets callers write "return Line(...)".
        /// </summary>
        private static string Line(int index, string message)
        {
            throw new SyntaxIssue.Failure(new SyntaxIssue(index + 1, message));
        }

        /// <summary>
        /// A recursive-descent JSON validator sharing one advancing position: each routine starts
        /// on its token and leaves position just past it. Fail never returns, so code after a Fail
        /// call runs only for valid input.
        /// </summary>
        private sealed class JsonCheck
        {
            private readonly string text;
            private int position;

            private JsonCheck(string text)
            {
                this.text = text;
            }

            public static void Run(string text)
            {
                JsonCheck check = new JsonCheck(text);
                check.Space();
                check.Value(0);
                check.Space();
                if (check.position < text.Length)
                {
                    check.Fail("Unexpected text after the end");
                }
            }

            private void Fail(string message)
            {
                // The line is the count of newlines before position, 0-based here and made 1-based
                // by Line.
                int line = 0;
                for (int index = 0; index < Math.Min(position, text.Length); index++)
                {
                    if (text[index] == '\n')
                    {
                        line++;
                    }
                }
                Line(line, message);
            }

            private void Space()
            {
                // Only space, tab, CR and LF count as whitespace.
                while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n'))
                {
                    position++;
                }
            }

            private void Value(int depth)
            {
                // Values inside 257 nested containers arrive with depth 257 and fail, which bounds
                // the recursion.
                if (depth > 256)
                {
                    Fail("Nested too deeply");
                }
                if (position >= text.Length)
                {
                    Fail("Value expected");
                }

                char c = text[position];
                if (c == '{')
                {
                    Container('}', depth, true);
                    return;
                }
                if (c == '[')
                {
                    Container(']', depth, false);
                    return;
                }
                if (c == '"')
                {
                    String();
                    return;
                }
                if (c == '-' || char.IsDigit(c))
                {
                    Number();
                    return;
                }
                // Word advances only on a full match; "trueX" matches "true" and then fails on the
                // leftover X in the caller, while "nul" fails here.
                if (!Word("true") && !Word("false") && !Word("null"))
                {
                    Fail("Unexpected character");
                }
            }

            private void Container(char close, int depth, bool members)
            {
                // Steps over the opener; a close right after it is an empty object or array.
                position++;
                Space();
                if (position < text.Length && text[position] == close)
                {
                    position++;
                    return;
                }

                while (true)
                {
                    // Objects need a quoted key and a colon before each value; arrays go straight
                    // to the value.
                    if (members)
                    {
                        if (position >= text.Length || text[position] != '"')
                        {
                            Fail("Quoted key expected");
                        }
                        String();
                        Space();
                        if (position >= text.Length || text[position] != ':')
                        {
                            Fail("Colon expected after the key");
                        }
                        position++;
                        Space();
                    }

                    Value(depth + 1);
                    Space();
                    // After a comma another element is required, so "[1,]" fails at ']' with
                    // "Unexpected character".
                    if (position < text.Length && text[position] == ',')
                    {
                        position++;
                        Space();
                    }
                    else
                    {
                        if (position < text.Length && text[position] == close)
                        {
                            position++;
                            return;
                        }
                        Fail("Comma or closing bracket expected");
                    }
                }
            }

            private void String()
            {
                position++;
                while (position < text.Length)
                {
                    char c = text[position++];
                    if (c == '"')
                    {
                        return;
                    }
                    if (c == '\n')
                    {
                        // Stepping back keeps position before the newline, so Fail reports the
                        // string's own line rather than the next.
                        position--;
                        Fail("Unclosed string");
                    }
                    if (c == '\\')
                    {
                        // A backslash as the last character leaves the loop and reports the string
                        // as unclosed.
                        if (position >= text.Length)
                        {
                            break;
                        }

                        char escaped = text[position++];
                        if (escaped == 'u')
                        {
                            for (int digit = 0; digit < 4; digit++, position++)
                            {
                                if (position >= text.Length || !Uri.IsHexDigit(text[position]))
                                {
                                    Fail("Invalid escape");
                                }
                            }
                        }
                        else if ("\"\\/bfnrt".IndexOf(escaped) < 0)
                        {
                            Fail("Invalid escape");
                        }
                    }
                }
                Fail("Unclosed string");
            }

            private void Number()
            {
                int start = position;
                if (text[position] == '-')
                {
                    position++;
                }

                // A leading '0' is taken alone, so in "01" the 1 is left over and fails in the
                // caller as unexpected text.
                if (position < text.Length && text[position] == '0')
                {
                    position++;
                }
                else if (position < text.Length && char.IsDigit(text[position]))
                {
                    while (position < text.Length && char.IsDigit(text[position]))
                    {
                        position++;
                    }
                }
                else
                {
                    Fail("Invalid number");
                }

                // A fraction needs a digit after '.', so "1." fails; an exponent may take a sign
                // but needs a digit, so "1e+" fails.
                if (position < text.Length && text[position] == '.')
                {
                    position++;
                    if (position >= text.Length || !char.IsDigit(text[position]))
                    {
                        Fail("Invalid number");
                    }
                    while (position < text.Length && char.IsDigit(text[position]))
                    {
                        position++;
                    }
                }

                if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
                {
                    position++;
                    if (position < text.Length && (text[position] == '+' || text[position] == '-'))
                    {
                        position++;
                    }
                    if (position >= text.Length || !char.IsDigit(text[position]))
                    {
                        Fail("Invalid number");
                    }
                    while (position < text.Length && char.IsDigit(text[position]))
                    {
                        position++;
                    }
                }

                if (position == start)
                {
                    Fail("Invalid number");
                }
            }

            private bool Word(string word)
            {
                // Compares at most word.Length characters at position; a shorter remainder of text
                // never matches.
                if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0)
                {
                    return false;
                }
                position += word.Length;
                return true;
            }
        }
    }
}
