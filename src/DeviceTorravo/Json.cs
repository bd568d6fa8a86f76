using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DeviceTorravo
{
    /// <summary>
    /// A JSON object under construction. Members keep the order in which they were set.
    /// </summary>
    internal sealed class JsonObject
    {
        internal readonly List<KeyValuePair<string, object>> Members = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Adds a member; each key is set once. Returns this object for chaining.
        /// </summary>
        public JsonObject Set(string key, object value)
        {
            Members.Add(new KeyValuePair<string, object>(key, value));
            return this;
        }
    }

    // JSON schreiben und lesen: zwei Leerzeichen Einzug, LF, Umlaute unverändert.
    internal static class Json
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One member per line, indented by two spaces per level, as "key": value, with LF line
        /// ends and a final LF. Empty objects and arrays are written as {} and [].
        /// </summary>
        public static string Write(JsonObject o)
        {
            StringBuilder sb = new StringBuilder();
            Value(sb, o, 0);
            sb.Append('\n');
            return sb.ToString();
        }

        static void Value(StringBuilder sb, object v, int depth)
        {
            // string is tested before IEnumerable, because a string is one too.
            if (v == null) sb.Append("null");
            else if (v is string) Quoted(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is JsonObject)
            {
                List<KeyValuePair<string, object>> members = ((JsonObject)v).Members;
                if (members.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                for (int i = 0; i < members.Count; i++)
                {
                    sb.Append(i > 0 ? ",\n" : "\n").Append(' ', 2 * (depth + 1));
                    Quoted(sb, members[i].Key);
                    sb.Append(": ");
                    Value(sb, members[i].Value, depth + 1);
                }
                sb.Append('\n').Append(' ', 2 * depth).Append('}');
            }
            else if (v is IEnumerable)
            {
                bool first = true;
                sb.Append('[');
                foreach (object item in (IEnumerable)v)
                {
                    sb.Append(first ? "\n" : ",\n").Append(' ', 2 * (depth + 1));
                    Value(sb, item, depth + 1);
                    first = false;
                }
                if (!first) sb.Append('\n').Append(' ', 2 * depth);
                sb.Append(']');
            }
            else sb.Append(Convert.ToString(v, Inv));   // int and long
        }

        /// <summary>
        /// Escapes only the backslash, the quote and control characters; everything else stays raw.
        /// </summary>
        static void Quoted(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (char.IsControl(c)) sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        /// <summary>
        /// Counts the values in the object: every non-empty leaf, with each element of an array
        /// counted on its own. Empty strings and null count as not given.
        /// </summary>
        public static int CountValues(JsonObject o)
        {
            int n = 0;
            foreach (KeyValuePair<string, object> m in o.Members) n += Count(m.Value);
            return n;
        }

        static int Count(object v)
        {
            if (v == null || (v is string && ((string)v).Length == 0)) return 0;
            if (v is JsonObject) return CountValues((JsonObject)v);
            if (v is string || !(v is IEnumerable)) return 1;
            int n = 0;
            foreach (object item in (IEnumerable)v) n += Count(item);
            return n;
        }

        /// <summary>
        /// Reads a JSON object. Objects become dictionaries in text order, arrays object[],
        /// integers int where they fit and long otherwise. Empty or unparsable text gives null.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                int pos = 0;
                object v = Read(text, ref pos);
                Skip(text, ref pos);
                return pos == text.Length ? (Dictionary<string, object>)v : null;
            }
            // A bad character, a bad number, text ending too early or no object at the top.
            catch (Exception) { return null; }
        }

        static void Skip(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\r' || s[pos] == '\n')) pos++;
        }

        static void Expect(string s, ref int pos, char c)
        {
            Skip(s, ref pos);
            if (s[pos] != c) throw new FormatException();
            pos++;
        }

        static object Read(string s, ref int pos)
        {
            Skip(s, ref pos);
            char c = s[pos];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                pos++;
                Skip(s, ref pos);
                if (s[pos] == '}') { pos++; return d; }
                while (true)
                {
                    Skip(s, ref pos);
                    if (s[pos] != '"') throw new FormatException();
                    string key = ReadString(s, ref pos);
                    Expect(s, ref pos, ':');
                    d[key] = Read(s, ref pos);
                    Skip(s, ref pos);
                    if (s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                pos++;
                Skip(s, ref pos);
                if (s[pos] == ']') { pos++; return l.ToArray(); }
                while (true)
                {
                    l.Add(Read(s, ref pos));
                    Skip(s, ref pos);
                    if (s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return l.ToArray();
                }
            }
            if (c == '"') return ReadString(s, ref pos);
            if (Word(s, ref pos, "true")) return true;
            if (Word(s, ref pos, "false")) return false;
            if (Word(s, ref pos, "null")) return null;
            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
            string num = s.Substring(start, pos - start);
            if (num.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
                return double.Parse(num, NumberStyles.Float, Inv);
            long n = long.Parse(num, NumberStyles.AllowLeadingSign, Inv);
            if (n >= int.MinValue && n <= int.MaxValue) return (int)n;
            return n;
        }

        static bool Word(string s, ref int pos, string word)
        {
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        static string ReadString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;   // the opening quote
            while (true)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                c = s[pos++];
                switch (c)
                {
                    case '"': case '\\': case '/': sb.Append(c); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, Inv));
                        pos += 4;
                        break;
                    default: throw new FormatException();
                }
            }
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>"" for a missing key, a null value or a null object.</summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as string ?? "";
        }

        /// <summary>0 when the key is missing or holds no whole number.</summary>
        public static long Number(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is int ? (int)v : v is long ? (long)v : 0;
        }

        /// <summary>True only for a boolean true.</summary>
        public static bool Flag(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// Never null: a missing key, a value that is no array or a null object give an empty
        /// array, because callers use Length and foreach unchecked.
        /// </summary>
        public static object[] Array(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as object[] ?? new object[0];
        }
    }
}
