/*
 * Newtonsoft JSON wrappers and a lenient bool parse.
 */
using System;
using Newtonsoft.Json;

namespace Torvoza.Brineren.Commons
{
    public static class UstomConvert
    {
        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T JsonToAnonymousType<T>(string json, T anonymousTypeObject)
        {
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }

        public static bool ToBool(object value, bool defaultValue)
        {
            // Only true or false text parses, in any case and with surrounding spaces; null, "1"
            // or "yes" give defaultValue.
            return bool.TryParse(Convert.ToString(value), out var result) ? result : defaultValue;
        }
    }
}
