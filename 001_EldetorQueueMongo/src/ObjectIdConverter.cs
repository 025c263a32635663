using System;
using MongoDB.Bson;
using Newtonsoft.Json;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Writes an ObjectId as its 24-digit hex string and reads it back.
    /// </summary>
    public class ObjectIdConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ObjectId);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return ObjectId.Parse((string)reader.Value);
        }
    }
}
