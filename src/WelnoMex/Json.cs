/*
 * Builds JSON text by hand for the bridge's HTTP replies. Obj writes a dictionary, Val chooses the
 * form of each value, and Esc quotes strings; nested dictionaries are handled by Obj and Val
 * calling each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OBBETIX.ScannerBridge
{
    /// <summary>Tiny JSON writer. Only what this service needs.</summary>
    internal static class Json
    {
        public static string Esc(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        public static string Obj(Dictionary<string, object> d)
        {
            var parts = new List<string>();
            foreach (var kv in d) parts.Add(Esc(kv.Key) + ":" + Val(kv.Value));
            return "{" + string.Join(",", parts.ToArray()) + "}";
        }

        static string Val(object v)
        {
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            // Invariant culture keeps the decimal point a dot whatever the machine's locale is.
            if (v is int || v is long || v is double) return Convert.ToString(v, CultureInfo.InvariantCulture);
            if (v is Dictionary<string, object>) return Obj((Dictionary<string, object>)v);
            return Esc(v.ToString());
        }
    }
}
