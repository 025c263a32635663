// Stand-in for the host engine: what a device screen gets from the host, and the host services it calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Core.Interface;
using Connexion.Device;
using Connexion.Share;
using Connexion.Share.Logger;
using QueueMessage = Connexion.Queue.Entity.Message;

namespace Connexion.Core
{
    public interface IDeviceUIParams
    {
        Guid DeviceKey { get; }
        IClientChannel OwnerChannel { get; }
        ILogger Logger { get; }
        ICollection<object> ProgressBars { get; }
        ClientChannelDeviceContext ClientChannelDeviceContext { get; }
        bool IsRunningWithElevatedPriviliges { get; }

        /// <summary>This device's message retention in days; null when it inherits the host's default.</summary>
        int? MessageRetentionInDays { get; set; }

        int InheritedMessageRetentionInDays { get; }

        /// <summary>The devices and the channels that the host holds, for naming a device key on screen.</summary>
        IEnumerable<Share.Entity.Device> Devices { get; }

        IEnumerable<Share.Entity.Channel> Channels { get; }

        /// <summary>Calls the device method of that name; the task carries its result (null for a plain Task).</summary>
        Task<object> InvokeAsyncMethod(string methodName, params object[] args);
    }

    /// <summary>The screen's link to a device in the same process.</summary>
    public class DeviceUIParams : IDeviceUIParams
    {
        private static readonly Dictionary<Guid, int?> s_MessageRetention = new Dictionary<Guid, int?>();

        private readonly BaseDevice m_Device;

        public DeviceUIParams(BaseDevice device)
        {
            m_Device = device;
            Logger = device.Logger;
        }

        public Guid DeviceKey
        {
            get { return m_Device.DeviceKey; }
        }

        public IClientChannel OwnerChannel { get; set; }

        public ILogger Logger { get; private set; }

        public ICollection<object> ProgressBars { get; } = new ObservableCollection<object>();

        public ClientChannelDeviceContext ClientChannelDeviceContext { get; } = new ClientChannelDeviceContext();

        public bool IsRunningWithElevatedPriviliges { get; set; }

        /// <summary>Kept by the host per device key.</summary>
        public int? MessageRetentionInDays
        {
            get
            {
                lock (s_MessageRetention)
                    return s_MessageRetention.TryGetValue(DeviceKey, out var days) ? days : null;
            }
            set
            {
                lock (s_MessageRetention)
                    s_MessageRetention[DeviceKey] = value;
            }
        }

        /// <summary>The host's default retention, which a device without its own retention inherits.</summary>
        public int InheritedMessageRetentionInDays
        {
            get { return 30; }
        }

        /// <summary>The devices on this device's channel.</summary>
        public IEnumerable<Share.Entity.Device> Devices
        {
            get { return Channels.SelectMany(c => c.Devices); }
        }

        /// <summary>This device's channel with its devices; none when the device is on no channel.</summary>
        public IEnumerable<Share.Entity.Channel> Channels
        {
            get
            {
                var channel = m_Device.MessageChannel?.MessageChannel;
                if (channel == null) return new Share.Entity.Channel[0];
                return new[] { new Share.Entity.Channel { Name = channel.Name, Devices = channel.m_Devices.Select(p => p.DeviceEntity).ToList() } };
            }
        }

        public async Task<object> InvokeAsyncMethod(string methodName, params object[] args)
        {
            var method = m_Device.GetType().GetMethod(methodName);
            var task = (Task)method.Invoke(m_Device, args);
            await task.ConfigureAwait(false);
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }
    }

    /// <summary>The message a client channel shows for the device, with its attachments.</summary>
    public class ClientChannelDeviceContext
    {
        public object CustomMessage { get; private set; }

        public IMessageAttachmentCollection MessageAttachments { get; } = new MessageAttachmentCollection();

        public void SetCustomMessage(object message)
        {
            CustomMessage = message;
        }
    }
}

namespace Connexion.Device
{
    /// <summary>The channel that owns a device, as a screen sees it.</summary>
    public interface IClientChannel
    {
        string ChannelName { get; }
        bool IsImport { get; }
        bool IsSaving { get; }
        bool IsChannelRunning { get; }
        DeviceState GetDeviceState(Guid deviceKey);
        Task SetDeviceStateAsync(Guid deviceKey, DeviceState state);
        Task QueueMessageAsync(Guid deviceKey, QueueMessage message);
        IEnumerable<IDeviceUIParams> GetServerQueues();
    }

    public interface IProxyHost
    {
        void ShowHistoricalMessageCountDialog(Guid deviceKey);
    }

    /// <summary>Host services by type.</summary>
    public static class ServiceProvider
    {
        private static readonly Dictionary<Type, object> s_Instances = new Dictionary<Type, object>();

        public static void Register<T>(T instance)
        {
            lock (s_Instances)
                s_Instances[typeof(T)] = instance;
        }

        public static T GetInstance<T>()
        {
            lock (s_Instances)
                return s_Instances.TryGetValue(typeof(T), out var instance) ? (T)instance : default(T);
        }
    }
}
