/*
 * Runs each load-test driver briefly and checks the result through its private fields, which it
 * reads by reflection. The tester's queues must fill with copies of its sample message. The
 * generator's channel is watched through the event broker until one episode of six completed
 * messages arrives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Core.HL7;
using Connexion.Share;
using Eldetor.Queue.Mongo;
using MongoDB.Driver.Builders;
using MongoPerfTest;
using Xunit;

namespace Backend.Tests.PerfTest
{
    /// <summary>
    /// The load test's two drivers, started off the test's context as the console program starts
    /// them, against the in-process MongoDB stand-in.
    /// </summary>
    public class MongoPerfTestTests
    {
        /// <summary>
        /// Finds a non-public field by name on the object's runtime type. A wrong name makes
        /// GetField return null, so GetValue then throws NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);
        }

        [Fact]
        public async Task MongoTesterFillsEachQueueWithQueuedCopiesOfTheSampleUntilStopped()
        {
            var tester = new MongoTester();
            tester.Stop();
            await Task.Run(() => tester.Start());
            // Copies the tester's list at this point, so the loop below works on a snapshot rather
            // than on the live list.
            var queues = ((List<MongoQueue>)Field(tester, "_Queues")).ToList();
            await Task.Delay(1000);
            tester.Stop();

            // Field "mm" holds the sample message as serialized text, and its Data is what every
            // queued document must carry.
            var data = Serialization.Deserialize<MongoMessage>((string)Field(tester, "mm")).Data;
            Assert.Equal(50, queues.Count);
            foreach (var queue in queues)
            {
                // At least one document per queue, counted by the presence of the ObjectId
                // element.
                Assert.NotEqual(0, await queue.MessageCollection.CountAsync(Query<MongoMessage>.Exists(m => m.ObjectId)));
                Assert.Equal(0, await queue.MessageCollection.CountAsync(Query<MongoMessage>.NE(m => m.QueueType, QueueType.Queued)));
                Assert.Equal(0, await queue.MessageCollection.CountAsync(Query<MongoMessage>.NE(m => m.Data, data)));
            }
        }

        [Fact]
        public async Task GeneratorPostsAnEpisodeOfSixMessagesOnItsChannel()
        {
            var generator = new Generator();
            var subscriber = new Subscriber(((MessageChannelDevice)Field(generator, "m_MessageChannel")).MessageChannel);
            // Registered before Start so that no early message is missed, and removed in the
            // finally block so that a failed wait does not leave it on the shared broker.
            EventBroker.Register(subscriber);
            try
            {
                await Task.Run(() => generator.Start());
                // Polls for up to 400 × 50 ms, about 20 seconds, and stops as soon as six messages
                // have arrived.
                for (var i = 0; i < 400 && subscriber.Count < 6; i++)
                    await Task.Delay(50);
                generator.Stop();
            }
            finally
            {
                EventBroker.Unregister(subscriber);
            }

            // A copy of at most six messages, taken under the lock; if fewer arrived, the sequence
            // comparison below fails.
            var episode = subscriber.Take(6);
            Assert.Equal(new[] { "ADT^A04", "ADT^A08", "ORM^O01", "ORM^O01", "ORU^R01", "ORU^R01" }, episode.Select(c => c.MessageType));
            // All six messages belong to one patient.
            Assert.Single(episode.Select(c => c.PatientId).Distinct());
            var result = (HL7Message)episode[5].Message;
            // Rules out an identifier that renders as just the component separator, so the
            // procedure field has content.
            Assert.NotEqual("^", result.Segments.FirstOrDefault<OBR>().UniversalServiceIdentifier_04.ToString());
            Assert.NotEmpty(result.Segments.FirstOrDefault<PID>().PatientName_05.First.FamilyName_01.Surname_01.Value);
            Assert.NotEmpty(result.Segments.FirstOrDefault<PID>().PatientName_05.First.GivenName_02.Value);
        }

        /// <summary>
        /// Keeps the completed messages of one channel; other tests post on their own channels at
        /// the same time.
        /// </summary>
        private class Subscriber
        {
            private readonly MessageChannel m_Channel;
            private readonly List<MessageContext> m_Received = new List<MessageContext>();

            public Subscriber(MessageChannel channel)
            {
                m_Channel = channel;
            }

            public int Count
            {
                // The lock is needed because the broker adds messages through the handler while
                // the test polls Count from its own thread.
                get { lock (m_Received) return m_Received.Count; }
            }

            public List<MessageContext> Take(int count)
            {
                lock (m_Received)
                    return m_Received.Take(count).ToList();
            }

            [EventSubscription("topic://MessageChannel/AfterDeviceProcessMessage")]
            public void OnAfterDeviceProcessMessage(object sender, ProcessingEventArgs args)
            {
                // Keeps only messages from this subscriber's own channel whose processing has
                // completed, since other tests post on the same topic at the same time.
                if (sender == m_Channel && args.ProcessingCompleted)
                    lock (m_Received)
                        m_Received.Add(args.MessageContext);
            }
        }
    }
}
