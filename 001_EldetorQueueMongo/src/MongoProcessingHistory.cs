/*
 * Stores a list of MongoDeviceHistory entries as its own MongoDB document with short element
 * names, linked by MessageObjectId to a message's ObjectId.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Eldetor.Queue.Mongo
{
    [DataContract]
    public class MongoProcessingHistory
    {
        /// <summary>
        /// BsonId makes this property the document's _id.
        /// </summary>
        [BsonId]
        [DataMember]
        public ObjectId ObjectId { get; set; }

        [BsonElement("mid")]
        [DataMember]
        public ObjectId MessageObjectId { get; set; }

        [BsonElement("eh")]
        [DataMember]
        public List<MongoDeviceHistory> ExecutionHistory { get; set; }
    }
}
