/*
 * Reads JSON text into nested Dictionary<string,object>, List<object>, string, double, bool or
 * null values. Parse passes one shared cursor by ref into ParseValue and ParseString, so every
 * helper advances the same position. The Obj, Arr, Num, Str and Get accessors cast results
 * leniently, returning null or a caller-given default instead of throwing when a value is missing
 * or of another type.
 */
using System;
using System.Collections.Generic;

// A small JSON reader; all numbers are doubles.
public static class Json {
    public static Dictionary<string,object> Obj(object o) { return o as Dictionary<string,object>; }
    public static List<object> Arr(object o) { return o as List<object>; }
    public static double Num(object o, double d = 0) { return o is double ? (double)o : d; }
    public static string Str(object o, string d = null) { return o is string ? (string)o : d; }
    /// <summary>
    /// Returns null both for a missing key and for a null object, so chains like Get(Obj(x), "k")
    /// pass through absent branches without throwing.
    /// </summary>
    public static object Get(Dictionary<string,object> o, string k) { object v; return o != null && o.TryGetValue(k, out v) ? v : null; }

    /// <summary>
    /// Only whitespace is skipped after the first value; any further text is left unread and
    /// unchecked.
    /// </summary>
    public static object Parse(string s) { int i = 0; var v = ParseValue(s, ref i); Ws(s, ref i); return v; }
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    static object ParseValue(string s, ref int i) {
        Ws(s, ref i); if (i >= s.Length) return null; char c = s[i];
        if (c == '{') {
            var d = new Dictionary<string,object>(); i++; Ws(s, ref i);
            while (i < s.Length && s[i] != '}') {
                // The i++ steps over the character after the key, expected to be the colon,
                // without checking what it is.
                string k = ParseString(s, ref i); Ws(s, ref i); i++;
                // A repeated key keeps its last value. The comma is optional, so members separated
                // only by whitespace are accepted too.
                d[k] = ParseValue(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; Ws(s, ref i);
            }
            i++; return d;
        }
        if (c == '[') {
            var l = new List<object>(); i++; Ws(s, ref i);
            while (i < s.Length && s[i] != ']') { l.Add(ParseValue(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; Ws(s, ref i); }
            i++; return l;
        }
        if (c == '"') return ParseString(s, ref i);
        // Only the first letter is checked, then the cursor jumps the literal's length: 4 for true
        // and null, 5 for false.
        if (c == 't') { i += 4; return true; }
        if (c == 'f') { i += 5; return false; }
        if (c == 'n') { i += 4; return null; }
        // Collects a run of number characters, e.g. "-1.5e3" gives -1500. A run that is not a
        // valid number, such as "1-2", leaves dv at 0.
        int st = i; while (i < s.Length && "-+.eE0123456789".IndexOf(s[i]) >= 0) i++;
        if (i == st) throw new FormatException("Unexpected '" + c + "' at " + i);
        double dv; double.TryParse(s.Substring(st, i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv);
        return dv;
    }
    static string ParseString(string s, ref int i) {
        i++; var b = new System.Text.StringBuilder();
        while (s[i] != '"') {
            if (s[i] == '\\') { i++; char e = s[i];
                if (e == 'n') b.Append('\n'); else if (e == 't') b.Append('\t');
                else if (e == 'r') b.Append('\r'); else if (e == 'b') b.Append('\b'); else if (e == 'f') b.Append('\f');
                else if (e == 'u') { b.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                else b.Append(e);
            } else b.Append(s[i]);
            i++;
        }
        i++; return b.ToString();
    }
}
