/*
 * Serializes and parses JSON with JavaScriptSerializer. Extension helpers read loosely typed
 * values out of the resulting dictionaries and return defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ObtaFen
{
    /// <summary>
    /// Мини-JSON на встроенном JavaScriptSerializer (лимит длины снят).
    /// Чтение — словарь строка→объект; берём типизированными хелперами.
    /// </summary>
    static class J
    {
        public static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        public static string Str(object o) { return S.Serialize(o); }

        public static Dictionary<string, object> Obj(string s)
        {
            // Invalid JSON, an empty body or a literal null all become an empty dictionary, so
            // callers never receive null.
            try { return S.Deserialize<Dictionary<string, object>>(s) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        public static string Get(this Dictionary<string, object> d, string k, string def = null)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            // Non-string values become text with the invariant culture: a boolean false becomes
            // False and the number 1.5 becomes 1.5.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long GetLong(this Dictionary<string, object> d, string k)
        {
            // A missing, null or non-integer value gives 0; for example 12.5 gives 0 because its
            // text does not parse as a long.
            long v; return long.TryParse(Get(d, k), out v) ? v : 0;
        }

        public static bool GetBool(this Dictionary<string, object> d, string k)
        {
            object v;
            // Only a real boolean true counts; the string true gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        public static Dictionary<string, object> GetObj(this Dictionary<string, object> d, string k)
        {
            object v;
            // Returns null when the key is missing or the value is not a JSON object.
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
    }
}
