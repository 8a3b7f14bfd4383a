using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>JSON for the wire frames: objects parse as ordinal dictionaries, arrays as lists, numbers
    /// as doubles.</summary>
    internal static class Json
    {
        /// <summary>A JSON string literal; null gives null.</summary>
        public static string Str(string s)
        {
            if (s == null) return "null";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));   // control characters
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>Invariant culture, round-trippable. NaN and infinities give null (a missing stop
        /// goes out as "sl_points":null).</summary>
        public static string Num(double v)
        {
            return double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Bool(bool v) { return v ? "true" : "false"; }

        /// <summary>The object, else null.</summary>
        public static Dictionary<string, object> Obj(object v) { return v as Dictionary<string, object>; }

        /// <summary>A string value, else null; a null dictionary gives null.</summary>
        public static string GetStr(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }

        /// <summary>A number, else NaN; a null dictionary gives NaN.</summary>
        public static double GetNum(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is double n ? n : double.NaN;
        }

        /// <summary>A top-level string of a JSON object text; null when absent or when the text is not
        /// JSON (an HTML error page). Never throws.</summary>
        public static string ReadString(string text, string key)
        {
            try { return GetStr(Obj(Parse(text)), key); }
            catch (FormatException) { return null; }
        }

        /// <summary>Malformed text throws FormatException and nothing else.</summary>
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Peek(text, ref i);
            if (i < text.Length) throw Bad(i);
            return v;
        }

        static object Value(string s, ref int i)
        {
            char c = Peek(s, ref i);
            if (c == '{' || c == '[')
            {
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                var l = new List<object>();
                char end = c == '{' ? '}' : ']';
                i++;
                bool more = Peek(s, ref i) != end;
                if (!more) i++;
                while (more)
                {
                    if (c == '{')
                    {
                        if (Peek(s, ref i) != '"') throw Bad(i);
                        string key = String(s, ref i);
                        Expect(s, ref i, ':');
                        d[key] = Value(s, ref i);
                    }
                    else l.Add(Value(s, ref i));
                    more = Peek(s, ref i) == ',';
                    if (more) i++;
                    else Expect(s, ref i, end);
                }
                return c == '{' ? (object)d : l;
            }
            if (c == '"') return String(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-.0123456789eE".IndexOf(s[i]) >= 0) i++;
            double n;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw Bad(start);
            return n;
        }

        // From the opening quote to just past the closing one.
        static string String(string s, ref int i)
        {
            var b = new StringBuilder();
            for (i++; i < s.Length; )
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                char e = i < s.Length ? s[i++] : ' ';
                int k = "\"\\/bfnrt".IndexOf(e), code;
                if (k >= 0) b.Append("\"\\/\b\f\n\r\t"[k]);
                else if (e == 'u' && i + 4 <= s.Length
                         && int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                { b.Append((char)code); i += 4; }
                else throw Bad(i - 1);
            }
            throw Bad(i);
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (Peek(s, ref i) != c) throw Bad(i);
            i++;
        }

        // Moves past whitespace; the next character, or '\0' at the end.
        static char Peek(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i < s.Length ? s[i] : '\0';
        }

        static FormatException Bad(int at) { return new FormatException("malformed JSON at " + at); }
    }
}
