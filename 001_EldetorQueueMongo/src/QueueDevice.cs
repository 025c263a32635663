/*
 * Stores messages in MongoDB collections and, unless the device is configured as synchronous,
 * later replays them through the message channel. In asynchronous mode, ProcessMessageAsync queues
 * each incoming context and halts its processing. A one-shot polling timer then runs
 * ProcessMessages, which dequeues batches through OnDequeueMessage, replays each message on the
 * channel and stores its results, then rearms the timer with a delay chosen from the queue state
 * and a time-of-day throttle. In synchronous mode the message is saved inline, and results are
 * stored when the channel raises its after-processing event. Start, Stop and Pause share
 * m_SyncRoot and the running flag with the polling loop, and a watchdog timer drives a nested
 * error tracker. The remaining public methods query, purge, re-status, copy and re-queue stored
 * documents, mostly by selecting ObjectId ranges, because ObjectIds carry their creation time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Connexion.Core;
using Connexion.Share;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.Linq;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Message types are declared as object in both directions, so the device accepts any payload;
    /// its configuration is produced by QueueDeviceConfigurationFactory.
    /// </summary>
    [DevicePlugin("Queue Device", "Stores messages in a MongoDb Database"
        , DeviceDefinitionFlags.CanInboundSubmit | DeviceDefinitionFlags.CanInboundHandleMultipleCommands
        , typeof(object), typeof(object), typeof(QueueDeviceConfigurationFactory))]
    public class QueueDevice : VelreVanBaseDevice<QueueDeviceConfiguration>, IQueueDevice
    {
        #region members

        /// <summary>
        /// The error tracker skips a check when fewer than this many whole minutes have passed
        /// since its last run, even if the watchdog fires sooner.
        /// </summary>
        public const int MinimumTimeBetweenErrorConditionsCheckInMinutes = 5;

        /// <summary>
        /// Cached cast of MessageChannel, filled on first use by the MessageDevice property.
        /// </summary>
        private MessageChannelDevice m_MessageDeviceDevice;

        /// <summary>
        /// Serializes Start, Stop, Pause and the timer rearm in the finally block of
        /// ProcessMessages.
        /// </summary>
        private readonly object m_SyncRoot              = new object();
        /// <summary>
        /// Used as a one-shot timer: every Change passes Timeout.Infinite as the period, so each
        /// firing must be rearmed explicitly, which ProcessMessages does in its finally block.
        /// </summary>
        private readonly Timer m_PollingTimer;
        /// <summary>
        /// When armed, fires every five minutes and asks the error tracker to check its conditions.
        /// </summary>
        private readonly Timer m_WatchDogTimer;
        /// <summary>
        /// True until the first Start, so only the first start after construction waits a full
        /// EmptyQueueSleepTime before polling; Pause also clears it.
        /// </summary>
        private bool m_ShouldDelayMessageProcessingDuringStartup = true;
        /// <summary>
        /// Read without the lock by the polling loop at the top of every batch; clearing it ends
        /// the loop after the current batch.
        /// </summary>
        private bool m_IsRunning;
        /// <summary>
        /// Local date on which m_ErrorCount was last reset; the polling loop compares it with
        /// DateTime.Today after each batch.
        /// </summary>
        private DateTime m_ErrorCountDay;
        /// <summary>
        /// Changed only through Interlocked, because dequeue callbacks increment it while the
        /// polling loop may reset it.
        /// </summary>
        private int m_ErrorCount;
        /// <summary>
        /// Absolute local start and end of the current throttling window, rebuilt by
        /// ConfigureThrottling.
        /// </summary>
        private DateTime m_StartIntraMessageDelay;
        private DateTime m_EndIntraMessageDelay;
        private readonly QueueErrorTracker m_QueueErrorTracker;
        /// <summary>
        /// Created lazily by InitMongoQueue, on Load for non-client channels or on first use of the
        /// MongoQueue property.
        /// </summary>
        private MongoQueue m_MongoQueue;
        /// <summary>
        /// A new source is created on each Start; Stop cancels it, so an in-flight dequeue or
        /// inter-batch delay ends with OperationCanceledException.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        /// <summary>
        /// Sleep value for which the throttle status was last shown, so the display is set only
        /// when that value changes.
        /// </summary>
        private int m_LastSleepTimeout;

        #endregion

        #region constructor

        /// <summary>
        /// Both timers are created disabled (due time Infinite) and are armed only by Start; the
        /// ObjectId converter is registered with Serialization for this device's types.
        /// </summary>
        public QueueDevice()
        {
            m_PollingTimer    = new Timer(OnPollTimeout_, null, Timeout.Infinite, Timeout.Infinite);
            m_WatchDogTimer   = new Timer(OnWatchDogTimeout_, null, Timeout.Infinite, Timeout.Infinite);
            m_QueueErrorTracker = new QueueErrorTracker(this);
            Serialization.RegisterConverter(new ObjectIdConverter());
        }

        #endregion

        #region properties

        /// <summary>
        /// The cast throws InvalidCastException if the channel is not a MessageChannelDevice; once
        /// it succeeds, the result is reused.
        /// </summary>
        public MessageChannelDevice MessageDevice
        {
            get { return m_MessageDeviceDevice ?? (m_MessageDeviceDevice = (MessageChannelDevice) MessageChannel); }
        }

        public override bool DeviceChangesMessage
        {
            get { return false; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Out-of-range settings are corrected after the base load: an EmptyQueueSleepTime of 2000
        /// becomes 60000, not 5000, and a negative intra-message delay becomes 0. Client channels
        /// do not open the queue here; it is opened on first access of MongoQueue.
        /// </summary>
        public override void Load(string configuration)
        {
            base.Load(configuration);

            if(Configuration.EmptyQueueSleepTime < 5000)
                Configuration.EmptyQueueSleepTime = 60000;

            if (Configuration.IntraMessageDelayInMilliseconds < 0)
                Configuration.IntraMessageDelayInMilliseconds = 0;

            if (MessageChannel.IsClientChannel)
                return; // client mode

            InitMongoQueue();
        }

        /// <summary>
        /// Every use opens the queue first if needed, so callers on any channel type get an
        /// initialized queue.
        /// </summary>
        public MongoQueue MongoQueue
        {
            get
            {
                InitMongoQueue();
                return m_MongoQueue;
            }
        }

        /// <summary>
        /// Blocks the caller until Initialize completes; a failure surfaces from Wait wrapped in an
        /// AggregateException, and m_MongoQueue stays set to the queue whose initialization failed.
        /// </summary>
        private void InitMongoQueue()
        {
            if (m_MongoQueue == null)
            {
                m_MongoQueue = new MongoQueue(DeviceKey, Configuration);
                m_MongoQueue.Initialize().Wait();
            }
        }

        public bool IsRunning
        {
            get { return m_IsRunning; }
        }

        /// <summary>Starts the device by resuming where we left off.</summary>
        public override void Start()
        {
            // Calling Start twice does nothing the second time. The token source is created before
            // the queue starts, so the polling loop always sees a live token; throttling is
            // computed for the current time before any poll can run.
            lock(m_SyncRoot)
            {
                if (m_IsRunning)
                    return;

                m_CancellationTokenSource = new CancellationTokenSource();
                MongoQueue.Start();
                m_IsRunning               = true;

                ConfigureThrottling(DateTime.Now);

                // Only the asynchronous mode polls; in synchronous mode, results are stored by
                // OnProcessingEvent instead.
                if (Configuration.IsSynchronous == false)
                {
                    // Example: on the first start with EmptyQueueSleepTime 60000, the first poll
                    // runs after 60 s; after a Stop or Pause, a new Start polls after 1000 ms.
                    m_PollingTimer.Change(m_ShouldDelayMessageProcessingDuringStartup ? Configuration.EmptyQueueSleepTime : 1000, Timeout.Infinite);
                    ConfigureWatchDogTimer();
                }

                m_ShouldDelayMessageProcessingDuringStartup = false;
            }
        }

        public override void Stop()
        {
            // Cancelling first makes an awaiting DequeueMessages or Task.Delay throw
            // OperationCanceledException, which ProcessMessages catches without logging; clearing
            // the running flag then ends its loop.
            lock(m_SyncRoot)
            {
                if (m_CancellationTokenSource != null)
                    m_CancellationTokenSource.Cancel(false);

                m_IsRunning = false;
                m_PollingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The watchdog is re-evaluated rather than just disabled, because its condition
                // also accepts a stopped channel.
                ConfigureWatchDogTimer();
                MongoQueue.Stop();
            }
        }


        /// <summary>
        /// Returns the statistics object held by the queue, opening the queue first if needed.
        /// </summary>
        public DeviceStatistic GetStatistic()
        {
            return MongoQueue.DeviceStatistic;
        }

        private void ConfigureWatchDogTimer()
        {
            // Armed only in asynchronous mode, when the channel is stopped or the message device
            // is enabled, and when at least one of the two error thresholds is positive.
            // Initialize resets the tracker's timestamps to now, so time spent stopped is not
            // counted as idle time.
            if (Configuration.IsSynchronous == false && (MessageChannel.Status == ChannelState.Stopped || MessageDevice.Status == ChannelState.Enabled) && (Configuration.GenerateErrorQueuedMessageOlderThanXMinutes > 0 || Configuration.GenerateErrorNoMessagesReceivedInMinutes > 0))
            {
                // ensure that the watchdog is configured if enabled
                m_QueueErrorTracker.Initialize();
                // The 300000 ms period matches MinimumTimeBetweenErrorConditionsCheckInMinutes.
                m_WatchDogTimer.Change(300000, 300000);  // 5 minutes
            }
            else
            {
                m_WatchDogTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public override void Pause()
        {
            // Clearing the startup flag makes a later Start poll after one second. Stop takes
            // m_SyncRoot again, which is allowed because Monitor locks are reentrant on the same
            // thread.
            lock (m_SyncRoot)
            {
                m_ShouldDelayMessageProcessingDuringStartup = false;
                Stop();
            }
        }

        #endregion

        #region Event Method(s)

        /// <summary>
        /// Exposes the configuration flag that ShouldStoreProcessingHistory also reads.
        /// </summary>
        public bool StoreProcessingHistoryForErrorMessagesOnly
        {
            get { return Configuration.StoreProcessingHistoryForErrorMessagesOnly; }
        }

        /// <summary>
        /// Exposes the configured change-tracking flag.
        /// </summary>
        public bool StoreMessageChanges
        {
            get { return Configuration.TrackMessageChanges; }
        }

        [EventSubscription("topic://MessageChannel/AfterDeviceProcessMessage")]
        public async void OnProcessingEvent(object sender, ProcessingEventArgs args)
        {
            if (Configuration.IsSynchronous == false)
                return;

            if ((args.HasError || args.ProcessingCompleted))
            {
                var context = (MessageContext) args.MessageContext;
                if (!context.Canceled)
                {
                    // Nothing awaits this handler, so a failure to store is logged here.
                    try
                    {
                        var rtn = await MongoQueue.StoreResults(context, new MongoMessage(), ShouldStoreProcessingHistory(context)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorFormat(5676, "Failed to store results: {0}", ex);
                    }
                }
            }
        }

        #endregion

        #region data contracts and accpetance

        /// <summary>
        /// In synchronous mode the message is saved now, and its results are stored later by
        /// OnProcessingEvent. In asynchronous mode the context is written to the queue and
        /// processing is halted here; the stored copy is replayed later by OnDequeueMessage.
        /// </summary>
        public override async Task ProcessMessageAsync(IMessageContext icontext)
        {
            var context =(MessageContext)icontext;

            if (Configuration.IsSynchronous)
            {
                context.SaveMessage();
            }
            else
            {
                // True when any execution history entry has events or an outbound message.
                var hasError = context.ExecutionHistory.Any(e => e.Events.Count > 0 || e.OutboundMessage != null);
                context.StopProcessing = true;
                if(Logger.IsTraceEnabled)
                    Logger.Trace("Queueing message");
                await MongoQueue.QueueMessage(context, hasError).ConfigureAwait(false);
                if (Logger.IsTraceEnabled)
                    Logger.Trace("Finished Queueing message");
            }
        }

        #endregion
        
        #region timer boilerplate code

        /// <summary>
        /// Runs on a thread-pool thread; ProcessMessages is async void, so this callback returns at
        /// its first await.
        /// </summary>
        private void OnPollTimeout_(object state)
        {
            ProcessMessages();
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the watchdog fires.
        /// </summary>
        private void OnWatchDogTimeout_(object state)
        {
            m_QueueErrorTracker.CheckForQueueErrorConditions();
        }


        /// <summary>Calculates today's throttling window from the configured start and end times.</summary>
        private void ConfigureThrottling(DateTime localNow)
        {
            // Example with start 22:00 and end 06:00: at 03:00 the base date becomes yesterday, so
            // the window runs from yesterday 22:00 to today 06:00; at 23:00 it runs from today
            // 22:00 to tomorrow 06:00.
            var now                   = localNow.Date;
            // Before the end time of a window that spans midnight, the window is the one that
            // began the previous day.
            if (Configuration.IntraMessageDelayEndTime <= Configuration.IntraMessageDelayStartTime && localNow.TimeOfDay < Configuration.IntraMessageDelayEndTime)
                now = now.AddDays(-1);
            m_StartIntraMessageDelay  = now + Configuration.IntraMessageDelayStartTime;
            // An end later than the start gives a same-day window, such as 09:00 to 17:00. When
            // the end equals the start, the window spans a full 24 hours from the start time.
            m_EndIntraMessageDelay    = Configuration.IntraMessageDelayEndTime > Configuration.IntraMessageDelayStartTime
                                            ? now + Configuration.IntraMessageDelayEndTime
                                            : now.AddDays(1) + Configuration.IntraMessageDelayEndTime;
        }

        /// <summary>Queue Throttling:  Depending on the time of day messages will be processed at a reduced rate or stopped.</summary>
        private bool GetCurrentSleepTime(DateTime localNow, out int sleepTime)
        {
            // Outside any schedule, the value is the plain intra-message delay and the method
            // returns false. It returns true only when the queue is scheduled as disabled and the
            // current time lies inside the window.
            sleepTime = Configuration.IntraMessageDelayInMilliseconds;
            if (!Configuration.ScheduleThrottling)
                return false;

            // The window is rebuilt once the date changes. In the early morning, an overnight
            // window is rebuilt as the one that began the previous evening.
            if (m_StartIntraMessageDelay.Date != localNow.Date)
                ConfigureThrottling(localNow);

            // Both bounds are exclusive, so the exact start and end instants count as outside the
            // window.
            if (localNow > m_StartIntraMessageDelay && localNow < m_EndIntraMessageDelay)
            {
                if (Configuration.ScheduledQueueDisabled)
                {
                    // Example: with EmptyQueueSleepTime 60000 the polling loop sleeps 300000 ms;
                    // with 600000 it sleeps 600000 ms.
                    sleepTime = Math.Max(Configuration.EmptyQueueSleepTime, 300000);   // don't go below every 5 minutes during downtimes
                    return true;
                }

                // Inside an enabled window, batches are spaced by the scheduled delay instead of
                // the normal one.
                sleepTime = Configuration.ScheduledIntraMessageDelayInMilliseconds;
            }
            return false;
        }

        #endregion

        #region message handling and routing

        private async void ProcessMessages()
        {
            // The timer is disabled first, so it cannot fire again while this run is still
            // dequeuing; the finally block decides the next firing.
            m_PollingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // if we are in a downtime or the port is in an error state we will try and recover
            var sleepTime = Configuration.EmptyQueueSleepTime;
            try
            {
                try
                {
                    while (m_IsRunning && MessageChannel.Status == ChannelState.Enabled)
                    {
                        // On true, sleepTime already holds the downtime delay of at least five
                        // minutes, and the break carries it to the rearm.
                        if (GetCurrentSleepTime(DateTime.Now, out sleepTime))
                        {
                            // disable the queue and set the next execute time
                            Logger.Trace("Queue throttling is set to not process messages at this time.");
                            // The status is only set when the sleep value differs from the last
                            // one recorded, so repeated polls during the same downtime do not set
                            // it again.
                            if (m_LastSleepTimeout != sleepTime)
                            {
                                RealtimeDeviceDisplayStatus.Set("Throttle: Disabled", Colors.Orange);
                                m_LastSleepTimeout = sleepTime;
                            }
                            break;
                        }

                        // Each batch calls OnDequeueMessage once per message; a result of zero is
                        // treated as an empty queue.
                        var messagesProcessed = await MongoQueue.DequeueMessages(OnDequeueMessage, m_CancellationTokenSource.Token).ConfigureAwait(false);
                        if (messagesProcessed == 0)
                        {
                            // An empty queue switches to the idle interval and records the time
                            // for the error tracker.
                            sleepTime = Configuration.EmptyQueueSleepTime;
                            m_QueueErrorTracker.UpdateLastEmptyQueueDateTime(DateTime.UtcNow);
                            break;
                        }

                        // Here sleepTime holds the value from GetCurrentSleepTime's false path,
                        // either the normal or the scheduled intra-message delay, applied once
                        // between batches; for example, a 250 ms delay waits 250 ms before the
                        // next dequeue.
                        m_QueueErrorTracker.UpdateLastMessageProcessed(DateTime.UtcNow);
                        // The throttle's intra-message delay is waited before the next batch.
                        if (sleepTime > 0)
                            await Task.Delay(sleepTime, m_CancellationTokenSource.Token).ConfigureAwait(false);
                        // if we find work reset the timer.
                        sleepTime = 0;

                        // Local date; the first batch finished on a new day resets the daily error
                        // count.
                        var now = DateTime.Today;

                        // error count
                        if (m_ErrorCountDay != now)
                        {
                            m_ErrorCountDay = now;
                            Interlocked.Exchange(ref m_ErrorCount, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including cancellation by Stop, falls back to the idle
                    // interval; only non-cancellation errors are logged.
                    sleepTime = Configuration.EmptyQueueSleepTime;
                    if (!(ex is OperationCanceledException))
                        Logger.ErrorFormat(5670, "Unexpected Error: {0}", ex);
                }
            }
            finally
            {
                lock (m_SyncRoot)
                {
                    // The one-shot timer is rearmed only when the channel is Enabled or Stopped;
                    // for any other status it stays off until Start arms it again. A sleepTime of
                    // 0 fires the next poll at once.
                    if (MessageChannel.Status == ChannelState.Enabled || MessageChannel.Status == ChannelState.Stopped)
                        m_PollingTimer.Change(sleepTime, Timeout.Infinite);
                }
            }
            
        }


        /// <summary>
        /// Rebuilds a context from the stored data type and data, restores its well-known fields
        /// and attachments, and replays it on the channel from this device. A processing failure is
        /// recorded on the context instead of being thrown, so its results are still stored;
        /// cancellation is rethrown and nothing is stored.
        /// </summary>
        public async Task OnDequeueMessage(MongoMessage message)
        {
            var context = new MessageContext(MessageDevice.MessageChannel, MessageFactory.GlobalInstance.Deserialize(message.DataType, message.Data), false);

            #region add keywords

            // Well-known keys set both the context and its entity, for example a Keyword_PatientId
            // entry sets PatientId on both. Any other entry keeps only its value, which is added
            // to the context's keyword list without its key.
            foreach (var keyword in message.Keywords)
            {
                if (keyword.Key == Keyword_MessageIdentifier)
                    context.MessageEntity.MessageIdentifier = context.MessageIdentifier = keyword.Value;
                else if (keyword.Key == Keyword_AccountNumber)
                    context.MessageEntity.AccountNumber = context.AccountNumber = keyword.Value;
                else if (keyword.Key == Keyword_ExamId)
                    context.MessageEntity.ExamId = context.ExamId = keyword.Value;
                else if (keyword.Key == Keyword_MessageType)
                    context.MessageEntity.MessageType = context.MessageType = keyword.Value;
                else if (keyword.Key == Keyword_PatientId)
                    context.MessageEntity.PatientId = context.PatientId = keyword.Value;
                else if (keyword.Key == Keyword_MessageDateTime)
                {
                    // The date is stored as a tick count in text; a value that does not parse is
                    // skipped, and the resulting DateTime has an unspecified Kind.
                    long ticks;
                    if (long.TryParse(keyword.Value, out ticks))
                        context.MessageDateTime = context.MessageEntity.MessageDateTime = new DateTime(ticks);
                }
                else
                {
                    // not one of the well known fields
                    context.Keywords.Add(keyword.Value);
                }
            }

            #endregion

            context.Attachments.Import(message.Attachments);

            try
            {
                await MessageDevice.MessageChannel.ProcessNextAsync(MessageDevice, context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                    throw;

                // The added history entry carries only this device's key, and the exception is
                // attached to the context as a Critical event.
                var history = new DeviceHistory
                {
                    DeviceKey = MessageDevice.DeviceEntity.DeviceKey
                };

                context.WriteEvent(EventSeverity.Critical, ex);
                context.ExecutionHistory.Add(history);
            }

            // The error count is updated before the results are stored, using the queue type that
            // the context carries at this point.
            UpdateErrorCount(context);

            await MongoQueue.StoreResults(context, message, ShouldStoreProcessingHistory(context)).ConfigureAwait(false);
        }

        private void UpdateErrorCount(MessageContext context)
        {
            // Only contexts whose queue type is Error are counted.
            if (context.QueueType != QueueType.Error)
                return;

            var errors = Interlocked.Increment(ref m_ErrorCount);
            // Logs on every exact multiple of the threshold: with 10 it logs at 10, 20 and 30
            // errors. A threshold of zero or less disables the log and avoids a modulo by zero.
            if (Configuration.GenerateErrorMoreThanXErrorsPerDay > 0 && (errors %  Configuration.GenerateErrorMoreThanXErrorsPerDay == 0))
            {
                Logger.ErrorFormat(5671, "{0} errors have occurred today. Trigger level set to {1} errors/day", errors, Configuration.GenerateErrorMoreThanXErrorsPerDay);
            }
        }

        private bool ShouldStoreProcessingHistory(MessageContext context)
        {
            // With the errors-only flag, history is stored only if some entry has error events;
            // otherwise any entry with events or an outbound message is enough. An empty history
            // always gives false.
            return Configuration.StoreProcessingHistoryForErrorMessagesOnly
                ? context.ExecutionHistory.Any(e => e.Events.HasErrors)
                : context.ExecutionHistory.Any(e => e.Events.Count > 0 || e.OutboundMessage != null);
        }

        #endregion



        #region data access 

        /// <summary>
        /// Builds the filter with BuildCommand, pages by ObjectId in the requested direction, and
        /// returns at most request.Count documents together with a paging id for the next page. A
        /// QueryOptions of zero, or one that includes message data, implies IncludeResults.
        /// </summary>
        public async Task<MongoMessageQueryResponse> QueryMessagesAsync(MongoMessageQueryRequest request)
        {
            if (request.QueryOptions == 0 || (request.QueryOptions & QueryOptions.IncludeMessageData) == QueryOptions.IncludeMessageData)
                request.QueryOptions |= QueryOptions.IncludeResults;

            var rtn = new MongoMessageQueryResponse();
            var query = BuildCommand(request);

            // Example: an ascending page whose last id was X continues with ObjectId > X; a
            // descending page continues with ObjectId < X.
            if (request.PagingId != ObjectId.Empty)
            {
                query = Query.And(
                    query,
                    request.SortOrder == SortOrder.Ascending
                        ? Query<MongoMessage>.GT(m => m.ObjectId, request.PagingId)
                        : Query<MongoMessage>.LT(m => m.ObjectId, request.PagingId));
            }

            // Sorting on ObjectId orders messages by creation time and gives the stable order that
            // PagingId relies on.
            var sort = request.SortOrder == SortOrder.Ascending
                ? SortBy<MongoMessage>.Ascending(m => m.ObjectId)
                : SortBy<MongoMessage>.Descending(m => m.ObjectId);
            
            
            // execute query
            if ((request.QueryOptions & QueryOptions.IncludeResults) == QueryOptions.IncludeResults)
            {
                try
                {
                    // why call to list async
                    // https://jira.mongodb.org/browse/CSHARP-1156
                    var sw = Stopwatch.StartNew();
                    // With message data the full documents are loaded; without it, the projection
                    // drops the data field to keep the results small.
                    if ((request.QueryOptions & QueryOptions.IncludeMessageData) == QueryOptions.IncludeMessageData)
                        rtn.Messages =
                            await
                                MongoQueue.MessageCollection.Find(query)
                                    .Sort(sort)
                                    .Limit(request.Count)
                                    .ToListAsync()
                                    .ConfigureAwait(false);
                    else
                        rtn.Messages =
                            await
                                MongoQueue.MessageCollection.Find(query)
                                    .Projection<MongoMessage>(BsonDocument.Parse("{data: 0}"))
                                    .Sort(sort)
                                    .Limit(request.Count)
                                    .ToListAsync()
                                    .ConfigureAwait(false);
                    // Queries that take longer than ten seconds are logged with their filter.
                    if (sw.ElapsedMilliseconds > 10000)
                        Logger.WarnFormat(5672, "Slow running query executed: {0}", query.ToBsonDocument());
                }
                catch (Exception ex)
                {
                    // Failures are logged with the filter and rethrown to the caller.
                    Logger.ErrorFormat(5673, "Error executing query {0}\n{1}", ex.GetExceptionChain(false), query.ToBsonDocument());
                    throw;
                }

                // Processing histories are loaded from their own collection, as for a message's
                // detail.
                if ((request.QueryOptions & QueryOptions.IncludeProcessingHistoryData) == QueryOptions.IncludeProcessingHistoryData)
                {
                    // Issues one query per returned message against the processing history
                    // collection.
                    foreach (var message in rtn.Messages)
                        message.ProcessingHistories.AddRange(await MongoQueue.ProcessingHistoryCollection.Find(Query<MongoProcessingHistory>.EQ(p => p.MessageObjectId, message.ObjectId)).ToListAsync().ConfigureAwait(false));
                }

                var lastMessage = rtn.Messages.LastOrDefault();
                if (lastMessage != null)
                {
                    // The last returned id becomes the paging id, and its embedded timestamp is
                    // returned as the paging date.
                    rtn.PagingId = lastMessage.ObjectId;
                    rtn.PagingDateTime = lastMessage.ObjectId.CreationTime;
                }
            }

            // Example: on the first page with Count 100, if 37 messages come back, TotalMatches is
            // 37 without a count query. Otherwise the server count runs only when
            // IncludeTotalCount is set.
            if (request.PagingId == ObjectId.Empty && (request.QueryOptions & QueryOptions.IncludeResults) == QueryOptions.IncludeResults && rtn.Messages.Count < request.Count)
                rtn.TotalMatches = rtn.Messages.Count; // optimization when querying all messages, fewer were returned than we asked for (did not hit the limit)
            else if ((request.QueryOptions & QueryOptions.IncludeTotalCount) == QueryOptions.IncludeTotalCount)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Convert.ToInt32 throws OverflowException if the count exceeds int.MaxValue.
                    rtn.TotalMatches = Convert.ToInt32(await MongoQueue.MessageCollection.CountAsync(query).ConfigureAwait(false));
                    if (sw.ElapsedMilliseconds > 10000)
                        Logger.WarnFormat(5674, "Slow running query executed: {0}\n", query.ToBsonDocument());
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat(5675, "Error executing query {0}\n{1}", ex.GetExceptionChain(false), query.ToBsonDocument());
                    throw;
                }
            }

            return rtn;
        }

        private IMongoQuery BuildCommand(MongoMessageQueryRequest request)
        {
            var queries = new List<IMongoQuery>();

            // ObjectId.GenerateNewId(DateTime) builds an id whose leading timestamp is that time,
            // so GTE and LTE on ObjectId filter by creation time to the second.
            if (request.CorrelationKey == null && request.MessageId == ObjectId.Empty)
            {
                // time based search
                if (request.StartRange != null)
                    queries.Add(Query<MongoMessage>.GTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime) request.StartRange)));

                if (request.EndRange != null)
                    queries.Add(Query<MongoMessage>.LTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime) request.EndRange)));
            }


            // A message id returns only the id match, and every other criterion in the request is
            // ignored.
            if (request.MessageId != ObjectId.Empty)
            {
                queries.Add(Query<MongoMessage>.EQ(m => m.ObjectId, request.MessageId));
                return new QueryBuilder<MongoMessage>().And(queries);
            }

            // A correlation key combines only with the time range; keyword, text and queue type
            // criteria are ignored.
            if (request.CorrelationKey != null)
            {
                queries.Add(Query<MongoMessage>.EQ(m => m.CorrelationKey, request.CorrelationKey));

                if (request.StartRange != null)
                    queries.Add(Query<MongoMessage>.GTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime)request.StartRange)));

                if (request.EndRange != null)
                    queries.Add(Query<MongoMessage>.LTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime)request.EndRange)));

                return new QueryBuilder<MongoMessage>().And(queries);
            }

            // Keywords are stored as key/value pairs, and ElemMatch requires the key and the value
            // to match in the same element, with a case-sensitive exact comparison.
            if (!string.IsNullOrWhiteSpace(request.MessageIdentifier))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.And(b.EQ(k => k.Key, Keyword_MessageIdentifier), b.EQ(k => k.Value, request.MessageIdentifier))));
            if (!string.IsNullOrWhiteSpace(request.MessageType))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.And(b.EQ(k => k.Key, Keyword_MessageType), b.EQ(k => k.Value, request.MessageType))));
            if (!string.IsNullOrWhiteSpace(request.PatientId))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.And(b.EQ(k => k.Key, Keyword_PatientId), b.EQ(k => k.Value, request.PatientId))));
            if (!string.IsNullOrWhiteSpace(request.AccountNumber))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.And(b.EQ(k => k.Key, Keyword_AccountNumber), b.EQ(k => k.Value, request.AccountNumber))));
            if (!string.IsNullOrWhiteSpace(request.ExamId))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.And(b.EQ(k => k.Key, Keyword_ExamId), b.EQ(k => k.Value, request.ExamId))));
            // A keyword search takes precedence over free text. It matches keyword values under
            // any key using a case-insensitive regex, while free text matches the raw data field.
            if (!string.IsNullOrWhiteSpace(request.Keywords))
                queries.Add(Query<MongoMessage>.ElemMatch(m => m.Keywords, b => b.Matches(k => k.Value, new BsonRegularExpression(GetOrQuery(request.Keywords), "i"))));
            else if (!string.IsNullOrWhiteSpace(request.FreeText))
            {
                queries.Add(Query<MongoMessage>.Matches(m => m.Data, new BsonRegularExpression(GetOrQuery(request.FreeText), "i")));
            }
            if (request.QueueType != null)
                queries.Add(Query<MongoMessage>.EQ(m => m.QueueType, request.QueueType));

            // time based search
            if (request.StartRange != null)
                queries.Add(Query<MongoMessage>.GTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime) request.StartRange)));

            if (request.EndRange != null)
                queries.Add(Query<MongoMessage>.LTE(m => m.ObjectId, ObjectId.GenerateNewId((DateTime)request.EndRange)));

            // With no criteria, the filter is the existence of ObjectId, which matches every
            // document.
            return queries.Any() ? new QueryBuilder<MongoMessage>().And(queries) : Query<MongoMessage>.Exists(m => m.ObjectId);
        }

        /// <summary>
        /// A quoted input becomes one escaped literal: "a b" gives a\ b. Otherwise the
        /// space-separated words are escaped and joined as alternatives: foo bar gives foo|bar.
        /// Callers never pass blank input, and a lone quote character takes the word path.
        /// </summary>
        private static string GetOrQuery(string query)
        {
            if (query.Length > 1 && query.StartsWith("\"") && query.EndsWith("\""))
                return Regex.Escape(query.Substring(1, query.Length - 2));

            var builder = new StringBuilder();
            var split = query.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in split)
            {
                builder.Append(Regex.Escape(word) + "|");
            }
            return builder.ToString().Trim('|');
        }

        public async Task<MongoMessage> GetMessageDetailAsync(ObjectId messageId)
        {
            // Returns null when no message has that id; otherwise its stored processing histories
            // are appended to the document.
            var rtn = await MongoQueue.MessageCollection.Find(Query<MongoMessage>.EQ(m => m.ObjectId, messageId)).FirstOrDefaultAsync().ConfigureAwait(false);

            if (rtn != null)
            {
                var results = rtn.ProcessingHistories;
                results.AddRange(await MongoQueue.ProcessingHistoryCollection.Find(Query<MongoProcessingHistory>.EQ(p => p.MessageObjectId, messageId)).ToListAsync().ConfigureAwait(false));
            }

            return rtn;
        }

        #endregion

        #region queue administration

        public async Task PurgeMessagesAsync(IList<QueueType> statuses, int? olderThanXDays)
        {
            // Asking for All, or for all four individual statuses, counts as purging every queue.
            var purgeAllQueues = statuses.Any(s => s == QueueType.All) || statuses.ContainsAll(new[] {QueueType.Queued, QueueType.Processing, QueueType.Sent, QueueType.Error});
            IMongoQuery query  = null;
            ObjectId olderThanID = ObjectId.Empty;

            if (purgeAllQueues)
            {
                // With no age limit, both collections are dropped and provisioned again, which is
                // faster than deleting documents.
                if (olderThanXDays == null || olderThanXDays == 0)
                {

                    var mongodb = MongoQueue.GetDatabase();
                    await mongodb.DropCollectionAsync(MongoQueue.MessageCollection.CollectionNamespace.CollectionName).ConfigureAwait(false);
                    await mongodb.DropCollectionAsync(MongoQueue.ProcessingHistoryCollection.CollectionNamespace.CollectionName).ConfigureAwait(false);
                    await MongoQueue.ProvisionCollections().ConfigureAwait(false);
                    await MongoQueue.RecalcStatistics();
                }
                else
                    olderThanID = ObjectId.GenerateNewId(DateTime.UtcNow.AddDays(-olderThanXDays.Value));
            }
            else
            {
                // An empty statuses list produces an In filter with no values, which matches no
                // documents.
                query = Query<MongoMessage>.In(m => m.QueueType, statuses);

                if (olderThanXDays == null || olderThanXDays == 0)
                    olderThanID = ObjectId.GenerateNewId(DateTime.UtcNow);
                else
                    olderThanID = ObjectId.GenerateNewId(DateTime.UtcNow.AddDays(-olderThanXDays.Value));
            }

            // The id stays Empty only on the drop path, which has nothing left to delete.
            if (olderThanID != ObjectId.Empty)
            {
                await DeleteMessageDocuments(query, olderThanID).ConfigureAwait(false);
            }

            await MongoQueue.RecalcStatistics().ConfigureAwait(false);
        }

        /// <summary>
        /// Splits the matching messages into ObjectId ranges of about 25000 that end at
        /// lastObjectId, then deletes each range's messages and their processing histories
        /// concurrently.
        /// </summary>
        private async Task DeleteMessageDocuments(IMongoQuery query, ObjectId lastObjectId)
        {
            var sw = Stopwatch.StartNew();
            if (query == null)
                query = Query<MongoMessage>.Exists(m => m.ObjectId);

            // A null query means all messages; this finds the oldest matching id, where the first
            // range starts.
            var firstMessage = await MongoQueue.MessageCollection.Find(query)
                .Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId))
                .Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId))
                .Limit(1).FirstOrDefaultAsync();

            const int chunk = 25000;
            var ranges = new List<Tuple<ObjectId, ObjectId>>();
            while (firstMessage != null)
            {
                var query2 = Query.And(
                    query,
                    Query<MongoMessage>.GTE(m => m.ObjectId, firstMessage.ObjectId)
                    );

                // Skipping one chunk from the range start and taking two ids gives the range end
                // and the next start. Example: with ids a0 to a60000, the ranges are [a0, a25000]
                // and [a25001, a50001], and the last range starts at a50002 and ends at the
                // cutoff.
                var lastMessages = await MongoQueue.MessageCollection.Find(query2)
                    .Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId))
                    .Skip(chunk)
                    .Limit(2)
                    .Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId))
                    .ToListAsync().ConfigureAwait(false);
                var lastMessage = lastMessages.FirstOrDefault();
                // When fewer than a chunk remain, or the boundary is beyond the cutoff, the final
                // range is closed at the cutoff id.
                if (lastMessage == null || lastMessage.ObjectId > lastObjectId)
                {
                    lastMessage = new MongoMessage {ObjectId = lastObjectId};
                    ranges.Add(new Tuple<ObjectId, ObjectId>(firstMessage.ObjectId, lastMessage.ObjectId));
                    // last batch
                    break;
                }

                ranges.Add(new Tuple<ObjectId, ObjectId>(firstMessage.ObjectId, lastMessage.ObjectId));
                // When only one id came back, the next start is the boundary itself, and the
                // ranges overlap by that id.
                firstMessage = lastMessages.Last();
            }

            var tasks = new List<Task>(ranges.Count);
            foreach (var i in ranges)
            {
                // The original query is reapplied inside each range, so only matching documents
                // are deleted, with both bounds inclusive.
                var deletes = new[] {new DeleteManyModel<MongoMessage>(Query.And(query, Query<MongoMessage>.GTE(m => m.ObjectId, i.Item1), Query<MongoMessage>.LTE(m => m.ObjectId, i.Item2))) };
                // The processing histories of the range's messages are deleted with them.
                var ids = await MongoQueue.MessageCollection.Find(Query.And(query, Query<MongoMessage>.GTE(m => m.ObjectId, i.Item1), Query<MongoMessage>.LTE(m => m.ObjectId, i.Item2))).Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId)).ToListAsync().ConfigureAwait(false);
                tasks.Add(MongoQueue.ProcessingHistoryCollection.DeleteManyAsync(Query<MongoProcessingHistory>.In(p => p.MessageObjectId, ids.Select(m => m.ObjectId))));
                tasks.Add(MongoQueue.MessageCollection.BulkWriteAsync(deletes, new BulkWriteOptions {IsOrdered = false}));
            }

            // All deletes run concurrently and unordered; if any fails, the exception surfaces
            // from WhenAll.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            Console.WriteLine("took {0} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// A null or empty list does nothing. Otherwise the messages and then their histories are
        /// deleted by id, and the statistics are recomputed.
        /// </summary>
        public async Task PurgeMessageListAsync(IList<ObjectId> messageIds)
        {
            if (messageIds != null && messageIds.Count > 0)
            {
                await MongoQueue.MessageCollection.DeleteManyAsync(Query<MongoMessage>.In(m => m.ObjectId, messageIds)).ConfigureAwait(false);
                await MongoQueue.ProcessingHistoryCollection.DeleteManyAsync(Query<MongoProcessingHistory>.In(p => p.MessageObjectId, messageIds)).ConfigureAwait(false);
                await MongoQueue.RecalcStatistics().ConfigureAwait(false);
            }
        }

        public async Task BulkChangeMessageStatusAsync(QueueType fromStatus, DateTime? startDate, DateTime? endDate, QueueType toStatus)
        {
            var sw = Stopwatch.StartNew();

            // Refused while the device is running.
            if (m_IsRunning)
                throw new Exception("The queue must be paused, or the channel stopped, before bulk reprocessing can occur.");
            if (toStatus == QueueType.All)
                throw new ArgumentException("toStatus cannot be all in ChangeMessageStatus", "toStatus");

            // build query
            var query = fromStatus == QueueType.All ? Query<MongoMessage>.NE(m => m.QueueType, toStatus) : Query<MongoMessage>.EQ(m => m.QueueType, fromStatus);
            if (startDate != null)
                query = Query.And(query, Query<MongoMessage>.GTE(m => m.ObjectId, ObjectId.GenerateNewId(startDate.Value)));
            if (endDate != null)
                query = Query.And(query, Query<MongoMessage>.LTE(m => m.ObjectId, ObjectId.GenerateNewId(endDate.Value)));

            // query the beginning and ending range of messages.
            var firstMessage = await MongoQueue.MessageCollection.Find(query)
                .Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId))
                .Limit(1)
                .Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId))
                .FirstOrDefaultAsync().ConfigureAwait(false);
            // No matching message means no update and no recalculation of statistics.
            if (firstMessage != null)
            {
                var firstObjectId = firstMessage.ObjectId;
                // FirstAsync is used because the preceding query found at least one match.
                var lastMessage = await MongoQueue.MessageCollection.Find(query)
                    .Sort(SortBy<MongoMessage>.Descending(m => m.ObjectId))
                    .Limit(1)
                    .Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId))
                    .FirstAsync().ConfigureAwait(false);
                var lastObjectId = lastMessage.ObjectId;

                var ranges = new List<Tuple<ObjectId, ObjectId>>();
                firstMessage = new MongoMessage { ObjectId = firstObjectId };
                const int chunk = 25000;
                while (firstMessage != null)
                {
                    // The walk reuses the status filter from the first range start; its end is
                    // bounded by the last matching id through the check below.
                    var query2 = fromStatus == QueueType.All ? Query<MongoMessage>.NE(m => m.QueueType, toStatus) : Query<MongoMessage>.EQ(m => m.QueueType, fromStatus);
                    query2 = Query.And(query2, Query<MongoMessage>.GTE(m => m.ObjectId, firstMessage.ObjectId));

                    var lastMessages = await MongoQueue.MessageCollection.Find(query2)
                        .Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId))
                        .Skip(chunk)
                        .Limit(2)
                        .Projection<MongoMessage>(Fields<MongoMessage>.Include(m => m.ObjectId))
                        .ToListAsync().ConfigureAwait(false);
                    var lastMsg = lastMessages.FirstOrDefault();

                    // When fewer than a chunk remain, or the boundary is past the last match, the
                    // final range ends at the last matching id.
                    if (lastMsg == null || lastMsg.ObjectId > lastObjectId)
                    {
                        lastMsg = new MongoMessage { ObjectId = lastObjectId };
                        ranges.Add(new Tuple<ObjectId, ObjectId>(firstMessage.ObjectId, lastMsg.ObjectId));
                        break; // last batch
                    }

                    ranges.Add(new Tuple<ObjectId, ObjectId>(firstMessage.ObjectId, lastMsg.ObjectId));
                    firstMessage = lastMessages.Last();
                }

                var update = new UpdateBuilder<MongoMessage>();
                update.Set(m => m.QueueType, toStatus);
                // $currentDate stamps the modification time with the server's clock.
                update.CurrentDate(m => m.ModifiedDateTime);

                var tasks = new List<Task>(ranges.Count);
                foreach (var i in ranges)
                {
                    // The full query is reapplied within each inclusive range, and the ranges are
                    // updated concurrently with unordered bulk writes.
                    var updates = new[] { new UpdateManyModel<MongoMessage>(Query.And(query, Query<MongoMessage>.GTE(m => m.ObjectId, i.Item1), Query<MongoMessage>.LTE(m => m.ObjectId, i.Item2)), update) };
                    tasks.Add(MongoQueue.MessageCollection.BulkWriteAsync(updates, new BulkWriteOptions{IsOrdered = false}));
                }
                await Task.WhenAll(tasks).ConfigureAwait(false);

                Console.WriteLine("took {0} ms", sw.ElapsedMilliseconds);
                // rebuild statistics
                await MongoQueue.RecalcStatistics().ConfigureAwait(false);
            }
        }

        public async Task<long> ChangeMessageStatusAsync(IList<ObjectId> messageIds, QueueType status)
        {
            long rtn = 0;
            // An empty list returns 0 without touching the database or the statistics.
            if (messageIds.Any())
            {
                var query = Query<MongoMessage>.In(m => m.ObjectId, messageIds);
                var updates = new UpdateBuilder<MongoMessage>();
                updates.Set(m => m.QueueType, status);
                updates.CurrentDate(m => m.ModifiedDateTime);
                // Requeued messages also get a fresh creation time.
                if (status == QueueType.Queued)
                    updates.CurrentDate(m => m.CreatedDateTime);

                var result = await MongoQueue.MessageCollection.UpdateManyAsync(query, updates).ConfigureAwait(false);
                await MongoQueue.RecalcStatistics().ConfigureAwait(false);
                // Returns the number of documents the server reported as modified.
                rtn = result.ModifiedCount;
            }
            return rtn;
        }

        /// <summary>
        /// Copies every message that the request matches, oldest first, into the queue of the target
        /// device in the same database, each as a new Queued message.
        /// </summary>
        public async Task CopyMessagesToQueueAsync(MongoMessageQueryRequest request, Guid targetDeviceKey)
        {
            var targetQueue = new MongoQueue(targetDeviceKey, Configuration);
            // Loads every match with its data into memory; the request's Count and PagingId play
            // no part here.
            var messages = await MongoQueue.MessageCollection.Find(BuildCommand(request)).Sort(SortBy<MongoMessage>.Ascending(m => m.ObjectId)).ToListAsync().ConfigureAwait(false);
            foreach (var message in messages)
            {
                // These fields are reset so each copy is stored as a fresh Queued document,
                // without the source's modification time or history flag.
                message.ObjectId = ObjectId.Empty;
                message.QueueType = QueueType.Queued;
                message.CreatedDateTime = DateTime.UtcNow;
                message.ModifiedDateTime = null;
                message.HasProcessingHistory = null;
                await targetQueue.QueueMessage(message).ConfigureAwait(false);
            }
            // The target queue is stopped after the last copy has been queued.
            targetQueue.Stop();
        }

        /// <summary>
        /// Queues each document as given, one at a time and in order.
        /// </summary>
        public async Task ManualQueueMessageAsync(IEnumerable<MongoMessage> messages)
        {
            foreach (var message in messages)
            {
                await MongoQueue.QueueMessage(message).ConfigureAwait(false);
            }
        }

        #endregion

        #region precompiled MessageFlows

        /// <summary>
        /// Holds the queue-activity timestamps under its own lock, because the polling loop updates
        /// them and the watchdog timer reads them on other threads.
        /// </summary>
        private class QueueErrorTracker
        {
            private readonly QueueDevice m_Queue;
            private readonly object m_SyncRoot = new object();

            public QueueErrorTracker(QueueDevice queue)
            {
                m_Queue = queue;
            }

            private DateTime? m_OldestQueuedMessageDateTime; // older than the last processed message
            private DateTime m_LastEmptyQueueDateTime;      // any time the queue was emptied
            private DateTime m_LastMessageProcessedDateTime;// time the last message was actually processed
            private DateTime m_LastRunDateTime;             // last time this function was called

            /// <summary>
            /// The given stamp is stored as the oldest queued time, and the processed time is set
            /// to the current UTC time.
            /// </summary>
            public void UpdateLastMessageProcessed(DateTime stamp)
            {
                lock (m_SyncRoot)
                {
                    m_OldestQueuedMessageDateTime = stamp;
                    m_LastMessageProcessedDateTime = DateTime.UtcNow;
                }
            }

            public void UpdateLastEmptyQueueDateTime(DateTime dateTime)
            {
                lock (m_SyncRoot)
                {
                    m_LastEmptyQueueDateTime = dateTime;
                }
            }

            /// <summary>
            /// Resets the three timestamps to now whenever ConfigureWatchDogTimer arms the
            /// watchdog.
            /// </summary>
            public void Initialize()
            {
                lock (m_SyncRoot)
                {
                    m_LastMessageProcessedDateTime = m_LastEmptyQueueDateTime = m_LastRunDateTime = DateTime.UtcNow;
                }
            }

            public void CheckForQueueErrorConditions()
            {
                lock (m_SyncRoot)
                {
                    // Both thresholds must be positive here, while the watchdog is armed when
                    // either one is.
                    if (m_Queue.Configuration.GenerateErrorQueuedMessageOlderThanXMinutes <= 0 || m_Queue.Configuration.GenerateErrorNoMessagesReceivedInMinutes <= 0)
                        return;

                    // ensure this runs at most every 5 minutes
                    var now = DateTime.UtcNow;
                    // Whole minutes are compared: a last run 7 minutes ago passes, while 4.9
                    // minutes truncates to 4 and returns. Abs treats a clock moved backwards as
                    // elapsed time.
                    var minutesSinceLastRun = Math.Abs((int) now.Subtract(m_LastRunDateTime).TotalMinutes);
                    if (minutesSinceLastRun < MinimumTimeBetweenErrorConditionsCheckInMinutes)
                        return;

                    try
                    {
                    }
                    finally
                    {
                        // The run time is recorded in a finally block, so the five-minute spacing
                        // holds even when the check throws.
                        m_LastRunDateTime = now;
                    }
                }
            }
        }

        /// <summary>
        /// Keys under which the well-known fields are stored in each message's keyword list;
        /// OnDequeueMessage reads them and BuildCommand matches on them, so documents stored under
        /// other keys would not be recognized.
        /// </summary>
        public const string Keyword_MessageIdentifier = "__1";
        public const string Keyword_AccountNumber = "__2";
        public const string Keyword_MessageType = "__3";
        public const string Keyword_PatientId = "__4";
        public const string Keyword_ExamId = "__5";
        public const string Keyword_MessageDateTime = "__6";

        #endregion
    }
}
