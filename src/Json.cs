/*
 * Builds a compact JSON object string from alternating key and value arguments: Obj walks the
 * pairs, Str writes each key, and Value picks a format by runtime type, passing floats to Num and
 * strings to Str.
 */
using System;
using System.Globalization;
using System.Text;

namespace Bonecraft;

/// <summary>
/// Minimal JSON writer for flat objects given as alternating keys and values.
/// </summary>
internal static class Json
{
    public static string Obj(params object[] keyValues)
    {
        var sb = new StringBuilder("{");
        // Steps two at a time, so a trailing key with no value is dropped, and a key that is not a
        // string throws on the cast.
        for (int i = 0; i + 1 < keyValues.Length; i += 2)
        {
            if (i > 0) sb.Append(',');
            Str(sb, (string)keyValues[i]);
            sb.Append(':');
            Value(sb, keyValues[i + 1]);
        }
        return sb.Append('}').ToString();
    }

    private static void Value(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null: sb.Append("null"); break;
            case string s: Str(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case float f: Num(sb, f); break;
            case int[] ints: sb.Append('[').Append(string.Join(",", ints)).Append(']'); break;
            case UnityEngine.Vector3 v3:
                sb.Append('[');
                Num(sb, v3.x); sb.Append(','); Num(sb, v3.y); sb.Append(','); Num(sb, v3.z);
                sb.Append(']');
                break;
            // Other types, such as int or double, use invariant-culture conversion, so decimals
            // always use a dot whatever the system locale.
            default: sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }

    /// <summary>
    /// Rounds to at most four decimals, so 1.23456 is written 1.2346, while NaN and the infinities
    /// become 0.
    /// </summary>
    private static void Num(StringBuilder sb, float f) =>
        sb.Append(float.IsFinite(f) ? f.ToString("0.####", CultureInfo.InvariantCulture) : "0");

    private static void Str(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
