/*
 * Accumulates items in memory and hands them in batches to a caller-supplied asynchronous flush
 * delegate. A batch is flushed when 100 items or 1 MiB of reported size is reached, when a
 * one-shot timer fires, or when Flush is called. All three paths take the pending list out under
 * m_ListLock and call the private Flush after releasing that lock, so enqueuing continues while a
 * batch is written. The private Flush runs one batch at a time under m_FlushLock, retries the
 * delegate when it throws, and re-arms the timer afterwards. Start must be called to arm the timer
 * for the first time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Share.Logger;
using Connexion.Share.Threading;

namespace Eldetor.Queue.Mongo
{
    public class MongoBuffer<T> where T : class
    {
        private readonly ILogger Logger = LogManager.GetLogger("Connexion.Queue.MongoDb.MongoBuffer");
        private readonly SimpleHybridLock m_ListLock = new SimpleHybridLock();
        private readonly SimpleHybridLock m_FlushLock = new SimpleHybridLock();
        private const int m_MaxItems = 100;
        /// <summary>
        /// Byte threshold of 1,048,576. The sizes counted against it are the itemSize values passed
        /// by callers and summed here, not measured.
        /// </summary>
        private const long m_MaxByteLength = (1024 * 1024);
        private CancellationToken m_CancellationToken = CancellationToken.None;
        private readonly TimeSpan m_BufferTimeout;
        private readonly Timer m_FlushTimer;
        private long m_CurrentByteLength;
        private readonly List<T> m_Items;
        private readonly Func<List<T>, Task> m_FlushAction;
        private readonly QueueDeviceConfiguration m_Configuration;

        public MongoBuffer(Func<List<T>, Task> flushAction, QueueDeviceConfiguration configuration, TimeSpan bufferTimeout)
        {
            m_BufferTimeout = bufferTimeout;
            m_Configuration = configuration;
            m_FlushAction = flushAction;
            m_Items = new List<T>(m_MaxItems);
            // The timer is created without a due time, so OnBufferTimeout does not fire until
            // Start arms it.
            m_FlushTimer = new Timer(OnBufferTimeout);
        }

        public void Start()
        {
            // The period is Infinite, so the timer fires once. OnBufferTimeout or the private
            // Flush must re-arm it each time.
            m_FlushTimer.Change((long)m_BufferTimeout.TotalMilliseconds, Timeout.Infinite);
        }

        public void Stop()
        {

        }

        public async Task Enqueue(T item, long itemSize)
        {
            List<T> toFlush = null;

            await m_ListLock.EnterAsync(m_CancellationToken).ConfigureAwait(false);
            try
            {
                m_Items.Add(item);
                m_CurrentByteLength += itemSize;

                // Example: three items each reported at 400,000 bytes reach 1,200,000 on the third
                // Enqueue. That crosses 1,048,576 and triggers a flush with only 3 of 100 items
                // buffered.
                var maxItemsReached = m_Items.Count >= m_MaxItems;
                var maxByteLengthReached = m_CurrentByteLength >= m_MaxByteLength;

                if (maxByteLengthReached || maxItemsReached || m_CancellationToken.IsCancellationRequested)
                {
                    Logger.TraceFormat("Flush triggered: Items={0}, Size={1}", m_Items.Count, m_CurrentByteLength);

                    // The batch is copied and the list cleared under the lock, so the slow flush
                    // runs after Leave and other callers can keep adding items.
                    toFlush = m_Items.ToList();
                    m_Items.Clear();
                    m_CurrentByteLength = 0;
                }
            }
            finally
            {
                m_ListLock.Leave();
            }

            if (toFlush != null)
            {
                await Flush(toFlush).ConfigureAwait(false);
            }
        }

        public async Task Flush()
        {
            await m_ListLock.EnterAsync(CancellationToken.None).ConfigureAwait(false);
            List<T> toFlush;
            try
            {
                Logger.TraceFormat("Manual Flush triggered: Items={0}, Size={1}", m_Items.Count, m_CurrentByteLength);

                toFlush = m_Items.ToList();
                m_Items.Clear();
                m_CurrentByteLength = 0;
            }
            finally
            {
                m_ListLock.Leave();
            }

            // An empty buffer produces no delegate call and leaves the timer untouched.
            if (toFlush.Any())
            {
                await Flush(toFlush).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This is async void because it is the Timer callback. The timer is stopped first so it
        /// cannot fire again while this run is in progress.
        /// </summary>
        public async void OnBufferTimeout(object state)
        {
            m_FlushTimer.Change(Timeout.Infinite, Timeout.Infinite);

            List<T> toFlush = null;

            await m_ListLock.EnterAsync(m_CancellationToken).ConfigureAwait(false);
            try
            {
                if (m_Items.Any())
                {
                    Logger.TraceFormat("Flush triggered via timeout: Items={0}, Size={1}", m_Items.Count, m_CurrentByteLength);

                    toFlush = m_Items.ToList();
                    m_Items.Clear();
                    m_CurrentByteLength = 0;
                }
            }
            finally
            {
                m_ListLock.Leave();
            }

            if (toFlush != null)
            {
                await Flush(toFlush).ConfigureAwait(false);
            }
            else if (!m_CancellationToken.IsCancellationRequested)
            {
                m_FlushTimer.Change((long)m_BufferTimeout.TotalMilliseconds, Timeout.Infinite);
            }
        }

        private async Task Flush(List<T> toFlush)
        {
            m_FlushTimer.Change(Timeout.Infinite, Timeout.Infinite);
            await m_FlushLock.EnterAsync(CancellationToken.None).ConfigureAwait(false);

            try
            {
                int i;
                // Allows up to four attempts. A successful call breaks out before the delay.
                for (i = 0; i <= 3; i++)
                {
                    try
                    {
                        await m_FlushAction(toFlush).ConfigureAwait(false);

                        // Remove elements, but keep the object
                        for (var j = 0; j < toFlush.Count; j++)
                        {
                            toFlush[j] = null;
                        }

                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorFormat(5652, "Flush error {0}: Failed to flush buffer. Retry in 5s: {1}", i, ex.GetExceptionChain(false));
                    }

                    // Runs only after a failed attempt, including the last one.
                    await Task.Delay(5000, m_CancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                m_FlushLock.Leave();

                // Restarts the one-shot timer after each batch, so later items are still flushed
                // by timeout.
                if(!m_CancellationToken.IsCancellationRequested)
                    m_FlushTimer.Change((long)m_BufferTimeout.TotalMilliseconds, Timeout.Infinite);
            }
        }
    }
}
