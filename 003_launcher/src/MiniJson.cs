/*
 * Converts between JSON text and plain .NET values. Write walks a value recursively into one
 * StringBuilder. Read parses by recursive descent, passing a single cursor by ref through the
 * Read* methods. Parsed objects come back as Dictionary<string, object>, arrays as List<object>,
 * integers without '.', 'e' or 'E' as long, and other numbers as double. The Str, Long, Int, Bool
 * and List helpers read a parsed object and return an empty or zero value when a key is missing or
 * holds another type, so callers need no casts or key checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Shared by the launcher and Quality Of Life (001 compiles this file too).
namespace MindnightModsLauncher
{
    // --- Mini JSON para el manifest ---------------------------------------
    static class MiniJson
    {
        public static string Write(object value)
        {
            var sb = new System.Text.StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }
        /// <summary>
        /// The order of the type tests matters. A string is checked before IEnumerable so it is not
        /// written as an array of chars. A dictionary is checked before IEnumerable so it becomes
        /// an object rather than a list of pairs. Any other type, such as float or decimal, ends up
        /// as a quoted string from its ToString().
        /// </summary>
        static void WriteValue(System.Text.StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string s) { WriteString(sb, s); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is int i) { sb.Append(i.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is long l) { sb.Append(l.ToString(CultureInfo.InvariantCulture)); return; }
            // The "R" format writes enough digits for double.Parse in ReadNumber to give back the
            // same value.
            if (v is double d) { sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is IDictionary<string, object> dict)
            {
                sb.Append('{'); bool first = true;
                foreach (var kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key); sb.Append(':'); WriteValue(sb, kv.Value);
                }
                sb.Append('}'); return;
            }
            if (v is System.Collections.IEnumerable en)
            {
                sb.Append('['); bool first = true;
                foreach (var item in en)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']'); return;
            }
            WriteString(sb, v.ToString());
        }
        static void WriteString(System.Text.StringBuilder sb, string s)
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
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static object Read(string json)
        {
            int i = 0;
            return ReadValue(json, ref i);
        }
        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        /// <summary>
        /// After whitespace, the first character picks the kind of value. The literals true, false
        /// and null are matched ordinally and case-sensitively, and anything else is handed to
        /// ReadNumber.
        /// </summary>
        static object ReadValue(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end of json");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            return ReadNumber(s, ref i);
        }
        static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; // {
            Skip(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                string key = ReadString(s, ref i);
                Skip(s, ref i);
                if (s[i] != ':') throw new FormatException("':' expected at " + i);
                i++;
                // If a key appears twice, the later value overwrites the earlier one.
                d[key] = ReadValue(s, ref i);
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("',' or '}' expected at " + i);
            }
        }
        static List<object> ReadArray(string s, ref int i)
        {
            var l = new List<object>();
            i++; // [
            Skip(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(ReadValue(s, ref i));
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return l; }
                throw new FormatException("',' or ']' expected at " + i);
            }
        }
        static string ReadString(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            var sb = new System.Text.StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                            i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            throw new FormatException("unterminated string");
        }
        /// <summary>
        /// Takes the longest run of number characters. For example, "42" gives long 42, "-7" gives
        /// long -7 and "4.2e1" gives double 42. An integer too big for long, such as
        /// 99999999999999999999, fails TryParse and falls back to double 1E+20.
        /// </summary>
        static object ReadNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string t = s.Substring(start, i - start);
            if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 &&
                long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
            return double.Parse(t, CultureInfo.InvariantCulture);
        }

        // helpers para leer el dict
        public static string Str(Dictionary<string, object> o, string k)
        { return o.TryGetValue(k, out var v) && v is string s ? s : ""; }
        /// <summary>
        /// A double is truncated toward zero, so 2.9 gives 2. Any other type, or a missing key,
        /// gives 0.
        /// </summary>
        public static long Long(Dictionary<string, object> o, string k)
        { return o.TryGetValue(k, out var v) ? v is long l ? l : v is double d ? (long)d : 0L : 0L; }
        /// <summary>
        /// Narrows the long from Long with a plain cast.
        /// </summary>
        public static int Int(Dictionary<string, object> o, string k)
        { return (int)Long(o, k); }
        /// <summary>
        /// Only a stored bool true gives true. A missing key, false, or a value of another type all
        /// give false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> o, string k)
        { return o.TryGetValue(k, out var v) && v is bool b && b; }
        /// <summary>
        /// When the key is missing or is not an array, a new empty list is returned. Adding to it
        /// does not change the dictionary.
        /// </summary>
        public static List<object> List(Dictionary<string, object> o, string k)
        { return o.TryGetValue(k, out var v) && v is List<object> l ? l : new List<object>(); }
    }
}
