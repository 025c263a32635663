/*
 * Request object that carries message query criteria, with each property exposed to data contract
 * serialization through its DataMember attribute.
 */
using Connexion.Core;
using MongoDB.Bson;
using System;
using System.Runtime.Serialization;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Under DataContract, only members marked DataMember are serialized, so any new property needs
    /// that attribute to travel with the request.
    /// </summary>
    [DataContract]
    public class MongoMessageQueryRequest: NotifyBase
    {
        [DataMember]
        public Guid DeviceKey { get; set; }

        [DataMember]
        public ObjectId MessageId { get; set; }

        [DataMember]
        public Int32 Count { get; set; }

        [DataMember]
        public SortOrder SortOrder { get; set; }

        /// <summary>
        /// Nullable, so a range bound can be left unset instead of holding DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? StartRange { get; set; }

        [DataMember]
        public DateTime? EndRange { get; set; }

        /// <summary>
        /// Nullable enum, so the request can leave the queue type unspecified.
        /// </summary>
        [DataMember]
        public QueueType? QueueType { get; set; }

        [DataMember]
        public String MessageIdentifier { get; set; }

        [DataMember]
        public String MessageType { get; set; }

        [DataMember]
        public Guid? CorrelationKey { get; set; }

        [DataMember]
        public String PatientId { get; set; }

        [DataMember]
        public String AccountNumber { get; set; }

        [DataMember]
        public String ExamId { get; set; }

        [DataMember]
        public String Keywords { get; set; }

        [DataMember]
        public String FreeText { get; set; }

        [DataMember]
        public QueryOptions QueryOptions { get; set; }

        /// <summary>
        /// Unlike PagingDateTime, this ObjectId is a non-nullable struct, so it holds its default
        /// value when unset.
        /// </summary>
        [DataMember]
        public ObjectId PagingId { get; set; }

        [DataMember]
        public DateTime? PagingDateTime { get; set; }
    }
}
