/*
 * Runs a load test against fifty Mongo-backed queues that all share one connection configuration.
 * Start creates the cancellation source and the queue list, starts every queue, and then launches
 * one endless async loop per queue. Each loop turns a serialized template into a message object
 * once, then keeps enqueueing fresh copies of it. Stop cancels the shared token, stops each queue
 * and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eldetor.Queue.Mongo;
using Connexion.Core;
using System.Threading;
using Connexion.Share;

namespace MongoPerfTest
{
    public class MongoTester
    {
        private const string hl7 = @"MSH|^~\&|EPIC|HOSP|PACS|HOSP|20110111204758||ADT^A08|9701466|P|2.2|EVN||201012221745|PID|||100001||DOE^JANE^ANN|^^DOE|19340901|F||U|100 MAIN STREET^^ANYTOWN^UT^00000^USA^^SAMPLE COUNTY||(555)-010-0001|(555)-010-0002||||000-00-0001|000-00-0001||||||||||PV1||O|NEPH^^|||^^|2190^SMITH^JOHN^^^|308447^JONES^MARK^R^^||TRP||||||||||BLUE CROSS||||||||||||||||||||||||201101111454|IN1|1|BC-PPO^|BLUE CROSS OF ILLINOIS||||(555)-010-0003|000-00-0002||||||||ROE^RICHARD^LEE|||200 OAK AVENUE^^ANYTOWN^CA^^USA^^SAMPLE COUNTY";
        /// <summary>
        /// Serialized message template that each loop deserializes once before it starts
        /// enqueueing.
        /// </summary>
        private const string mm = @"{""CreatedDateTime"":""2015-02-17T22:23:19.6979834Z"",""Keywords"":[{""Key"":""__1"",""Value"":""IHS-20110601061000.00010""},{""Key"":""__2"",""Value"":""000-00-0100""},{""Key"":""__3"",""Value"":""ORU^R01""},{""Key"":""__4"",""Value"":""50217142319.10""},{""Key"":""__5"",""Value"":""5021714231910""},{""Key"":""__6"",""Value"":""634425054000000000""},{""Key"":""0"",""Value"":""000-00-0100""},{""Key"":""1"",""Value"":""110601011000.10""}],""Data"":""MSH|^~\\&|ADM|SHM|ALL|ALL|20110601061000.00||ORU^R01|IHS-20110601061000.00010|P|2.1\rPID|1||50217142319.10||DOE^JOHN^PAUL^^^DED||19721110|F|||300 ELM STREET^ANYTOWN^SAMPLE^CO^00000^|||||||000-00-0100|000-00-0100\rPV1|1|I|P186^R4^B5|C|||000-00-0201^BROWN^ALAN^LEE^MD^DR|000-00-0202^GREEN^PETER^SAM^MD^DR||||||3||||IN||||||||||||||||||||||||||20110601120500\rNK1|1|DOE^MARY^ELLEN^^^CMA|MO\rIN1|1|TRICARE||||||||||||||DOE^JOHN^PAUL^^^DED|SELF\rORC|RE|110601011000.10|||CM||||20110601011000|000-00-0203^WHITE^ANNA^BETH^MD^DR||000-00-0204^BLACK^DAVID^EDWARD^MD^DR\rOBR||110601011000.10|5021714231910|^||||||||||||000-00-0204^BLACK^DAVID^EDWARD^MD^DR|(555)-010-0004||||||||F|||||||000-00-0205&GRAY&IAN&FRANK&MD&DR|000-00-0205&GRAY&IAN&FRANK&MD&DR||000-00-0206&HILL&GEORGE&JAMES&MD&DR|20110601011000\rOBX|1|TX|||Results for patient: JOHN DOE||||||F\rOBX|2|TX|||Exam 20110601011000: ||||||F\rOBX|3|TX|||Referring Physician: Dr. PETER, GREEN||||||F\rOBX|4|TX|||Attending Physician: Dr. ALAN, BROWN||||||F\rOBX|5|TX|||Principal Result Interpreter: Dr. IAN, GRAY||||||F\r"",""DataSize"":1143,""DataType"":""Connexion.Share.HL7MessageFactory"",""QueueType"":""Queued"",""ProcessingHistories"":[]}";

      
        /// <summary>
        /// Sets how many queues are created and how many loops run at the same time.
        /// </summary>
        private const int _numQueues = 50;
        /// <summary>
        /// InitQueues fills this list and Stop empties it.
        /// </summary>
        private List<MongoQueue> _Queues;
        /// <summary>
        /// All loops share this source and read its state once per iteration, before each enqueue.
        /// </summary>
        CancellationTokenSource _cts;


        /// <summary>
        /// The token source has to exist before StartQueuing, because every loop reads _cts. Queues
        /// are started in InitQueues before any message is enqueued.
        /// </summary>
        public void Start()
        {
            _cts = new CancellationTokenSource();

            _Queues = new List<MongoQueue>(_numQueues);
            
            InitQueues();

            StartQueuing();
        }

        public void Stop()
        {
            _cts?.Cancel();

            // Stop can run before Start has created the token and the list, in which case it does
            // nothing.
            if(_Queues != null)
            { 
                // Stop does not wait for the loops. A loop that is awaiting QueueMessage when its
                // queue is stopped only sees the cancellation after that call completes.
                _Queues.ForEach(q => q.Stop());
                _Queues.Clear();
            }
        }

        private void InitQueues()
        {
            // Every queue receives this same configuration object, so the queues differ only by
            // their generated Guid.
            QueueDeviceConfiguration config = new QueueDeviceConfiguration
            {
                MongoDataPath = @"e:\mongo",
                MongoHost = "localhost",
                MongoPort = 27017
            };

            Guid queueId; 

            for(int i = 0; i < _numQueues; i++)
            {
                queueId = Guid.NewGuid();
   
                MongoQueue queue = _Queues.AddWithReturn(new MongoQueue(queueId, config));

                // Each queue is started as soon as it is created, so all fifty are running before
                // any loop begins enqueueing.
                queue.Start();
            }

        }

        private void StartQueuing()
        {
            foreach(MongoQueue q in _Queues)
            {
                // The returned task is not awaited, so every queue's loop starts and runs
                // concurrently and Start returns once each loop reaches its first await. A loop that
                // fails prints its error.
                QueueMessages(q).ContinueWith(t => Console.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private async Task QueueMessages(MongoQueue q)
        {           
            // Deserialization happens once per loop, not once per message, so each iteration only
            // copies fields.
            MongoMessage m = Serialization.Deserialize<MongoMessage>(mm); 

            while (true)
            {
                if (_cts.IsCancellationRequested)
                    break;
                // Each iteration builds a new message from the template's fields. It stamps the
                // current UTC time as the creation time, clears the modified time and forces the
                // Queued type.
                MongoMessage message = new MongoMessage()
                {
                    AttachmentBytes = m.AttachmentBytes,
                    AttachmentSize = m.AttachmentSize,
                    ChildBytes = m.ChildBytes,
                    ChildObjectIds = m.ChildObjectIds,
                    CorrelationKey = m.CorrelationKey,
                    CreatedDateTime = DateTime.UtcNow,
                    Data = m.Data,
                    DataSize = m.DataSize,
                    DataType = m.DataType,
                    HasProcessingHistory = m.HasProcessingHistory,
                    Keywords = m.Keywords,
                    ModifiedDateTime = null,
                    QueueType = Connexion.Core.QueueType.Queued,
                    SourceDeviceKey = m.SourceDeviceKey,
                    SourceUri = m.SourceUri
                };

                // Awaiting each enqueue keeps at most one message in flight per queue, so
                // concurrency equals the queue count. An exception here ends the loop and faults
                // its task.
                await q.QueueMessage(message);
            }
            
        }


    }
}
