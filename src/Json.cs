using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Galnedex {
    internal static class Json {
        static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object> Obj(string s) { return js.Deserialize<Dictionary<string, object>>(s); }

        public static string Str(object o) { return js.Serialize(o); }

        // Walks nested objects; null when a step is missing or not an object.
        public static object Get(object o, params string[] keys) {
            foreach (var k in keys) {
                var d = o as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(k, out o)) return null;
            }
            return o;
        }
    }
}
