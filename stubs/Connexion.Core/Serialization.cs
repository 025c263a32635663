// Stand-in for the host engine: JSON serialization, the message factory and stored objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Connexion.Core.HL7;
using Newtonsoft.Json;

namespace Connexion.Share
{
    /// <summary>JSON (Newtonsoft) with the converters registered by the parts.</summary>
    public static class Serialization
    {
        private static readonly List<JsonConverter> s_Converters = new List<JsonConverter>();

        /// <summary>Registers a converter once per converter type; repeats are ignored.</summary>
        public static void RegisterConverter(JsonConverter converter)
        {
            lock (s_Converters)
            {
                if (s_Converters.All(c => c.GetType() != converter.GetType()))
                    s_Converters.Add(converter);
            }
        }

        private static JsonSerializerSettings Settings
        {
            get
            {
                lock (s_Converters)
                    return new JsonSerializerSettings { Converters = s_Converters.ToList() };
            }
        }

        public static void Serialize(object value, TextWriter writer)
        {
            JsonSerializer.Create(Settings).Serialize(writer, value);
        }

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data, Settings);
        }

        public static object Deserialize(string data, Type type)
        {
            return JsonConvert.DeserializeObject(data, type, Settings);
        }
    }

    /// <summary>The factory name stored as the data type of HL7 messages.</summary>
    public class HL7MessageFactory
    {
    }

    /// <summary>
    /// Turns messages into stored text and back, by data type name: HL7 messages as their wire text under
    /// <see cref="HL7MessageFactory"/>, strings as themselves, anything else as JSON under its type name.
    /// </summary>
    public class MessageFactory
    {
        public static readonly MessageFactory GlobalInstance = new MessageFactory();

        public string Serialize(object message, ref Type dataType)
        {
            if (message is HL7Message)
            {
                dataType = typeof(HL7MessageFactory);
                return message.ToString();
            }
            dataType = message.GetType();
            return message as string ?? Serialization.Serialize(message);
        }

        public object Deserialize(string dataType, string data)
        {
            if (dataType.StartsWith(typeof(HL7MessageFactory).FullName, StringComparison.Ordinal))
                return new HL7Message(data);
            var type = Type.GetType(dataType);
            return type == typeof(string) ? data : Serialization.Deserialize(data, type);
        }

        /// <summary>A copy of the message made by serializing and deserializing it.</summary>
        public object Copy(object message)
        {
            Type type = null;
            var data = Serialize(message, ref type);
            return Deserialize(type.AssemblyQualifiedName, data);
        }
    }

    /// <summary>An object stored as its type name and serialized text.</summary>
    public class SerializedObject
    {
        public string ObjectType { get; set; }

        public string ObjectData { get; set; }

        public object Object
        {
            get { return MessageFactory.GlobalInstance.Deserialize(ObjectType, ObjectData); }
        }
    }

    /// <summary>The stored difference between two messages; here it holds the whole later message.</summary>
    public class DiffInfo
    {
        public string DataType { get; set; }

        public string Data { get; set; }
    }

    public class MessageDiffer
    {
        public object ReconstructFromDiff(object baseObject, object diff)
        {
            var info = (DiffInfo)diff;
            return MessageFactory.GlobalInstance.Deserialize(info.DataType, info.Data);
        }
    }
}
