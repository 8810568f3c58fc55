/*
 * Wraps Newtonsoft.Json so that callers turn objects into JSON text and back; Client.Send uses
 * Serialize for each request.
 */
using Newtonsoft.Json;

namespace KTCommon
{
    public static class Json
    {
        public static class Converter
        {
            public static string Serialize(object value)
            {
                return JsonConvert.SerializeObject(value);
            }

            public static T Deserialize<T>(string json)
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
