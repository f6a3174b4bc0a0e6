using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A small JSON reader and writer. Objects read as Dictionary&lt;string, object&gt;, arrays as
    /// List&lt;object&gt;, numbers as double, and strings, true, false and null as themselves.
    /// Numbers are read and written in the invariant culture. Broken text throws FormatException.
    /// </summary>
    public static class MiniJson
    {
        // ---------------------------------------------------------------- reading

        public static object Parse(string json)
        {
            if (json == null) throw new FormatException("No JSON text.");
            int i = 0;
            object v = Value(json, ref i);
            Skip(json, ref i);
            // Trailing whitespace is allowed, but anything else after the value is rejected. For
            // example, "1 2" fails at 2.
            if (i != json.Length) throw new FormatException("Unexpected text after the JSON value at " + i + ".");
            return v;
        }

        /// <summary>
        /// Only these four JSON whitespace characters are skipped. Any other blank, such as a
        /// non-breaking space, reaches Value and throws.
        /// </summary>
        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("The JSON text ends too early.");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            // A value may start only with '-' or a digit, so "+1" and ".5" are rejected here.
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            throw new FormatException("Unexpected character '" + c + "' at " + i + ".");
        }

        private static bool Word(string s, ref int i, string w)
        {
            // The word must match exactly, ordinal and case-sensitive, so "True" is not accepted.
            // i moves only on a match.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++;
            Skip(s, ref i);
            // "{}" is handled before the loop. After a ',' a name is required, so "{,}" and a
            // trailing comma both throw.
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("A name was expected at " + i + ".");
                string k = ReadString(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("':' was expected at " + i + ".");
                i++;
                // If a name is repeated, the last value wins.
                d[k] = Value(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length) throw new FormatException("The JSON text ends inside an object.");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("',' or '}' was expected at " + i + ".");
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var l = new List<object>();
            i++;
            Skip(s, ref i);
            // "[]" is handled here. A trailing comma, as in "[1,]", sends ']' to Value, which
            // throws.
            if (i < s.Length && s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i >= s.Length) throw new FormatException("The JSON text ends inside an array.");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return l; }
                throw new FormatException("',' or ']' was expected at " + i + ".");
            }
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("The JSON text ends inside a string.");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // JSON requires characters below space to be escaped inside strings.
                if (c < ' ') throw new FormatException("A control character inside a string at " + (i - 1) + ".");
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("The JSON text ends inside an escape.");
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("A broken \\u escape at " + i + ".");
                        sb.Append((char)code); i += 4; break;
                    default: throw new FormatException("An unknown escape '\\" + e + "' at " + (i - 1) + ".");
                }
            }
        }

        private static double ReadNumber(string s, ref int i)
        {
            int start = i;
            if (s[i] == '-') i++;
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            double v;
            // The invariant culture keeps '.' as the decimal point whatever the machine's culture
            // is.
            if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new FormatException("A broken number at " + start + ".");
            return v;
        }

        // ---------------------------------------------------------------- writing

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Emit(sb, value);
            return sb.ToString();
        }

        private static void Emit(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings must be caught before IEnumerable, because a string enumerates its chars and
            // would otherwise be written as an array.
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float)
            {
                // A float widens to double here. "R" writes enough digits that Parse reads back
                // the same double.
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity.
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Integers are written exactly, but Parse reads every number as double. Past 2^53 they
            // lose precision: 9007199254740993 reads back as 9007199254740992.
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is uint || v is ulong || v is ushort || v is decimal)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            // An enum is written as its number, not its name, and reads back as a double.
            if (v is Enum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is char) { Quote(sb, v.ToString()); return; }
            // This check must come before IEnumerable, because a dictionary is enumerable too. Two
            // keys with the same text write duplicate names, and the reader keeps the last one.
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Emit(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Emit(sb, o);
                }
                sb.Append(']');
                return;
            }
            Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------------------------------------------------------- building and reading objects

        /// <summary>An object from name, value pairs: Obj("a", 1, "b", "x").</summary>
        public static Dictionary<string, object> Obj(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            // Items are read in name, value pairs. An odd trailing name is dropped, and a repeated
            // name keeps its last value.
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[Convert.ToString(pairs[i], CultureInfo.InvariantCulture)] = pairs[i + 1];
            return d;
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary or key reads like a missing key, so the helpers fall back to their
            // defaults.
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>The text under key; a number or true/false reads as its JSON text; missing or null gives def.</summary>
        public static string Str(Dictionary<string, object> d, string key, string def = "")
        {
            object v = Get(d, key);
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            // "R" keeps the text parseable back to the same double.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            // Objects and arrays never turn into text; they give def.
            if (v != null && !(v is IDictionary) && !(v is IList)) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return def;
        }

        /// <summary>The number under key; a numeric string reads as its number and true/false as 1/0; anything else gives def.</summary>
        public static double Num(Dictionary<string, object> d, string key, double def = 0)
        {
            object v = Get(d, key);
            if (v is double) return (double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            string s = v as string;
            double x;
            // Numeric text is read in the invariant culture: "3.5" gives 3.5, while "3,5" gives
            // def.
            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return x;
            if (v is int || v is long || v is float || v is decimal) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return def;
        }

        /// <summary>The array under key, or null.</summary>
        public static List<object> List(Dictionary<string, object> d, string key)
        {
            // Both a missing key and a value that is not an array give null.
            return Get(d, key) as List<object>;
        }
    }
}
