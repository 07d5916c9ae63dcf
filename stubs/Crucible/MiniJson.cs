// Stand-in for Crucible's strict JSON reader (MiniJson.Parse): objects become Dictionary<string, object>,
// arrays List<object>, numbers double, plus string, bool and null. Anything outside RFC 8259 throws FormatException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalraRia.Cyribex.Crucible;

public static class MiniJson
{
    public static object Parse(string json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        int at = 0;
        var value = Value(json, ref at, 0);
        Space(json, ref at);
        if (at != json.Length) throw Error("Unexpected text after the value", at);
        return value;
    }

    private static object Value(string s, ref int at, int depth)
    {
        if (depth > 64) throw Error("Nesting is too deep", at);
        Space(s, ref at);
        if (at >= s.Length) throw Error("Unexpected end", at);
        switch (s[at])
        {
            case '{':
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                at++; Space(s, ref at);
                if (Take(s, ref at, '}')) return map;
                do
                {
                    Space(s, ref at);
                    if (at >= s.Length || s[at] != '"') throw Error("Expected a property name", at);
                    var key = String(s, ref at);
                    Space(s, ref at);
                    if (!Take(s, ref at, ':')) throw Error("Expected ':'", at);
                    if (map.ContainsKey(key)) throw Error("Duplicate property '" + key + "'", at);
                    map[key] = Value(s, ref at, depth + 1);
                    Space(s, ref at);
                } while (Take(s, ref at, ','));
                if (!Take(s, ref at, '}')) throw Error("Expected ',' or '}'", at);
                return map;
            case '[':
                var list = new List<object>();
                at++; Space(s, ref at);
                if (Take(s, ref at, ']')) return list;
                do { list.Add(Value(s, ref at, depth + 1)); Space(s, ref at); } while (Take(s, ref at, ','));
                if (!Take(s, ref at, ']')) throw Error("Expected ',' or ']'", at);
                return list;
            case '"': return String(s, ref at);
            case 't': return Word(s, ref at, "true", true);
            case 'f': return Word(s, ref at, "false", false);
            case 'n': return Word(s, ref at, "null", null);
            default: return Number(s, ref at);
        }
    }

    private static string String(string s, ref int at)
    {
        var text = new StringBuilder();
        at++;
        while (true)
        {
            if (at >= s.Length) throw Error("Unterminated string", at);
            char c = s[at++];
            if (c == '"') return text.ToString();
            if (c < ' ') throw Error("Control character in string", at - 1);
            if (c != '\\') { text.Append(c); continue; }
            if (at >= s.Length) throw Error("Unterminated escape", at);
            char e = s[at++];
            switch (e)
            {
                case '"': case '\\': case '/': text.Append(e); break;
                case 'b': text.Append('\b'); break;
                case 'f': text.Append('\f'); break;
                case 'n': text.Append('\n'); break;
                case 'r': text.Append('\r'); break;
                case 't': text.Append('\t'); break;
                case 'u':
                    if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        throw Error("Invalid \\u escape", at);
                    text.Append((char)code); at += 4; break;
                default: throw Error("Invalid escape", at - 1);
            }
        }
    }

    private static object Number(string s, ref int at)
    {
        int start = at;
        if (at < s.Length && s[at] == '-') at++;
        if (at < s.Length && s[at] == '0') at++;
        else if (at < s.Length && s[at] >= '1' && s[at] <= '9') Digits(s, ref at);
        else throw Error("Unexpected character", start);
        if (at < s.Length && s[at] == '.') { at++; if (Digits(s, ref at) == 0) throw Error("Digits expected", at); }
        if (at < s.Length && (s[at] == 'e' || s[at] == 'E'))
        {
            at++;
            if (at < s.Length && (s[at] == '+' || s[at] == '-')) at++;
            if (Digits(s, ref at) == 0) throw Error("Digits expected", at);
        }
        double value = double.Parse(s.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        if (double.IsInfinity(value)) throw Error("Number out of range", start);
        return value;
    }

    private static int Digits(string s, ref int at) { int start = at; while (at < s.Length && s[at] >= '0' && s[at] <= '9') at++; return at - start; }

    private static object Word(string s, ref int at, string word, object value)
    {
        if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) throw Error("Unexpected character", at);
        at += word.Length;
        return value;
    }

    private static bool Take(string s, ref int at, char c) { if (at < s.Length && s[at] == c) { at++; return true; } return false; }
    private static void Space(string s, ref int at) { while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++; }
    private static FormatException Error(string message, int at) => new FormatException(message + " at character " + at + ".");
}
