/*
 * Serializes any object to JSON with Json.NET, either on one line or indented.
 */
using Newtonsoft.Json;

namespace RENRITIA.Library
{
    public static class ReflectionHelper
    {
        public static string ToJson(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }
}
