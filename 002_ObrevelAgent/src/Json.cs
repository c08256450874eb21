/*
 * Shares one JavaScriptSerializer and builds dictionaries from alternating key and value
 * arguments.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Obrevel
{
    public static class Json
    {
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static Dictionary<string, object> Obj(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            // A trailing key without a value is dropped, and a repeated key keeps its last value.
            for (int i = 0; i + 1 < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
            return result;
        }
    }
}
