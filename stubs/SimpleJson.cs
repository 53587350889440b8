// Stand-in for SimpleJson (JsonObject, JsonArray, SimpleJson), outside code that no registry serves.
// Only the members that DravaVia calls; the parsing and writing are handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravaVia.API
{
    /// <summary>A JSON object: names to values; ToString gives its JSON.</summary>
    public class JsonObject : Dictionary<string, object>
    {
        public override string ToString() => SimpleJson.SerializeObject(this);
    }

    /// <summary>A JSON array; ToString gives its JSON.</summary>
    public class JsonArray : List<object>
    {
        public override string ToString() => SimpleJson.SerializeObject(this);
    }

    public static class SimpleJson
    {
        /// <summary>
        /// Objects become JsonObject, arrays JsonArray, whole numbers long, fractions double; date
        /// strings stay strings. Bad JSON throws SerializationException.
        /// </summary>
        public static object DeserializeObject(string json)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    var token = JToken.ReadFrom(reader);
                    if (reader.Read())
                        throw new JsonReaderException("Additional text after the JSON value");
                    return Convert(token);
                }
            }
            catch (JsonException ex)
            {
                throw new SerializationException("Invalid JSON string", ex);
            }
        }

        public static T DeserializeObject<T>(string json)
        {
            // Unlike SimpleJson, which binds other types with its own serializer strategy, this
            // stub hands them to Newtonsoft.Json, so Newtonsoft's binding rules decide the result.
            if (typeof(T) == typeof(JsonObject) || typeof(T) == typeof(JsonArray) || typeof(T) == typeof(object))
                return (T)DeserializeObject(json);
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                throw new SerializationException("Invalid JSON string", ex);
            }
        }

        public static bool TryDeserializeObject(string json, out object result)
        {
            try
            {
                result = DeserializeObject(json);
                return true;
            }
            catch (SerializationException)
            {
                result = null;
                return false;
            }
        }

        public static string SerializeObject(object json) => JsonConvert.SerializeObject(json);

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = new JsonObject();
                    foreach (var property in (JObject)token)
                        obj[property.Key] = Convert(property.Value);
                    return obj;
                case JTokenType.Array:
                    var array = new JsonArray();
                    foreach (var item in (JArray)token)
                        array.Add(Convert(item));
                    return array;
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
