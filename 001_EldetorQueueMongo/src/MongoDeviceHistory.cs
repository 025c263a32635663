/*
 * Describes one processing step of a device as a MongoDB and data-contract record with short BSON
 * element names. From copies DeviceHistory entries into this form, and SetOutboundMessage stores
 * an outbound message as a type name plus serialized data. OutboundObject builds the message
 * lazily. With no SourceMessage, it uses the stored message's object. Otherwise it replays the
 * source message's history for the same Grouping, in time order, up to this entry. SourceMessage
 * and Grouping must be set before OutboundObject is first read, because the result is cached and
 * never rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Connexion.Core;
using Connexion.Share;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Eldetor.Queue.Mongo
{
    [DataContract]
    public class MongoDeviceHistory
    {
        private ProcessingEventCollection m_ProcessingEvents;

        private object m_OutboundObject;
        private MessageDiffer m_MessageDiffer;

        public MongoDeviceHistory()
        {
            // Defaults the flag to true, so an instance built without assigning it reports a
            // modified message.
            DeviceModifiedMessage = true;
        }

        [DataMember(Order = 1)]
        [BsonElement("dt")]
        public DateTime DateTime { get; set; }

        [DataMember(Order = 2)]
        [BsonElement("st")]
        public QueueType Status { get; set; }

        [BsonElement("dk")]
        [DataMember(Order = 3)]
        public Guid DeviceKey { get; set; }

        [DataMember(Order = 4)]
        [BsonElement("om")]
        public SerializedObject OutboundMessage { get; set; }

        [BsonElement("et")]
        [DataMember(Order = 5)]
        public long ElapsedTime { get; set; }

        [DataMember(Order = 6)]
        [BsonElement("ev")]
        public ProcessingEventCollection Events
        {
            // Created on first read, so the getter never returns null; the private setter lets a
            // serializer assign a stored collection.
            get { return m_ProcessingEvents ?? (m_ProcessingEvents = new ProcessingEventCollection()); }
            private set { m_ProcessingEvents = value; }
        }

        [BsonElement("mod")]
        [DataMember(Order = 7)]
        public bool DeviceModifiedMessage { get; set; }

        [BsonIgnore]
        public string ExecutionDateTimeUTC
        {
            // DateTime.MinValue counts as unset and yields an empty string; any other value is
            // converted to local time before formatting.
            get { return DateTime == DateTime.MinValue ? string.Empty : DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"); }
        }

        [BsonIgnore]
        public string MessageType
        {
            // Reading this forces OutboundObject, which may run the full history replay.
            get { return OutboundObject == null ? null : OutboundObject.GetType().Name; }
        }

        [BsonIgnore]
        public object InboundMessage { get; set; }

        [BsonIgnore]
        public int Grouping { get; set; }

        public static List<MongoDeviceHistory> From(List<DeviceHistory> history)
        {
            var result = new List<MongoDeviceHistory>(history.Count);
            foreach (var oldDeviceHistory in history)
            {
                var newDeviceHistory = result.AddWithReturn(new MongoDeviceHistory { DateTime = oldDeviceHistory.DateTime, Status = oldDeviceHistory.Status, DeviceKey = oldDeviceHistory.DeviceKey, OutboundMessage = oldDeviceHistory.OutboundMessage, ElapsedTime = oldDeviceHistory.ElapsedTime, DeviceModifiedMessage = oldDeviceHistory.DeviceModifiedMessage });
                // The old entry's events are added into the new entry's own collection rather than
                // sharing the old collection object.
                newDeviceHistory.Events.AddRange(oldDeviceHistory.Events);
            }
            return result;
        }

        public void SetOutboundMessage(Type type, string data)
        {
            // An assembly-qualified name begins with the type's full name, which
            // ReconstructMessage relies on when it tests for DiffInfo with StartsWith.
            OutboundMessage = new SerializedObject { ObjectType = type.AssemblyQualifiedName, ObjectData = data };
        }

        [BsonIgnore]
        public MongoMessage SourceMessage { get; set; }

        [BsonIgnore]
        public object OutboundObject
        {
            get { return m_OutboundObject ?? (m_OutboundObject = ReconstructMessage()); }
        }

        [BsonIgnore]
        private MessageDiffer MessageDiffer
        {
            get { return m_MessageDiffer ?? (m_MessageDiffer = new MessageDiffer()); }
        }

        private object ReconstructMessage()
        {
            // Without a source message, the stored outbound message's object is the result, or
            // null when none is stored.
            if (SourceMessage == null) return OutboundMessage == null ? null : OutboundMessage.Object;
            // reconstruct the starting object from a previous serialized object assigned as Object;
            object outboundObject = SourceMessage.Object;
            var diffInfoTypeName = typeof(DiffInfo).FullName;
            // Worked example: group entries A (full message), B (diff) and C (diff). For B, the
            // loop takes A's object, applies B's diff and stops, so C is not applied. If this
            // entry is not in the list, every entry of the group is applied.
            foreach (var deviceHistory in SourceMessage.ProcessingHistory.Where(p => p.Grouping == Grouping).OrderBy(p=>p.DateTime))
            {
                if (deviceHistory.OutboundMessage == null) continue;
                // Entries that are not diffs replace the running object outright; diff entries are
                // applied to it through MessageDiffer.
                if (!deviceHistory.OutboundMessage.ObjectType.StartsWith(diffInfoTypeName,StringComparison.InvariantCultureIgnoreCase))
                {
                    outboundObject = deviceHistory.OutboundMessage.Object;
                }
                else
                {
                    outboundObject = MessageDiffer.ReconstructFromDiff(outboundObject, deviceHistory.OutboundMessage.Object);
                }
                // Reference equality stops the replay at this exact instance, so later steps of
                // the group never affect its result.
                if (ReferenceEquals(deviceHistory, this)) break;
            }
            return outboundObject;
        }
    }
}
