using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Zalrotro.Simulation.Json;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The client's string table: one flat JSON object of key to text (Localization/en.json),
    /// loaded by ClosedTestUiRoot before any view is built. A placeholder is written {name} and
    /// filled from the (name, value) pairs the caller passes; a key the table lacks reads as the
    /// key itself, so a missing line shows up on screen instead of throwing.
    /// </summary>
    public static class Loc
    {
        private const string SourceName = "Localization/en.json";

        private static Dictionary<string, string> s_table = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Every key the loaded table holds.</summary>
        public static ICollection<string> Keys => s_table.Keys;

        /// <summary>
        /// Replaces the whole table with the members of one JSON object; every value must be a
        /// string. A malformed file throws DesignDataException and keeps the previous table.
        /// </summary>
        public static void LoadFromJson(string json)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, JsonValue> kv in JsonParser.Parse(json, SourceName).RequireObjectMembers(SourceName))
            {
                table[kv.Key] = kv.Value.RequireString(SourceName + ": " + kv.Key);
            }
            s_table = table;
        }

        public static bool Contains(string key) => key != null && s_table.ContainsKey(key);

        /// <summary>The text of a key written literally at the call site.</summary>
        public static string T(string key, params (string Name, object Value)[] args)
        {
            return Format(Lookup(key), args);
        }

        /// <summary>The text of a key built at run time (class ids, skill ids, ...).</summary>
        public static string TDyn(string key)
        {
            return Lookup(key);
        }

        private static string Lookup(string key)
        {
            if (key == null) return "";
            return s_table.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>
        /// One pass over the template, so a value that itself contains "{...}" (a nickname, a
        /// chat line) is never read as a placeholder. An unknown placeholder stays as written.
        /// </summary>
        private static string Format(string template, (string Name, object Value)[] args)
        {
            if (args == null || args.Length == 0 || template.IndexOf('{') < 0) return template;
            var sb = new StringBuilder(template.Length + 16);
            int i = 0;
            while (i < template.Length)
            {
                int open = template.IndexOf('{', i);
                int close = open < 0 ? -1 : template.IndexOf('}', open + 1);
                if (close < 0)
                {
                    sb.Append(template, i, template.Length - i);
                    break;
                }
                sb.Append(template, i, open - i);
                string name = template.Substring(open + 1, close - open - 1);
                if (TryArg(args, name, out object value))
                {
                    sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(template, open, close - open + 1);
                }
                i = close + 1;
            }
            return sb.ToString();
        }

        private static bool TryArg((string Name, object Value)[] args, string name, out object value)
        {
            foreach (var arg in args)
            {
                if (arg.Name == name)
                {
                    value = arg.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }
    }
}
