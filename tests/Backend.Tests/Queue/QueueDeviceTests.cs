/*
 * Runs a queue device end to end against a MongoDB database of its own. Each test loads a
 * configuration, posts generated HL7 exams from this class, and checks the stored rows through the
 * device's query, status, purge, copy and statistic calls. The helpers Start, Post, Dequeue, Query
 * and Single all work on the three fields wired in the constructor. Start must run before posting,
 * since it gives the device its database. Dequeue moves messages by hand, so what reaches the next
 * device depends only on when a test calls it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Core.HL7;
using Connexion.Share;
using Eldetor.Queue.Mongo;
using MongoDB.Bson;
using VelreVan.DataGeneration;
using Xunit;

namespace Backend.Tests.Queue
{
    /// <summary>
    /// Each test puts a queue device on a channel between a poster and a next device, as the host
    /// does, with a database of its own. The poll loop names a WPF type and is kept from running by a
    /// long empty-queue sleep; tests dequeue through MongoQueue.DequeueMessages instead.
    /// </summary>
    public class QueueDeviceTests
    {
        /// <summary>
        /// Makes a new exam on each call; tests compare stored rows with its ToString text and its
        /// MSH-10 control ID.
        /// </summary>
        private readonly HL7MessageDataGeneration m_Generation = new HL7MessageDataGeneration();
        /// <summary>
        /// The channel returns this entry when the test instance itself is added first, so every
        /// post enters the channel ahead of the queue device.
        /// </summary>
        private readonly MessageChannelDevice m_Source;
        /// <summary>
        /// A stub after the queue that records or throws, so each test reads the forwarding result
        /// straight from its list.
        /// </summary>
        private readonly NextDevice m_Next = new NextDevice();
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts with an unloaded
        /// device and an empty Received list.
        /// </summary>
        private readonly QueueDevice m_Device = new QueueDevice();

        public QueueDeviceTests()
        {
            // The order of AddDevice calls sets the route: poster, then queue, then next device,
            // which receives what the queue forwards.
            var channel = new MessageChannel("test");
            m_Source = channel.AddDevice(this);
            channel.AddDevice(m_Device);
            channel.AddDevice(m_Next);
        }

        private void Start(bool synchronous = false)
        {
            // A Guid-based database name per call keeps tests from seeing each other's rows. The
            // one-hour EmptyQueueSleepTime keeps the poll loop asleep so that only Dequeue moves
            // messages. Passing synchronous=true makes posts run through to the next device at
            // once.
            m_Device.Load(Serialization.Serialize(new QueueDeviceConfiguration { MongoDatabaseName = "test" + Guid.NewGuid().ToString("N"), EmptyQueueSleepTime = 3600000, IsSynchronous = synchronous }));
            m_Device.Start();
        }

        private async Task<MessageContext> Post(HL7Message message, string keyword = null, Guid? correlationKey = null)
        {
            // Creating the context from the source entry ties it to the channel before it is
            // posted.
            var context = (MessageContext)m_Source.CreateMessageContext(message);
            // At most one keyword string is added as given, so "alpha beta" is stored as a single
            // keyword rather than split.
            if (keyword != null)
                context.Keywords.Add(keyword);
            // The correlation key is set even when null, leaving it empty for posts that pass
            // none.
            context.CorrelationKey = correlationKey;
            await m_Source.PostOnChannelAsync(context);
            // The context is returned so callers can compare its MessageIdentifier, PatientId,
            // AccountNumber and ExamId with the stored rows.
            return context;
        }

        private Task<int> Dequeue()
        {
            // Runs one dequeue pass with the device's own handler and returns how many messages it
            // took; a pass with nothing eligible returns 0.
            return m_Device.MongoQueue.DequeueMessages(m_Device.OnDequeueMessage, CancellationToken.None);
        }

        private async Task<List<MongoMessage>> Query(MongoMessageQueryRequest request)
        {
            // A Count of 0 becomes 100 so callers can leave it unset. Only the message list comes
            // back, without the total count or the paging id.
            request.Count = request.Count == 0 ? 100 : request.Count;
            return (await m_Device.QueryMessagesAsync(request)).Messages;
        }

        private async Task<MongoMessage> Single(ObjectId id)
        {
            // Single() throws when the id matches no row or more than one, so it also checks that
            // the row exists exactly once.
            return (await Query(new MongoMessageQueryRequest { MessageId = id })).Single();
        }

        /// <summary>
        /// In asynchronous mode a post is stored instead of forwarded. The next device gets
        /// nothing, and the one row is Queued with its text, type name, keywords and attachment.
        /// </summary>
        [Fact]
        public async Task AsynchronousModeStoresTheMessageAsQueued()
        {
            Start();
            var message = m_Generation.GenerateExam();
            var context = (MessageContext)m_Source.CreateMessageContext(message);
            context.Keywords.Add("alpha");
            context.Attachments.Add("note.txt", "attached text");

            await m_Source.PostOnChannelAsync(context);
            m_Device.Stop();

            Assert.Empty(m_Next.Received);
            // IncludeMessageData is what fills Data; the paging test shows Data left null without
            // it.
            var stored = (await Query(new MongoMessageQueryRequest { QueryOptions = QueryOptions.IncludeMessageData })).Single();
            Assert.Equal(QueueType.Queued, stored.QueueType);
            Assert.Equal(message.ToString(), stored.Data);
            Assert.Equal("Connexion.Share.HL7MessageFactory", stored.DataType);
            // Six keys with a double-underscore prefix come first, and the caller's keyword comes
            // last under key "0"; the order of all seven is checked.
            Assert.Equal(new[] { "__1", "__2", "__3", "__4", "__5", "__6", "0" }, stored.Keywords.Select(k => k.Key));
            Assert.Equal(message.MSH.MessageControlID_10.Value, stored.MessageIdentifier);
            Assert.Equal("alpha", stored.Keywords.Last().Value);
            // The attachment is read back through its stream, so the stored bytes must hold the
            // original text.
            Assert.Equal("attached text", new StreamReader(stored.Attachments["note.txt"].GetStream()).ReadToEnd());

            // Attachments imported next to the stored ones are written by the next Save.
            var more = new MessageAttachmentCollection();
            more.Add("more.txt", "more text");
            stored.Attachments.Import(more);
            stored.Attachments.Save();
            // A new MongoMessage built only from AttachmentBytes reads the saved blob back. A
            // count of 2 shows that Save wrote both the original and the imported attachment into
            // the bytes.
            Assert.Equal(2, new MongoMessage { AttachmentBytes = stored.AttachmentBytes }.Attachments.Count);
        }

        /// <summary>
        /// Messages leave oldest first. A failure is kept as Error with a processing history, and a
        /// message set to Rejected is taken again by the next pass.
        /// </summary>
        [Fact]
        public async Task DequeuedMessagesGoToTheNextDeviceOldestFirstAndTheirResultsAreStored()
        {
            Start();
            var first = await Post(m_Generation.GenerateExam());
            var second = await Post(m_Generation.GenerateExam());

            // Both queued messages go in one pass; the next pass finds none because sent messages
            // are no longer Queued.
            Assert.Equal(2, await Dequeue());
            Assert.Equal(new[] { first.MessageIdentifier, second.MessageIdentifier }, m_Next.Received.Select(c => c.MessageIdentifier));
            Assert.Equal(0, await Dequeue());

            // With Fail set, the next device throws; the pass still counts the message as taken
            // and stores it as Error.
            m_Next.Fail = true;
            var failing = await Post(m_Generation.GenerateExam());
            Assert.Equal(1, await Dequeue());
            var messages = await Query(new MongoMessageQueryRequest());
            // A query with no sort order returns rows in posting order here, so index 2 is the
            // failed message.
            Assert.Equal(new[] { QueueType.Sent, QueueType.Sent, QueueType.Error }, messages.Select(m => m.QueueType));
            Assert.True(messages[2].HasProcessingHistory);
            Assert.All(messages, m => Assert.NotNull(m.ModifiedDateTime));

            // Reprocessing sets a message to Rejected, and the next pass takes it again.
            m_Next.Fail = false;
            // The Rejected message is taken by the next pass, which now succeeds, so the same row
            // turns Sent and the next device's last receipt is the failed message.
            await m_Device.ChangeMessageStatusAsync(new[] { messages[2].ObjectId }, QueueType.Rejected);
            Assert.Equal(1, await Dequeue());
            Assert.Equal(failing.MessageIdentifier, m_Next.Received.Last().MessageIdentifier);
            Assert.Equal(QueueType.Sent, (await Single(messages[2].ObjectId)).QueueType);
            m_Device.Stop();
        }

        /// <summary>
        /// In synchronous mode the post runs through the channel before it returns. The context is
        /// marked saved and the same context object reaches the next device, while the Sent result
        /// is stored afterwards.
        /// </summary>
        [Fact]
        public async Task SynchronousModeSavesTheMessageAndStoresItsResultAfterTheChannel()
        {
            Start(synchronous: true);
            var context = await Post(m_Generation.GenerateExam());

            Assert.True(context.IsSaved);
            Assert.Same(context, m_Next.Received.Single());
            // The Sent status lands after the channel finishes, so the test polls the statistic up
            // to 100 times at 50 ms, about five seconds, before stopping.
            for (var i = 0; i < 100 && m_Device.GetStatistic().SentCount == 0; i++)
                await Task.Delay(50);
            m_Device.Stop();
            var stored = (await Query(new MongoMessageQueryRequest())).Single();
            Assert.Equal(QueueType.Sent, stored.QueueType);
            Assert.Equal(context.MessageIdentifier, stored.MessageIdentifier);
        }

        [Fact]
        public async Task QueriesFilterSortPageAndCount()
        {
            Start();
            var correlationKey = Guid.NewGuid();
            var exams = Enumerable.Range(0, 3).Select(i => m_Generation.GenerateExam()).ToList();
            // Setting MSH-9 gives the third exam a message type the others lack, which the
            // MessageType filter and the quoted FreeText search then pick out.
            exams[2].MSH.MessageType_09.Set("ADT^A08");
            var contexts = new List<MessageContext>
            {
                await Post(exams[0], "alpha beta"),
                await Post(exams[1], "gamma", correlationKey),
                await Post(exams[2], "beta alpha")
            };
            m_Device.Stop();
            var ids = (await Query(new MongoMessageQueryRequest())).Select(m => m.ObjectId).ToList();
            // Moving only the first message to Error leaves exactly the other two for the Queued
            // filter below.
            await m_Device.ChangeMessageStatusAsync(new[] { ids[0] }, QueueType.Error);

            // A message id, then a correlation key, overrides the other filters.
            Func<MongoMessageQueryRequest, Task<IEnumerable<ObjectId>>> find = async r => (await Query(r)).Select(m => m.ObjectId);
            // The MessageId wins even though the correlation key and queue type given with it
            // would match nothing.
            Assert.Equal(new[] { ids[1] }, await find(new MongoMessageQueryRequest { MessageId = ids[1], CorrelationKey = Guid.NewGuid(), QueueType = QueueType.Error }));
            // The correlation key wins over the keyword, since "alpha" alone would also match
            // ids[0] and ids[2].
            Assert.Equal(new[] { ids[1] }, await find(new MongoMessageQueryRequest { CorrelationKey = correlationKey, Keywords = "alpha" }));
            Assert.Equal(new[] { ids[0] }, await find(new MongoMessageQueryRequest { MessageIdentifier = contexts[0].MessageIdentifier }));
            Assert.Equal(new[] { ids[1] }, await find(new MongoMessageQueryRequest { PatientId = contexts[1].PatientId }));
            Assert.Equal(new[] { ids[2] }, await find(new MongoMessageQueryRequest { AccountNumber = contexts[2].AccountNumber }));
            Assert.Equal(new[] { ids[0] }, await find(new MongoMessageQueryRequest { ExamId = contexts[0].ExamId }));
            Assert.Equal(new[] { ids[2] }, await find(new MongoMessageQueryRequest { MessageType = "ADT^A08" }));
            // Unquoted words match any keyword, ignoring case: GAMMA hits the second message and
            // alpha hits the other two.
            Assert.Equal(new[] { ids[0], ids[1], ids[2] }, await find(new MongoMessageQueryRequest { Keywords = "GAMMA alpha" }));
            // Quotes make a phrase, so "alpha beta" matches the first message but not the third's
            // "beta alpha".
            Assert.Equal(new[] { ids[0] }, await find(new MongoMessageQueryRequest { Keywords = "\"alpha beta\"" }));
            // Lowercased free text plus a word that matches nothing still finds the second
            // message, so case is ignored and the extra term does not exclude it.
            Assert.Equal(new[] { ids[1] }, await find(new MongoMessageQueryRequest { FreeText = contexts[1].MessageIdentifier.ToLowerInvariant() + " nothing" }));
            Assert.Equal(new[] { ids[2] }, await find(new MongoMessageQueryRequest { FreeText = "\"ADT^A08\"" }));
            Assert.Equal(new[] { ids[1], ids[2] }, await find(new MongoMessageQueryRequest { QueueType = QueueType.Queued }));
            // The range filters bound the message time: a start one minute ahead, or an end one
            // minute back, leaves nothing, while a window around now keeps all three.
            Assert.Empty(await find(new MongoMessageQueryRequest { StartRange = DateTime.UtcNow.AddMinutes(1) }));
            Assert.Empty(await find(new MongoMessageQueryRequest { EndRange = DateTime.UtcNow.AddMinutes(-1) }));
            Assert.Equal(ids, await find(new MongoMessageQueryRequest { StartRange = DateTime.UtcNow.AddMinutes(-1), EndRange = DateTime.UtcNow.AddMinutes(1) }));
            // Descending gives the default order reversed.
            Assert.Equal(Enumerable.Reverse(ids), await find(new MongoMessageQueryRequest { SortOrder = SortOrder.Descending }));

            // With Count 2 and IncludeTotalCount, the first page comes back with a total of 3 and
            // a PagingId equal to the last id returned; IncludeResults leaves Data null.
            var page = await m_Device.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 2, QueryOptions = QueryOptions.IncludeResults | QueryOptions.IncludeTotalCount });
            Assert.Equal(new[] { ids[0], ids[1] }, page.Messages.Select(m => m.ObjectId));
            Assert.Null(page.Messages[0].Data);
            Assert.Equal(3, page.TotalMatches);
            Assert.Equal(ids[1], page.PagingId);
            // Ascending from PagingId ids[1] returns only the rows after it, here ids[2].
            var next = await m_Device.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 2, PagingId = page.PagingId, SortOrder = SortOrder.Ascending });
            Assert.Equal(new[] { ids[2] }, next.Messages.Select(m => m.ObjectId));
            // Descending from ids[2] returns the rows before it, newest first.
            var previous = await m_Device.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 2, PagingId = ids[2], SortOrder = SortOrder.Descending });
            Assert.Equal(new[] { ids[1], ids[0] }, previous.Messages.Select(m => m.ObjectId));
        }

        /// <summary>
        /// IncludeTotalCount alone gives the count with an empty list. Histories are filled only
        /// when IncludeProcessingHistoryData is asked for.
        /// </summary>
        [Fact]
        public async Task QueryOptionsGiveTheCountAloneOrTheProcessingHistories()
        {
            Start();
            m_Next.Fail = true;
            await Post(m_Generation.GenerateExam());
            // Only the first message is dequeued and fails, so it has one history entry and the
            // second has none.
            await Dequeue();
            await Post(m_Generation.GenerateExam());
            m_Device.Stop();

            var count = await m_Device.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 100, QueryOptions = QueryOptions.IncludeTotalCount });
            Assert.Empty(count.Messages);
            Assert.Equal(2, count.TotalMatches);
            var messages = await Query(new MongoMessageQueryRequest { QueryOptions = QueryOptions.IncludeResults | QueryOptions.IncludeProcessingHistoryData });
            Assert.Equal(QueueType.Error, messages[0].ProcessingHistories.Single().ExecutionHistory.Single().Status);
            Assert.Empty(messages[1].ProcessingHistories);
            // Without the history option, every message's history list comes back empty.
            Assert.Empty((await Query(new MongoMessageQueryRequest())).SelectMany(m => m.ProcessingHistories));
        }

        /// <summary>
        /// A copy is a new row in the target queue, with its own id, set to Queued, and carrying
        /// the original's data and identifier; the source keeps both originals.
        /// </summary>
        [Fact]
        public async Task CopyingAQueryPutsQueuedCopiesInTheTargetQueue()
        {
            Start();
            await Post(m_Generation.GenerateExam());
            await Post(m_Generation.GenerateExam());
            m_Device.Stop();
            var originals = await Query(new MongoMessageQueryRequest { QueryOptions = QueryOptions.IncludeMessageData });
            await m_Device.ChangeMessageStatusAsync(new[] { originals[1].ObjectId }, QueueType.Error);
            var target = new QueueDevice();
            new MessageChannel("target").AddDevice(target);
            // The target reuses the source's serialized configuration, database name included, yet
            // each device's queries see only its own rows.
            target.Load(Serialization.Serialize(m_Device.Configuration));

            // Invoked by name through DeviceUIParams with a filter and the target's DeviceKey;
            // only the original set to Error matches.
            await new DeviceUIParams(m_Device).InvokeAsyncMethod("CopyMessagesToQueueAsync", new MongoMessageQueryRequest { QueueType = QueueType.Error }, target.DeviceKey);

            var copy = (await target.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 10, QueryOptions = QueryOptions.IncludeMessageData })).Messages.Single();
            Assert.NotEqual(originals[1].ObjectId, copy.ObjectId);
            Assert.Equal(QueueType.Queued, copy.QueueType);
            Assert.Equal(originals[1].Data, copy.Data);
            Assert.Equal(originals[1].MessageIdentifier, copy.MessageIdentifier);
            Assert.Equal(2, (await Query(new MongoMessageQueryRequest())).Count);
        }

        [Fact]
        public async Task MessageDetailCarriesTheProcessingHistories()
        {
            Start();
            m_Next.Fail = true;
            var context = await Post(m_Generation.GenerateExam());
            await Dequeue();
            var id = (await Query(new MongoMessageQueryRequest())).Single().ObjectId;

            // The detail comes with the message text and histories without any query option.
            var detail = await m_Device.GetMessageDetailAsync(id);

            Assert.Equal(context.Message.ToString(), detail.Data);
            var history = detail.ProcessingHistories.Single().ExecutionHistory.Single();
            // The one execution entry names the next device and the Error status, and its single
            // event holds the text of the exception NextDevice threw.
            Assert.Equal(m_Next.DeviceKey, history.DeviceKey);
            Assert.Equal(QueueType.Error, history.Status);
            Assert.Contains("next device failed", history.Events.Single().Message);
            Assert.Null(history.MessageType);
            // Each ProcessingHistory entry points back at the detail object itself.
            Assert.Same(detail, detail.ProcessingHistory.Single().SourceMessage);
            // An id with no row gives null rather than an exception.
            Assert.Null(await m_Device.GetMessageDetailAsync(ObjectId.GenerateNewId()));
            m_Device.Stop();
        }

        /// <summary>
        /// Uses no database: a MongoMessage built in memory shows ProcessingHistory newest first
        /// until the sort flag is set.
        /// </summary>
        [Fact]
        public void FlippingTheHistoryOrderThroughTheEngineMessageTellsTheGridAndReversesTheHistory()
        {
            var earlier = new MongoDeviceHistory { DateTime = DateTime.UtcNow.AddMinutes(-1) };
            var later = new MongoDeviceHistory { DateTime = DateTime.UtcNow };
            var message = new MongoMessage();
            message.ProcessingHistories.Add(new MongoProcessingHistory { ExecutionHistory = new List<MongoDeviceHistory> { earlier, later } });
            var changed = new List<string>();
            message.PropertyChanged += (o, e) => changed.Add(e.PropertyName);
            // By default the entries are ordered by DateTime descending, so later comes before
            // earlier.
            Assert.Equal(new[] { later, earlier }, message.ProcessingHistory);

            // The view model flips the flag on its selected messages as the engine's Message.
            ((Connexion.Queue.Entity.Message)message).ProcessingHistorySortAsc = true;

            // Setting the flag through the cast raises a single PropertyChanged, for
            // ProcessingHistory, and the list turns to ascending.
            Assert.Equal(new[] { "ProcessingHistory" }, changed);
            Assert.Equal(new[] { earlier, later }, message.ProcessingHistory);
        }

        /// <summary>
        /// The window runs from 22:00 to 06:00 and so wraps past midnight; both parts of the window
        /// must hold the queue.
        /// </summary>
        [Fact]
        public void ScheduledThrottlingHoldsInTheEarlyMorningPartOfAnOvernightWindow()
        {
            m_Device.Load(Serialization.Serialize(new QueueDeviceConfiguration { MongoDatabaseName = "test" + Guid.NewGuid().ToString("N"), ScheduleThrottling = true, ScheduledQueueDisabled = true, IntraMessageDelayStartTime = TimeSpan.FromHours(22), IntraMessageDelayEndTime = TimeSpan.FromHours(6) }));
            var method = typeof(QueueDevice).GetMethod("GetCurrentSleepTime", BindingFlags.NonPublic | BindingFlags.Instance);
            // Calls the private GetCurrentSleepTime by reflection with a local time and 0, and
            // reads its boolean result.
            Func<DateTime, bool> disabled = localNow => (bool)method.Invoke(m_Device, new object[] { localNow, 0 });
            var day = new DateTime(2026, 3, 10);

            // 03:00, 23:00 and 01:00 the next day fall inside the window and hold; noon and 07:00
            // fall outside.
            Assert.True(disabled(day.AddHours(3)));
            Assert.False(disabled(day.AddHours(12)));
            Assert.True(disabled(day.AddHours(23)));
            Assert.True(disabled(day.AddDays(1).AddHours(1)));
            Assert.False(disabled(day.AddDays(1).AddHours(7)));
        }

        /// <summary>
        /// Purges by age, by status and by list, each checked against the rows that remain.
        /// </summary>
        [Fact]
        public async Task PurgesRemoveAllByAgeByStatusOrByList()
        {
            Start();
            m_Next.Fail = true;
            await Post(m_Generation.GenerateExam());
            await Dequeue();
            for (var i = 0; i < 3; i++)
                await Post(m_Generation.GenerateExam());
            var old = MongoQueue.PrepareMessageForStorage(new MessageContext(null, m_Generation.GenerateExam(), true));
            // An ObjectId carries its creation time, so an id made ten days back makes this row
            // the oldest, at ids[0].
            old.ObjectId = ObjectId.GenerateNewId(DateTime.UtcNow.AddDays(-10));
            await m_Device.ManualQueueMessageAsync(new[] { old });
            m_Device.Stop();
            var ids = (await Query(new MongoMessageQueryRequest())).Select(m => m.ObjectId).ToList();
            Func<Task<IEnumerable<ObjectId>>> remaining = async () => (await Query(new MongoMessageQueryRequest())).Select(m => m.ObjectId);

            // All with an age of 5 days removes only rows older than that, which here is just the
            // backdated one.
            await m_Device.PurgeMessagesAsync(new[] { QueueType.All }, 5);
            Assert.Equal(ids.Skip(1), await remaining());
            // Purging ids[1], the failed message, also deletes its processing-history rows, as the
            // count by MessageObjectId shows.
            await m_Device.PurgeMessageListAsync(new[] { ids[1] });
            Assert.Equal(ids.Skip(2), await remaining());
            Assert.Equal(0, await m_Device.MongoQueue.ProcessingHistoryCollection.CountAsync(MongoDB.Driver.Builders.Query<MongoProcessingHistory>.EQ(p => p.MessageObjectId, ids[1])));
            await m_Device.ChangeMessageStatusAsync(new[] { ids[2] }, QueueType.Sent);
            // A null age purges every Sent row regardless of age.
            await m_Device.PurgeMessagesAsync(new[] { QueueType.Sent }, null);
            Assert.Equal(ids.Skip(3), await remaining());
            // Two Queued rows remain, and the statistic shows this without a recalculation.
            Assert.Equal(2, m_Device.GetStatistic().QueuedCount);

            // An age of 0 with these four statuses clears the rest, and the queued count drops to
            // 0.
            await m_Device.PurgeMessagesAsync(new[] { QueueType.Queued, QueueType.Processing, QueueType.Sent, QueueType.Error }, 0);
            Assert.Empty(await remaining());
            Assert.Equal(0, m_Device.GetStatistic().QueuedCount);
        }

        [Fact]
        public async Task StatusChangesApplyToTheGivenMessagesOrInBulkToAStoppedQueue()
        {
            Start();
            for (var i = 0; i < 3; i++)
                await Post(m_Generation.GenerateExam());
            // A bulk change throws a plain Exception while the device runs; after Pause the same
            // kind of call goes through.
            await Assert.ThrowsAsync<Exception>(() => m_Device.BulkChangeMessageStatusAsync(QueueType.Queued, null, null, QueueType.Error));
            m_Device.Pause();
            var messages = await Query(new MongoMessageQueryRequest());

            // The return value counts changed rows: one for one id, zero for an empty array.
            Assert.Equal(1, await m_Device.ChangeMessageStatusAsync(new[] { messages[0].ObjectId }, QueueType.Error));
            Assert.Equal(0, await m_Device.ChangeMessageStatusAsync(new ObjectId[0], QueueType.Error));
            // With a date one minute ahead as the first date argument, no Queued row changes, as
            // the assert below shows.
            await m_Device.BulkChangeMessageStatusAsync(QueueType.Queued, DateTime.UtcNow.AddMinutes(1), null, QueueType.Sent);
            await m_Device.BulkChangeMessageStatusAsync(QueueType.Queued, null, null, QueueType.Rejected);
            Assert.Equal(new[] { QueueType.Error, QueueType.Rejected, QueueType.Rejected }, (await Query(new MongoMessageQueryRequest())).Select(m => m.QueueType));
            // All as the source status matches every row, so all three return to Queued and the
            // statistic counts 3.
            await m_Device.BulkChangeMessageStatusAsync(QueueType.All, null, null, QueueType.Queued);
            Assert.Equal(3, m_Device.GetStatistic().QueuedCount);

            // All cannot be a target status and is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => m_Device.BulkChangeMessageStatusAsync(QueueType.Queued, null, null, QueueType.All));
        }

        /// <summary>
        /// Queueing by hand, invoked by name through DeviceUIParams, stores the prepared row as
        /// Queued with the original text and MSH-10 identifier.
        /// </summary>
        [Fact]
        public async Task ManuallyQueuedMessagesAreStoredAsQueued()
        {
            Start();
            var message = m_Generation.GenerateExam();
            // Parsing again from text gives a separate message with the same content, so the
            // stored data is compared by ToString.
            var prepared = MongoQueue.PrepareMessageForStorage(new MessageContext(null, new HL7Message(message.ToString()), true));

            await new DeviceUIParams(m_Device).InvokeAsyncMethod("ManualQueueMessageAsync", new List<MongoMessage> { prepared });
            m_Device.Stop();

            var stored = (await Query(new MongoMessageQueryRequest { QueryOptions = QueryOptions.IncludeMessageData })).Single();
            Assert.Equal(QueueType.Queued, stored.QueueType);
            Assert.Equal(message.ToString(), stored.Data);
            Assert.Equal(message.MSH.MessageControlID_10.Value, stored.MessageIdentifier);
        }

        [Fact]
        public async Task LoadStartPauseStopAndStatistics()
        {
            // Load raises an EmptyQueueSleepTime of 4999 to 60000 and sets a negative delay to 0,
            // as the next asserts show.
            m_Device.Load(Serialization.Serialize(new QueueDeviceConfiguration { MongoDatabaseName = "test" + Guid.NewGuid().ToString("N"), EmptyQueueSleepTime = 4999, IntraMessageDelayInMilliseconds = -1 }));
            Assert.Equal(60000, m_Device.Configuration.EmptyQueueSleepTime);
            Assert.Equal(0, m_Device.Configuration.IntraMessageDelayInMilliseconds);
            // Raised after Load so the poll loop stays asleep and only Dequeue moves messages.
            m_Device.Configuration.EmptyQueueSleepTime = 3600000;
            Assert.False(m_Device.IsRunning);

            m_Device.Start();
            Assert.True(m_Device.IsRunning);
            // One failed, two sent and one left queued give Queued 1, Processing 0, Sent 2 and
            // Error 1.
            m_Next.Fail = true;
            await Post(m_Generation.GenerateExam());
            await Dequeue();
            m_Next.Fail = false;
            await Post(m_Generation.GenerateExam());
            await Post(m_Generation.GenerateExam());
            await Dequeue();
            await Post(m_Generation.GenerateExam());
            // Pause and Start only switch IsRunning; the stored rows and counts stay.
            m_Device.Pause();
            Assert.False(m_Device.IsRunning);
            m_Device.Start();
            Assert.True(m_Device.IsRunning);
            m_Device.Stop();
            Assert.False(m_Device.IsRunning);

            var statistic = m_Device.GetStatistic();
            Assert.Equal(new long[] { 1, 0, 2, 1 }, new[] { statistic.QueuedCount, statistic.ProcessingCount, statistic.SentCount, statistic.ErrorCount });
            // RecalcStatistics rebuilds the counts from the database and returns the same numbers,
            // so the running counters matched the rows.
            await m_Device.MongoQueue.RecalcStatistics();
            statistic = m_Device.GetStatistic();
            Assert.Equal(new long[] { 1, 0, 2, 1 }, new[] { statistic.QueuedCount, statistic.ProcessingCount, statistic.SentCount, statistic.ErrorCount });
        }

        [Fact]
        public void ConfigurationRulesReportEachInvalidSetting()
        {
            var config = new QueueDeviceConfiguration();
            // The string indexer returns null for a valid setting and an error text otherwise.
            // MongoHost is last and never changed, so Take(9) leaves it out.
            var properties = new[] { "IntraMessageDelayInMilliseconds", "ScheduledIntraMessageDelayInMilliseconds", "EmptyQueueSleepTime", "BatchSize", "MaxThreads", "GenerateErrorNoMessagesReceivedInMinutes", "GenerateErrorMoreThanXErrorsPerDay", "QueuePageSize", "GenerateErrorQueuedMessageOlderThanXMinutes", "MongoHost" };
            Assert.All(properties, p => Assert.Null(config[p]));
            Assert.Null(config.Error);

            // Each value lies just outside its accepted range; for example EmptyQueueSleepTime
            // fails at 4999 and passes at 5000.
            config.IntraMessageDelayInMilliseconds = -1;
            config.ScheduledIntraMessageDelayInMilliseconds = -1;
            config.EmptyQueueSleepTime = 4999;
            config.BatchSize = 1001;
            config.MaxThreads = -1;
            config.GenerateErrorNoMessagesReceivedInMinutes = 10000;
            config.GenerateErrorMoreThanXErrorsPerDay = -1;
            config.QueuePageSize = 0;
            config.GenerateErrorQueuedMessageOlderThanXMinutes = 4;
            Assert.All(properties.Take(9), p => Assert.NotNull(config[p]));

            // Values at the edge that pass: BatchSize 1, QueuePageSize 1000, MaxThreads null, and
            // minutes of 5.
            config.BatchSize = 1;
            config.MaxThreads = null;
            config.QueuePageSize = 1000;
            config.GenerateErrorQueuedMessageOlderThanXMinutes = 5;
            config.EmptyQueueSleepTime = 5000;
            Assert.All(new[] { "BatchSize", "MaxThreads", "QueuePageSize", "GenerateErrorQueuedMessageOlderThanXMinutes", "EmptyQueueSleepTime" }, p => Assert.Null(config[p]));
        }

        /// <summary>
        /// The device after the queue: it keeps what it receives, or fails when told to.
        /// </summary>
        private class NextDevice : BaseDevice
        {
            /// <summary>
            /// Keeps the exact context objects, so tests can check identity as well as order.
            /// </summary>
            public readonly List<MessageContext> Received = new List<MessageContext>();

            /// <summary>
            /// When set, each call throws before recording, so a failed message never appears in
            /// Received.
            /// </summary>
            public bool Fail;

            public override Task ProcessMessageAsync(IMessageContext context)
            {
                if (Fail)
                    throw new InvalidOperationException("next device failed");
                Received.Add((MessageContext)context);
                return Task.CompletedTask;
            }
        }
    }
}
