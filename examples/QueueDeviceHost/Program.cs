using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Share;
using Eldetor.Queue.Mongo;
using VelreVan.DataGeneration;

namespace QueueDeviceHost
{
    /// <summary>
    /// Does the host engine's part for the queue device: puts it on a channel before a device that
    /// prints what it receives, loads its configuration, starts it, posts a few HL7 messages, lets it
    /// forward them, shows what it stored and stops it.
    /// </summary>
    class Program
    {
        static async Task Main(string[] args)
        {
            var channel = new MessageChannel("Example");
            var device = new QueueDevice();
            channel.AddDevice(device);
            channel.AddDevice(new PrintingDevice());

            // The device's own poll loop names a WPF type and cannot run here, so its first poll is
            // put an hour away and this host dequeues in its place.
            device.Load(Serialization.Serialize(new QueueDeviceConfiguration { MongoHost = "localhost", IsSynchronous = false, EmptyQueueSleepTime = 3600000 }));
            device.Start();

            var generation = new HL7MessageDataGeneration();
            for (var i = 0; i < 3; i++)
                await channel.ProcessNextAsync(null, new MessageContext(channel, generation.GenerateExam(), true));

            var forwarded = await device.MongoQueue.DequeueMessages(device.OnDequeueMessage, CancellationToken.None);
            Console.WriteLine("Forwarded {0} messages.", forwarded);

            var response = await device.QueryMessagesAsync(new MongoMessageQueryRequest { Count = 10 });
            foreach (var message in response.Messages)
                Console.WriteLine("Stored {0}: {1}, keywords {2}", message.ObjectId, message.QueueType, string.Join(", ", message.Keywords.Select(k => k.Key + "=" + k.Value)));

            device.Stop();
        }
    }

    /// <summary>
    /// The device after the queue: prints each message it receives.
    /// </summary>
    class PrintingDevice : BaseDevice
    {
        public override Task ProcessMessageAsync(IMessageContext context)
        {
            var messageContext = (MessageContext)context;
            Console.WriteLine("Received {0} {1}:", messageContext.MessageType, messageContext.MessageIdentifier);
            Console.WriteLine(messageContext.Message.ToString().Replace('\r', '\n'));
            return Task.CompletedTask;
        }
    }
}
