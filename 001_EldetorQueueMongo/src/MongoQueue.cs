using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Share;
using Connexion.Queue.Entity;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// The message store of one queue device: a message collection and a processing history
    /// collection, both named from the device key, in the configured database. New messages and
    /// result updates are written in batches; Stop writes what is still buffered.
    /// </summary>
    public class MongoQueue
    {
        private static readonly QueueType[] m_CountedQueueTypes = { QueueType.Queued, QueueType.Processing, QueueType.Sent, QueueType.Error, QueueType.Filtered, QueueType.Rejected };

        private readonly object m_SyncRoot = new object();
        private readonly QueueDeviceConfiguration m_Configuration;
        private readonly IMongoDatabase m_Database;
        private readonly string m_MessageCollectionName;
        private readonly string m_ProcessingHistoryCollectionName;
        private readonly MongoBuffer<MongoMessage> m_MessageBuffer;
        private readonly MongoBuffer<StoreResultsWrapper> m_ResultBuffer;
        private DeviceStatistic m_DeviceStatistic = new DeviceStatistic();

        static MongoQueue()
        {
            // Of the engine entity that MongoMessage derives from, only these members are stored;
            // its string Keywords and the reserved fields are rebuilt from the stored keywords.
            if (!BsonClassMap.IsClassMapRegistered(typeof(Message)))
                BsonClassMap.RegisterClassMap<Message>(cm =>
                {
                    cm.MapProperty(m => m.QueueType);
                    cm.MapProperty(m => m.CorrelationKey);
                    cm.MapProperty(m => m.AttachmentSize);
                });
        }

        public MongoQueue(Guid deviceKey, QueueDeviceConfiguration configuration)
        {
            m_Configuration = configuration;
            m_Database = new MongoClient(string.Format("mongodb://{0}:{1}", configuration.MongoHost, configuration.MongoPort)).GetDatabase(configuration.MongoDatabaseName);
            m_MessageCollectionName = "Messages_" + deviceKey.ToString("N");
            m_ProcessingHistoryCollectionName = "ProcessingHistory_" + deviceKey.ToString("N");
            m_MessageBuffer = new MongoBuffer<MongoMessage>(messages => MessageCollection.InsertManyAsync(messages), configuration, TimeSpan.FromSeconds(1));
            m_ResultBuffer = new MongoBuffer<StoreResultsWrapper>(UpdateResults, configuration, TimeSpan.FromSeconds(1));
            ProvisionCollections().Wait();
        }

        public IMongoCollection<MongoMessage> MessageCollection { get; private set; }

        public IMongoCollection<MongoProcessingHistory> ProcessingHistoryCollection { get; private set; }

        public DeviceStatistic DeviceStatistic
        {
            get { return m_DeviceStatistic; }
        }

        public IMongoDatabase GetDatabase()
        {
            return m_Database;
        }

        public async Task Initialize()
        {
            await ProvisionCollections().ConfigureAwait(false);
            await RecalcStatistics().ConfigureAwait(false);
        }

        /// <summary>
        /// Gets both collections; a collection that does not exist, or was dropped, is created by
        /// its first write.
        /// </summary>
        public Task ProvisionCollections()
        {
            MessageCollection = m_Database.GetCollection<MongoMessage>(m_MessageCollectionName);
            ProcessingHistoryCollection = m_Database.GetCollection<MongoProcessingHistory>(m_ProcessingHistoryCollectionName);
            return Task.FromResult(0);
        }

        public void Start()
        {
            m_MessageBuffer.Start();
            m_ResultBuffer.Start();
        }

        public void Stop()
        {
            m_MessageBuffer.Flush().Wait();
            m_ResultBuffer.Flush().Wait();
        }

        /// <summary>
        /// Counts the stored messages of each status. Buffered messages are written first so that
        /// they are counted.
        /// </summary>
        public async Task RecalcStatistics()
        {
            await m_MessageBuffer.Flush().ConfigureAwait(false);
            var counts = new Dictionary<QueueType, long>();
            foreach (var queueType in m_CountedQueueTypes)
                counts[queueType] = await MessageCollection.CountAsync(Query<MongoMessage>.EQ(m => m.QueueType, queueType)).ConfigureAwait(false);

            m_DeviceStatistic = new DeviceStatistic
            {
                QueuedCount = counts[QueueType.Queued],
                ProcessingCount = counts[QueueType.Processing],
                SentCount = counts[QueueType.Sent],
                ErrorCount = counts[QueueType.Error],
                FilteredCount = counts[QueueType.Filtered],
                RejectedCount = counts[QueueType.Rejected]
            };
        }

        /// <summary>
        /// Queues the message of a context. When devices before the queue left history (hasError),
        /// that history is stored with the message.
        /// </summary>
        public async Task QueueMessage(MessageContext context, bool hasError)
        {
            var message = PrepareMessageForStorage(context);
            if (hasError)
            {
                message.ObjectId = ObjectId.GenerateNewId();
                message.HasProcessingHistory = true;
                await StoreProcessingHistory(message.ObjectId, context).ConfigureAwait(false);
            }
            await QueueMessage(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Buffers a prepared message for insertion; a message without id gets one when it is
        /// written.
        /// </summary>
        public async Task QueueMessage(MongoMessage message)
        {
            await m_MessageBuffer.Enqueue(message, message.DataSize + message.AttachmentSize).ConfigureAwait(false);
            CountStatus(message.QueueType, 1);
        }

        /// <summary>
        /// Takes up to BatchSize Queued or Rejected messages, oldest first, marks each as Processing
        /// and hands it to onMessage. Returns how many were taken; 0 means the queue is empty.
        /// </summary>
        public async Task<int> DequeueMessages(Func<MongoMessage, Task> onMessage, CancellationToken token)
        {
            await m_MessageBuffer.Flush().ConfigureAwait(false);
            var messages = await MessageCollection.Find(Query<MongoMessage>.In(m => m.QueueType, new[] { QueueType.Queued, QueueType.Rejected }))
                .Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId))
                .Limit(m_Configuration.BatchSize)
                .ToListAsync().ConfigureAwait(false);

            foreach (var message in messages)
            {
                token.ThrowIfCancellationRequested();

                var claim = new UpdateBuilder<MongoMessage>();
                claim.Set(m => m.QueueType, QueueType.Processing);
                await MessageCollection.UpdateManyAsync(Query<MongoMessage>.EQ(m => m.ObjectId, message.ObjectId), claim).ConfigureAwait(false);
                CountStatus(message.QueueType, -1);
                CountStatus(QueueType.Processing, 1);
                message.QueueType = QueueType.Processing;

                await onMessage(message).ConfigureAwait(false);
            }

            await m_ResultBuffer.Flush().ConfigureAwait(false);
            return messages.Count;
        }

        /// <summary>
        /// Stores the outcome of processing: a message without id (synchronous mode) is stored
        /// whole with the context's status, otherwise its status and modified time are updated.
        /// Returns the message's id.
        /// </summary>
        public async Task<ObjectId> StoreResults(MessageContext context, MongoMessage message, bool storeProcessingHistory)
        {
            if (message.ObjectId == ObjectId.Empty)
            {
                message = PrepareMessageForStorage(context);
                message.ObjectId = ObjectId.GenerateNewId();
                message.QueueType = context.QueueType;
                message.ModifiedDateTime = DateTime.UtcNow;
                message.HasProcessingHistory = storeProcessingHistory;
                await QueueMessage(message).ConfigureAwait(false);
            }
            else
            {
                var update = new UpdateBuilder<MongoMessage>();
                update.Set(m => m.QueueType, context.QueueType);
                update.CurrentDate(m => m.ModifiedDateTime);
                if (storeProcessingHistory)
                    update.Set(m => m.HasProcessingHistory, true);
                await m_ResultBuffer.Enqueue(new StoreResultsWrapper(message.ObjectId, update), 1).ConfigureAwait(false);
                CountStatus(message.QueueType, -1);
                CountStatus(context.QueueType, 1);
                message.QueueType = context.QueueType;
            }

            if (storeProcessingHistory)
                await StoreProcessingHistory(message.ObjectId, context).ConfigureAwait(false);
            return message.ObjectId;
        }

        /// <summary>
        /// Builds the document of a context's message: its data by factory type, the reserved
        /// keywords (the message date as ticks) followed by the free keywords keyed "0", "1", ...,
        /// and its attachments. The message is ready to queue.
        /// </summary>
        public static MongoMessage PrepareMessageForStorage(MessageContext context)
        {
            Type dataType = null;
            var data = MessageFactory.GlobalInstance.Serialize(context.Message, ref dataType);

            var keywords = new List<MongoKeyword>();
            AddKeyword(keywords, QueueDevice.Keyword_MessageIdentifier, context.MessageIdentifier);
            AddKeyword(keywords, QueueDevice.Keyword_AccountNumber, context.AccountNumber);
            AddKeyword(keywords, QueueDevice.Keyword_MessageType, context.MessageType);
            AddKeyword(keywords, QueueDevice.Keyword_PatientId, context.PatientId);
            AddKeyword(keywords, QueueDevice.Keyword_ExamId, context.ExamId);
            if (context.MessageDateTime != null)
                AddKeyword(keywords, QueueDevice.Keyword_MessageDateTime, context.MessageDateTime.Value.Ticks.ToString());
            for (var i = 0; i < context.Keywords.Count; i++)
                AddKeyword(keywords, i.ToString(), context.Keywords[i]);

            var message = new MongoMessage
            {
                CreatedDateTime = DateTime.UtcNow,
                Data = data,
                DataSize = data.Length,
                DataType = dataType.FullName,
                Keywords = keywords,
                CorrelationKey = context.CorrelationKey,
                QueueType = QueueType.Queued
            };
            message.Attachments.Import(context.Attachments);
            message.Attachments.Save();
            return message;
        }

        private static void AddKeyword(List<MongoKeyword> keywords, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                keywords.Add(new MongoKeyword { Key = key, Value = value });
        }

        private Task StoreProcessingHistory(ObjectId messageObjectId, MessageContext context)
        {
            var history = new MongoProcessingHistory { MessageObjectId = messageObjectId, ExecutionHistory = MongoDeviceHistory.From(context.ExecutionHistory) };
            return ProcessingHistoryCollection.InsertManyAsync(new[] { history });
        }

        private Task UpdateResults(List<StoreResultsWrapper> results)
        {
            var updates = results.Select(r => new UpdateOneModel<MongoMessage>(Query<MongoMessage>.EQ(m => m.ObjectId, r.ObjectId), r.UpdateBuilder)).ToList();
            return MessageCollection.BulkWriteAsync(updates, new BulkWriteOptions { IsOrdered = false });
        }

        private void CountStatus(QueueType queueType, long change)
        {
            lock (m_SyncRoot)
            {
                var statistic = m_DeviceStatistic;
                switch (queueType)
                {
                    case QueueType.Queued: statistic.QueuedCount += change; break;
                    case QueueType.Processing: statistic.ProcessingCount += change; break;
                    case QueueType.Sent: statistic.SentCount += change; break;
                    case QueueType.Error: statistic.ErrorCount += change; break;
                    case QueueType.Filtered: statistic.FilteredCount += change; break;
                    case QueueType.Rejected: statistic.RejectedCount += change; break;
                }
            }
        }
    }
}
