/*
 * Parses just the top level of a JSON object or array into the raw text slice of each member or
 * element, and leaves nested values unread. Text and TryLong then turn one scalar slice into a
 * string or a whole number. Members and Elements share one cursor walk: Skip passes whitespace,
 * Str and Value step an index past one token, and AtEnd rejects any trailing text. Malformed input
 * is reported by returning null or false.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalrotro.Presentation.Runtime
{
    public static class MiniJson
    {
        /// <summary>
        /// Keys keep any escapes as written, because Str returns them undecoded. Each value is its
        /// exact source slice, so a string value keeps its quotes. A repeated key keeps its last
        /// value.
        /// </summary>
        public static Dictionary<string, string> Members(string json)
        {
            if (json == null) return null;
            int i = 0;
            Skip(json, ref i);
            if (i >= json.Length || json[i++] != '{') return null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            Skip(json, ref i);
            // An empty object is settled before the loop, because the loop always expects a key:
            // {} gives an empty map.
            if (i < json.Length && json[i] == '}')
                return AtEnd(json, i + 1) ? map : null;
            for (;;)
            {
                Skip(json, ref i);
                string key = Str(json, ref i);
                if (key == null) return null;
                Skip(json, ref i);
                if (i >= json.Length || json[i++] != ':') return null;
                Skip(json, ref i);
                int start = i;
                if (!Value(json, ref i)) return null;
                map[key] = json.Substring(start, i - start);
                Skip(json, ref i);
                if (i >= json.Length) return null;
                // A trailing comma fails on the next pass, because Str then meets } instead of a
                // quote. Text after the final brace fails in AtEnd.
                if (json[i] == '}') return AtEnd(json, i + 1) ? map : null;
                if (json[i++] != ',') return null;
            }
        }

        // Top-level elements as raw slices.
        public static List<string> Elements(string json)
        {
            if (json == null) return null;
            int i = 0;
            Skip(json, ref i);
            if (i >= json.Length || json[i++] != '[') return null;
            var list = new List<string>();
            Skip(json, ref i);
            // For [1, "a", {}] the list holds the slices 1, "a" and {}, while [] gives an empty
            // list.
            if (i < json.Length && json[i] == ']')
                return AtEnd(json, i + 1) ? list : null;
            for (;;)
            {
                Skip(json, ref i);
                int start = i;
                if (!Value(json, ref i)) return null;
                list.Add(json.Substring(start, i - start));
                Skip(json, ref i);
                if (i >= json.Length) return null;
                if (json[i] == ']') return AtEnd(json, i + 1) ? list : null;
                if (json[i++] != ',') return null;
            }
        }

        /// <summary>
        /// Takes one string slice with its quotes. An escape outside the JSON set, or a backslash
        /// right before the closing quote, gives null.
        /// </summary>
        public static string Text(string raw)
        {
            if (raw == null || raw.Length < 2 || raw[0] != '"' || raw[raw.Length - 1] != '"') return null;
            var sb = new StringBuilder(raw.Length);
            for (int i = 1; i < raw.Length - 1; i++)
            {
                char c = raw[i];
                if (c != '\\') { sb.Append(c); continue; }
                if (++i >= raw.Length - 1) return null;
                switch (raw[i])
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Exactly four hex digits: no sign, no separator, no
                        // surrounding spaces.
                        if (i + 4 >= raw.Length
                            || !int.TryParse(raw.Substring(i + 1, 4), System.Globalization.NumberStyles.AllowHexSpecifier,
                                System.Globalization.CultureInfo.InvariantCulture, out int code))
                            return null;
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: return null;
                }
            }
            return sb.ToString();
        }

        // Decimal integers with an optional leading sign: no fraction, no
        // exponent, no surrounding spaces.
        public static bool TryLong(string raw, out long value)
        {
            // value is set first so a null raw yields 0. Slices such as 1.5, 1e3 or a quoted "12"
            // fail and also leave 0.
            value = 0;
            return raw != null
                && long.TryParse(raw, System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        static bool AtEnd(string s, int i) { Skip(s, ref i); return i == s.Length; }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        /// <summary>
        /// Leaves i just past the closing quote. A backslash skips the next character, so \" does
        /// not end the string. An unterminated string gives null, as does a lone final backslash
        /// that pushes i past the end.
        /// </summary>
        static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            int a = ++i;
            while (i < s.Length)
            {
                if (s[i] == '\\') { i += 2; continue; }
                if (s[i] == '"') return s.Substring(a, i++ - a);
                i++;
            }
            return null;
        }

        // Captures the raw token and steps past it. Object and array values are
        // skipped by depth, with strings skipped whole so a brace inside one
        // cannot unbalance the scan. Nested values are never interpreted.
        static bool Value(string s, ref int i)
        {
            if (i >= s.Length) return false;
            if (s[i] == '"') return Str(s, ref i) != null;
            if (s[i] == '{' || s[i] == '[')
            {
                // Braces and brackets share one depth count: {"a":[1]} goes 1, 2, 1, 0 and stops
                // just past the last brace.
                int depth = 0;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '"') { if (Str(s, ref i) == null) return false; continue; }
                    i++;
                    if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']') { if (--depth == 0) return true; }
                }
                return false;
            }
            int start = i;
            // A bare scalar runs to the next delimiter or whitespace and is kept as written for
            // Text or TryLong to read. An empty run, as at a stray comma, fails.
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']'
                && s[i] != ' ' && s[i] != '\n' && s[i] != '\r' && s[i] != '\t') i++;
            return i > start;
        }
    }
}
