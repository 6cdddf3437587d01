/*
 * Newtonsoft.Json converter that maps booleans to and from the strings "1" and "0", keeping JSON
 * null as null so nullable booleans round-trip.
 */
using System;
using Newtonsoft.Json;

namespace ValroVan.Serialization
{
    public class JsonStringToBoolConverter : JsonConverter
    {

        /// <summary>
        /// Shared instance for serializer settings; the converter holds no state, so one instance
        /// can serve every call.
        /// </summary>
        public static readonly JsonStringToBoolConverter Singleton = new JsonStringToBoolConverter();

        public JsonStringToBoolConverter()
        {
        }

        public override bool CanConvert(Type t) => t == typeof(bool) || t == typeof(bool?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            // Only the exact string "1" reads as true; "0", "true" or any other string read as
            // false.
            if (value == "1")
            {
                return true;
            }
            return false;
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (bool)untypedValue;
            if (value)
            {
                serializer.Serialize(writer, "1");
                return;
            }
            serializer.Serialize(writer, "0");
        }
    }
}
