/*
 * Carries one page of MongoMessage query results as a data contract, together with the total match
 * count and the ObjectId and time values of the paging position.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MongoDB.Bson;

namespace Eldetor.Queue.Mongo
{
    [DataContract]
    public class MongoMessageQueryResponse
    {
        private List<MongoMessage> m_Messages;

        [DataMember]
        public List<MongoMessage> Messages
        {
            // Created on first read, so the getter never returns null, even after null has been
            // assigned.
            get { return m_Messages ?? (m_Messages = new List<MongoMessage>()); }
            set { m_Messages = value; }
        }

        [DataMember]
        public int TotalMatches { get; set; }

        [DataMember]
        public ObjectId PagingId { get; set; }

        [DataMember]
        public DateTime PagingDateTime { get; set; }
    }
}
