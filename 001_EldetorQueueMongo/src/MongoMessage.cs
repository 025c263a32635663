using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Connexion.Core;
using Connexion.Share;
using Connexion.Queue.Entity;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// A queued message as one document of the queue's message collection. Its processing
    /// histories live in their own collection and are loaded into ProcessingHistories on request.
    /// </summary>
    public class MongoMessage : Message, ISerializableMessage, INotifyPropertyChanged
    {
        private List<MongoKeyword> m_Keywords;
        private List<MongoProcessingHistory> m_ProcessingHistories;
        private List<MongoDeviceHistory> m_ProcessingHistory;
        private int m_ProcessingHistoryCount;
        private bool m_ProcessingHistorySortAsc;
        private MongoDeviceHistory m_SelectedProcessingHistory;
        private bool m_IsProcessingHistoryExpanded;
        private MongoMessageAttachmentCollection m_Attachments;
        private object m_Object;

        public event PropertyChangedEventHandler PropertyChanged;

        [BsonId]
        public ObjectId ObjectId { get; set; }

        [BsonElement("data")]
        public string Data { get; set; }

        public string DataType { get; set; }

        public int DataSize { get; set; }

        /// <summary>
        /// Reserved keywords (keys "__1" to "__6") and free keywords (keys "0", "1", ...). Setting
        /// the list also sets the engine entity's reserved fields and its space-separated Keywords.
        /// </summary>
        public new List<MongoKeyword> Keywords
        {
            get { return m_Keywords; }
            set
            {
                m_Keywords = value;
                var free = new List<string>();
                foreach (var keyword in value ?? new List<MongoKeyword>())
                {
                    if (keyword.Key == QueueDevice.Keyword_MessageIdentifier)
                        MessageIdentifier = keyword.Value;
                    else if (keyword.Key == QueueDevice.Keyword_AccountNumber)
                        AccountNumber = keyword.Value;
                    else if (keyword.Key == QueueDevice.Keyword_MessageType)
                        MessageType = keyword.Value;
                    else if (keyword.Key == QueueDevice.Keyword_PatientId)
                        PatientId = keyword.Value;
                    else if (keyword.Key == QueueDevice.Keyword_ExamId)
                        ExamId = keyword.Value;
                    else if (keyword.Key != QueueDevice.Keyword_MessageDateTime)
                        free.Add(keyword.Value);
                }
                base.Keywords = string.Join(" ", free);
            }
        }

        public byte[] AttachmentBytes
        {
            get { return AttachmentDataBytes; }
            set { AttachmentDataBytes = value; }
        }

        public byte[] ChildBytes { get; set; }

        public List<ObjectId> ChildObjectIds { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public DateTime? ModifiedDateTime { get; set; }

        public bool? HasProcessingHistory { get; set; }

        public Guid? SourceDeviceKey { get; set; }

        public string SourceUri { get; set; }

        [BsonIgnore]
        public List<MongoProcessingHistory> ProcessingHistories
        {
            get { return m_ProcessingHistories ?? (m_ProcessingHistories = new List<MongoProcessingHistory>()); }
            set { m_ProcessingHistories = value; }
        }

        /// <summary>
        /// The entries of every processing run in one list, in time order as ProcessingHistorySortAsc
        /// asks, each marked with its run number (Grouping, from 1) and this message. The list is
        /// kept until runs are added or the order changes, so its entries stay the same objects.
        /// </summary>
        [BsonIgnore]
        public new List<MongoDeviceHistory> ProcessingHistory
        {
            get
            {
                if (m_ProcessingHistory == null || m_ProcessingHistoryCount != ProcessingHistories.Count || m_ProcessingHistorySortAsc != ProcessingHistorySortAsc)
                {
                    var entries = ProcessingHistories.SelectMany((run, i) => (run.ExecutionHistory ?? new List<MongoDeviceHistory>()).Select(h =>
                    {
                        h.Grouping = i + 1;
                        h.SourceMessage = this;
                        return h;
                    }));
                    m_ProcessingHistory = (ProcessingHistorySortAsc ? entries.OrderBy(h => h.DateTime) : entries.OrderByDescending(h => h.DateTime)).ToList();
                    m_ProcessingHistoryCount = ProcessingHistories.Count;
                    m_ProcessingHistorySortAsc = ProcessingHistorySortAsc;
                }
                return m_ProcessingHistory;
            }
        }

        /// <summary>
        /// The order of ProcessingHistory; a change tells the history grid to read ProcessingHistory again.
        /// </summary>
        [BsonIgnore]
        public override bool ProcessingHistorySortAsc
        {
            get { return base.ProcessingHistorySortAsc; }
            set
            {
                if (base.ProcessingHistorySortAsc == value) return;
                base.ProcessingHistorySortAsc = value;
                RaisePropertyChanged("ProcessingHistory");
            }
        }

        [BsonIgnore]
        public MongoDeviceHistory SelectedProcessingHistory
        {
            get { return m_SelectedProcessingHistory; }
            set
            {
                m_SelectedProcessingHistory = value;
                RaisePropertyChanged("SelectedProcessingHistory");
            }
        }

        [BsonIgnore]
        public bool IsProcessingHistoryExpanded
        {
            get { return m_IsProcessingHistoryExpanded; }
            set
            {
                m_IsProcessingHistoryExpanded = value;
                RaisePropertyChanged("IsProcessingHistoryExpanded");
            }
        }

        [BsonIgnore]
        public bool FocusInDetailGrid { get; set; }

        [BsonIgnore]
        public DateTime LocalCreatedDateTime
        {
            get { return CreatedDateTime.ToLocalTime(); }
        }

        /// <summary>
        /// Time from queueing to the last status change; null until the message is changed.
        /// </summary>
        [BsonIgnore]
        public TimeSpan? MessageLatency
        {
            get { return ModifiedDateTime - CreatedDateTime; }
        }

        [BsonIgnore]
        public MongoMessageAttachmentCollection Attachments
        {
            get { return m_Attachments ?? (m_Attachments = new MongoMessageAttachmentCollection(this)); }
        }

        /// <summary>
        /// The message rebuilt from Data by its DataType, once; ClearMessageObject drops it.
        /// </summary>
        [BsonIgnore]
        public object Object
        {
            get { return m_Object ?? (m_Object = MessageFactory.GlobalInstance.Deserialize(DataType, Data)); }
        }

        public void ClearMessageObject()
        {
            m_Object = null;
        }

        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One keyword of a stored message.
    /// </summary>
    public class MongoKeyword
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
