// Stand-in for the host engine: channels, the places of devices on them and the topic events they raise.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Connexion.Core
{
    /// <summary>Devices in order; a message posted by one device goes to each device after it.</summary>
    public class MessageChannel
    {
        public const string AfterDeviceProcessMessageTopic = "topic://MessageChannel/AfterDeviceProcessMessage";

        internal readonly List<MessageChannelDevice> m_Devices = new List<MessageChannelDevice>();

        public MessageChannel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public ChannelState Status { get; set; } = ChannelState.Enabled;

        /// <summary>
        /// Puts the object at the end of the channel. An engine device also gets a new device key and its place.
        /// </summary>
        public MessageChannelDevice AddDevice(object device)
        {
            var place = new MessageChannelDevice(this, device);
            var engineDevice = device as BaseDevice;
            if (engineDevice != null)
            {
                engineDevice.DeviceKey = place.DeviceEntity.DeviceKey;
                engineDevice.MessageChannel = place;
            }
            m_Devices.Add(place);
            return place;
        }

        /// <summary>
        /// Runs the devices after the given place in order and records a history entry for each. A failing
        /// device puts the message in error and ends the run; so does a device that stops processing. After
        /// each device, and once more when the end of the channel is reached, the topic event is raised.
        /// </summary>
        public async Task ProcessNextAsync(MessageChannelDevice after, MessageContext context)
        {
            foreach (var place in m_Devices.Skip(m_Devices.IndexOf(after) + 1))
            {
                var device = place.Device as BaseDevice;
                if (device == null) continue;
                var history = context.ExecutionHistory.AddWithReturn(new DeviceHistory { DeviceKey = device.DeviceKey, DateTime = DateTime.UtcNow, Status = QueueType.Processing });
                var watch = Stopwatch.StartNew();
                var hasError = false;
                try
                {
                    await device.ProcessMessageAsync(context).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    context.WriteEvent(EventSeverity.Error, ex);
                    hasError = true;
                }
                history.ElapsedTime = watch.ElapsedMilliseconds;
                history.Events.ForEach(e => e.DeviceName = place.DeviceEntity.DeviceDisplayName);
                history.Status = hasError ? QueueType.Error : QueueType.Sent;
                Publish(new ProcessingEventArgs { HasError = hasError, MessageContext = context });
                if (hasError || context.StopProcessing) return;
            }

            if (context.QueueType != QueueType.Error)
                context.QueueType = QueueType.Sent;
            Publish(new ProcessingEventArgs { ProcessingCompleted = true, MessageContext = context });
        }

        private void Publish(ProcessingEventArgs args)
        {
            EventBroker.Publish(AfterDeviceProcessMessageTopic, this, args, m_Devices.Select(p => p.Device));
        }
    }

    /// <summary>A device's place on a channel.</summary>
    public class MessageChannelDevice
    {
        public MessageChannelDevice(MessageChannel channel, object device)
        {
            MessageChannel = channel;
            Device = device;
            DeviceEntity = new Share.Entity.Device { DeviceKey = Guid.NewGuid(), DeviceDisplayName = device.GetType().Name };
        }

        public MessageChannel MessageChannel { get; private set; }

        public object Device { get; private set; }

        public Share.Entity.Device DeviceEntity { get; private set; }

        public ChannelState Status { get; set; } = ChannelState.Enabled;

        public bool IsClientChannel { get; set; }

        /// <summary>A context for a copy of the message, so later changes to the message do not reach it.</summary>
        public IMessageContext CreateMessageContext(object message)
        {
            return new MessageContext(MessageChannel, message, true);
        }

        /// <summary>Hands the context to the devices after this one.</summary>
        public Task PostOnChannelAsync(IMessageContext context)
        {
            return MessageChannel.ProcessNextAsync(this, (MessageContext)context);
        }
    }

    public class ProcessingEventArgs : EventArgs
    {
        public bool HasError { get; set; }

        public bool ProcessingCompleted { get; set; }

        public MessageContext MessageContext { get; set; }
    }

    /// <summary>Delivers topic events to the [EventSubscription] methods of the receivers and of registered subscribers.</summary>
    public static class EventBroker
    {
        private static readonly List<object> s_Subscribers = new List<object>();

        public static void Register(object subscriber)
        {
            lock (s_Subscribers)
                s_Subscribers.Add(subscriber);
        }

        public static void Unregister(object subscriber)
        {
            lock (s_Subscribers)
                s_Subscribers.Remove(subscriber);
        }

        public static void Publish(string topic, object sender, EventArgs args, IEnumerable<object> receivers)
        {
            lock (s_Subscribers)
                receivers = receivers.Concat(s_Subscribers).Distinct().ToList();
            foreach (var receiver in receivers)
            {
                foreach (var method in receiver.GetType().GetMethods())
                {
                    if (method.GetCustomAttributes<EventSubscriptionAttribute>().Any(a => a.Topic == topic))
                        method.Invoke(receiver, new[] { sender, args });
                }
            }
        }
    }
}

namespace Connexion.Share.Entity
{
    public class Device
    {
        public Guid DeviceKey { get; set; }

        public string DeviceDisplayName { get; set; }
    }

    public class Channel
    {
        public string Name { get; set; }

        public List<Device> Devices { get; set; } = new List<Device>();
    }
}
