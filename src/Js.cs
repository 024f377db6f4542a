/*
 * Wraps one shared JavaScriptSerializer to turn objects into JSON text and JSON text back into
 * string-keyed dictionaries. It then reads typed values out of those dictionaries, with a fallback
 * supplied by the caller. Every method catches its own failures, logging where useful, and returns
 * a default instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Garrinia
{
    // Helpers JSON sobre JavaScriptSerializer.
    static class Js
    {
        static readonly JavaScriptSerializer Ser;
        static Js()
        {
            Ser = new JavaScriptSerializer();
            // Raises the serializer's default length limit, so large documents such as the ledger
            // are not rejected.
            Ser.MaxJsonLength = int.MaxValue;
            Ser.RecursionLimit = 100;
        }

        /// <summary>
        /// On a serialization error the failure is logged and an empty object literal is returned.
        /// </summary>
        public static string Str(object obj)
        {
            try { return Ser.Serialize(obj); }
            catch (Exception ex) { Log.Error("Js.Str", ex); return "{}"; }
        }

        /// <summary>
        /// Never returns null: empty input, a top-level array or scalar, and malformed JSON all
        /// give an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> Obj(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return new Dictionary<string, object>();
                object o = Ser.DeserializeObject(json);
                Dictionary<string, object> d = o as Dictionary<string, object>;
                return d ?? new Dictionary<string, object>();
            }
            catch (Exception ex) { Log.Error("Js.Obj", ex); return new Dictionary<string, object>(); }
        }

        public static string GetS(Dictionary<string, object> d, string key, string fallback)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            return Convert.ToString(d[key]);
        }

        public static int GetI(Dictionary<string, object> d, string key, int fallback)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            // A value that cannot convert, such as the text abc or a number beyond the Int32
            // range, yields the fallback.
            try { return Convert.ToInt32(d[key]); } catch { return fallback; }
        }

        public static long GetL(Dictionary<string, object> d, string key, long fallback)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            try { return Convert.ToInt64(d[key]); } catch { return fallback; }
        }

        public static bool GetB(Dictionary<string, object> d, string key, bool fallback)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            try { return Convert.ToBoolean(d[key]); } catch { return fallback; }
        }

        public static List<string> GetList(Dictionary<string, object> d, string key)
        {
            List<string> outList = new List<string>();
            if (d == null || !d.ContainsKey(key) || d[key] == null) return outList;
            // Any enumerable value is flattened to strings and its null items are skipped. A
            // string value is itself enumerable, so it gives one entry per character.
            IEnumerable en = d[key] as IEnumerable;
            if (en == null) return outList;
            foreach (object item in en)
            {
                if (item != null) outList.Add(Convert.ToString(item));
            }
            return outList;
        }
    }
}
