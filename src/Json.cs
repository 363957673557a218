/*
 * Reads and writes JSON text so that the results match JavaScript's JSON.parse and JSON.stringify.
 * Parse passes one cursor by ref through ParseValue, ParseString and the small helpers. Each
 * helper skips white space itself and moves the cursor past what it consumes, and any mismatch
 * throws JsonSyntaxException with the cursor position. Objects are built as JObject, which
 * remembers insertion order, so Stringify writes keys back in the order they were read. Stringify
 * walks the same three shapes recursively and widens the pad by indent spaces per level. JsTrim is
 * a separate helper for JavaScript-style trimming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PortableUpdateManager
{
    /// <summary>
    /// Parse throws this for every malformed input, so callers can catch syntax errors apart from
    /// other failures.
    /// </summary>
    internal sealed class JsonSyntaxException : Exception
    {
        public JsonSyntaxException(string message) : base(message) { }
    }

    // ------------------------------------------------------------------
    //  키 순서를 지키는 JSON 객체
    // ------------------------------------------------------------------
    internal sealed class JObject
    {
        /// <summary>
        /// Holds each key once, in the order it was first set. The indexer is the only member that
        /// changes keys and values, and it keeps the two in step.
        /// </summary>
        private readonly List<string> keys = new List<string>();
        /// <summary>
        /// The ordinal comparer keeps keys that differ only by case or culture rules distinct, as
        /// in JavaScript.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// A missing key reads as null. Setting an existing key keeps its place.
        /// </summary>
        public object this[string key]
        {
            get { object v; return values.TryGetValue(key, out v) ? v : null; }
            // When parsed text repeats a key, the later value wins and the key keeps its first
            // position. For example {"a":1,"b":2,"a":3} reads back as a=3 followed by b.
            set { if (!values.ContainsKey(key)) keys.Add(key); values[key] = value; }
        }

        /// <summary>
        /// Exposes the live list, and no member removes a key.
        /// </summary>
        public IEnumerable<string> Keys { get { return keys; } }

        /// <summary>
        /// Returns this so calls can be chained while an object is built.
        /// </summary>
        public JObject Set(string key, object value)
        {
            this[key] = value;
            return this;
        }
    }

    // ------------------------------------------------------------------
    //  JSON 읽기·쓰기 (JavaScript 의 JSON.parse / JSON.stringify 와 같은 결과)
    // ------------------------------------------------------------------
    internal static class Json
    {
        /// <summary>
        /// \G anchors the match at the index given to Match, so it never skips ahead. The grammar
        /// allows no leading plus, no bare fraction such as .5 and no leading zero. So "01" matches
        /// only "0", and Parse then fails on the leftover "1".
        /// </summary>
        private static readonly Regex Number = new Regex(@"\G-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?");

        /// <summary>
        /// Objects become JObject, arrays List&lt;object&gt;, numbers double. Text left after the value
        /// is an error.
        /// </summary>
        public static object Parse(string text)
        {
            // pos is the one cursor shared by every helper below.
            var pos = 0;
            var value = ParseValue(text, ref pos);
            // Trailing white space is allowed, but anything else after the value is rejected.
            SkipSpace(text, ref pos);
            if (pos < text.Length) throw Error(pos);
            return value;
        }

        private static JsonSyntaxException Error(int pos)
        {
            return new JsonSyntaxException("JSON 형식이 올바르지 않습니다 (위치 " + pos + ").");
        }

        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
        }

        /// <summary>
        /// Skips white space first, so callers need not.
        /// </summary>
        private static void Expect(string s, ref int pos, char c)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length || s[pos] != c) throw Error(pos);
            pos++;
        }

        /// <summary>
        /// After a member: true on a comma, false on the closing bracket, an error on anything else.
        /// </summary>
        private static bool More(string s, ref int pos, char close)
        {
            SkipSpace(s, ref pos);
            if (Literal(s, ref pos, ",")) return true;
            // A trailing comma gets past More, but the next ParseString or ParseValue then fails
            // on the closing bracket. That is how {"a":1,} is rejected.
            Expect(s, ref pos, close);
            return false;
        }

        private static bool Literal(string s, ref int pos, string word)
        {
            // Compares only a prefix of word.Length chars. Near the end of s it compares the
            // shorter remainder, so "tru" at the end never matches "true". "trueX" consumes
            // "true", and the caller then fails on "X".
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static object ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (Literal(s, ref pos, "{"))
            {
                var obj = new JObject();
                SkipSpace(s, ref pos);
                // An empty object returns at once, so the loop below can demand a key.
                if (Literal(s, ref pos, "}")) return obj;
                do
                {
                    SkipSpace(s, ref pos);
                    // ParseString itself requires the opening quote, so an unquoted key throws.
                    var key = ParseString(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj[key] = ParseValue(s, ref pos);
                } while (More(s, ref pos, '}'));
                return obj;
            }
            if (Literal(s, ref pos, "["))
            {
                var list = new List<object>();
                SkipSpace(s, ref pos);
                if (Literal(s, ref pos, "]")) return list;
                do list.Add(ParseValue(s, ref pos)); while (More(s, ref pos, ']'));
                return list;
            }
            // Strings are chosen by their first character alone, before literals and numbers are
            // tried.
            if (pos < s.Length && s[pos] == '"') return ParseString(s, ref pos);
            if (Literal(s, ref pos, "true")) return true;
            if (Literal(s, ref pos, "false")) return false;
            if (Literal(s, ref pos, "null")) return null;
            // Falls back to a number. Anything else, including empty text or a lone minus sign,
            // fails here at the current position.
            var m = Number.Match(s, pos);
            if (!m.Success) throw Error(pos);
            pos += m.Length;
            // Every number becomes a double, and InvariantCulture keeps '.' as the decimal point
            // on any machine culture.
            return double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ParseString(string s, ref int pos)
        {
            // The caller must stand on the opening quote.
            if (pos >= s.Length || s[pos] != '"') throw Error(pos);
            var sb = new StringBuilder();
            for (pos++; pos < s.Length; pos++)
            {
                var c = s[pos];
                if (c == '"') { pos++; return sb.ToString(); }
                // Raw characters below U+0020, such as a literal newline, are rejected as
                // JSON.parse rejects them.
                if (c < ' ') throw Error(pos);
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character breaks out of the loop and reaches the error
                // below.
                if (++pos >= s.Length) break;
                // The index of the escape letter picks the character at the same index in the
                // second string. For example, 'n' is at index 5 and gives '\n'.
                var i = "\"\\/bfnrt".IndexOf(s[pos]);
                int code;
                if (i >= 0) sb.Append("\"\\/\b\f\n\r\t"[i]);
                else if (s[pos] == 'u' && pos + 4 < s.Length && int.TryParse(s.Substring(pos + 1, 4),
                             NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    // Skips the four hex digits; the loop increment then steps past the last one.
                    pos += 4;
                }
                else throw Error(pos);
            }
            // Reached when the text ends before the closing quote, with pos equal to s.Length.
            throw Error(pos);
        }

        /// <summary>
        /// Indent 0 writes compact text. Otherwise each member goes on its own line, as
        /// JSON.stringify(value, null, indent) does.
        /// </summary>
        public static string Stringify(object value, int indent)
        {
            // indent counts spaces per level, and the top level starts with an empty pad.
            var sb = new StringBuilder();
            Write(sb, value, indent, "");
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value, int indent, string pad)
        {
            // inner is the pad for this value's members, one level deeper than pad.
            var inner = pad + new string(' ', indent);
            var obj = value as JObject;
            var list = value as List<object>;
            if (value == null) sb.Append("null");
            else if (value is bool) sb.Append((bool)value ? "true" : "false");
            else if (value is string) WriteString(sb, (string)value);
            else if (obj != null || list != null)
            {
                var first = true;
                sb.Append(obj != null ? '{' : '[');
                // Objects iterate their keys in insertion order and lists iterate their items; the
                // cast lets one loop serve both.
                foreach (var item in obj != null ? (IEnumerable<object>)obj.Keys : list)
                {
                    sb.Append(first ? "" : ",");
                    if (indent > 0) sb.Append('\n').Append(inner);
                    if (obj != null)
                    {
                        WriteString(sb, (string)item);
                        sb.Append(indent > 0 ? ": " : ":");
                    }
                    Write(sb, obj != null ? obj[(string)item] : item, indent, inner);
                    first = false;
                }
                // If first is still true there were no members, so empty containers print as {} or
                // [] with no line break, as JSON.stringify prints them.
                if (indent > 0 && !first) sb.Append('\n').Append(pad);
                sb.Append(obj != null ? '}' : ']');
            }
            else sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                var i = "\"\\\b\f\n\r\t".IndexOf(c);
                if (i >= 0) sb.Append('\\').Append("\"\\bfnrt"[i]);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        /// <summary>
        /// Like String.prototype.trim: U+FEFF counts as white space and U+0085 does not.
        /// </summary>
        public static string JsTrim(string s)
        {
            // Moves both ends toward each other. Input that is all white space gives an empty
            // string, because start reaches end first.
            int start = 0, end = s.Length;
            while (start < end && IsJsSpace(s[start])) start++;
            while (end > start && IsJsSpace(s[end - 1])) end--;
            return s.Substring(start, end - start);
        }

        private static bool IsJsSpace(char c)
        {
            // char.IsWhiteSpace already covers tab, line breaks, no-break space and U+2028; the
            // two exceptions bring it in line with JavaScript.
            return c == '\uFEFF' || (char.IsWhiteSpace(c) && c != '\u0085');
        }
    }
}
