// Stand-in for the host engine: devices, their attributes and the interfaces a queue device offers.
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Connexion.Share;
using Connexion.Share.Logger;

namespace Connexion.Core
{
    /// <summary>
    /// What the engine knows of any device: the host wires its key and its place on a channel, loads its
    /// configuration, starts and stops it, and the channel hands it messages.
    /// </summary>
    public abstract class BaseDevice
    {
        protected BaseDevice()
        {
            Logger = LogManager.GetLogger(GetType().FullName);
        }

        public Guid DeviceKey { get; set; }

        /// <summary>The device's place on its channel.</summary>
        public MessageChannelDevice MessageChannel { get; set; }

        public ILogger Logger { get; private set; }

        public RealtimeDeviceDisplayStatus RealtimeDeviceDisplayStatus { get; } = new RealtimeDeviceDisplayStatus();

        public virtual bool DeviceChangesMessage
        {
            get { return false; }
        }

        public virtual void Load(string configuration)
        {
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void Pause()
        {
        }

        public virtual Task ProcessMessageAsync(IMessageContext context)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>A device whose configuration is read from its JSON form by <see cref="Load"/>.</summary>
    public abstract class VelreVanBaseDevice<TConfig> : BaseDevice
    {
        public TConfig Configuration { get; protected set; }

        public override void Load(string configuration)
        {
            Configuration = Serialization.Deserialize<TConfig>(configuration);
        }
    }

    /// <summary>The status text the host shows on a device.</summary>
    public class RealtimeDeviceDisplayStatus
    {
        public string Text { get; private set; }

        public void Set(string text, System.Windows.Media.Color color)
        {
            Text = text;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DevicePluginAttribute : Attribute
    {
        public DevicePluginAttribute(string name, string description, DeviceDefinitionFlags flags, Type inType, Type outType, Type factoryType)
        {
        }
    }

    /// <summary>Marks a method (object sender, event args) that receives the events of a topic.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic)
        {
            Topic = topic;
        }

        public string Topic { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedAttribute : Attribute
    {
    }

    [DataContract]
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Message counts per status.</summary>
    public class DeviceStatistic
    {
        public long QueuedCount { get; set; }

        public long ProcessingCount { get; set; }

        public long SentCount { get; set; }

        public long ErrorCount { get; set; }

        public long FilteredCount { get; set; }

        public long RejectedCount { get; set; }
    }

    public interface IQueueDevice
    {
    }

    public interface IQueueDeviceConfiguration
    {
    }

    public interface IQueueDeviceUI
    {
    }
}
