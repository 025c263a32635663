// Stand-in for the host engine: the message context, its processing history and the stored message entity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Connexion.Core;
using Connexion.Core.HL7;
using Connexion.Core.Interface;
using Connexion.Share;
using QueueMessage = Connexion.Queue.Entity.Message;

namespace Connexion.Core
{
    public interface IMessageContext
    {
    }

    /// <summary>A stored message that can give back the message object it holds.</summary>
    public interface ISerializableMessage
    {
        object Object { get; }
    }

    /// <summary>A message on its way along a channel, with its reserved fields, keywords, attachments and history.</summary>
    public class MessageContext : IMessageContext
    {
        /// <param name="channel">The channel the message travels on; may be null.</param>
        /// <param name="message">The message; an HL7 message also fills the reserved fields.</param>
        /// <param name="snapshotMessage">True to hold a copy of the message instead of the message itself.</param>
        public MessageContext(MessageChannel channel, object message, bool snapshotMessage)
        {
            Message = snapshotMessage ? MessageFactory.GlobalInstance.Copy(message) : message;
            var hl7 = Message as HL7Message;
            if (hl7 == null) return;
            var msh = hl7.MSH;
            var pid = hl7.Segments.FirstOrDefault<PID>();
            var obr = hl7.Segments.FirstOrDefault<OBR>();
            MessageIdentifier = msh.MessageControlID_10.Value;
            MessageType = msh.MessageType_09.ToString();
            AccountNumber = pid?.PatientAccountNumber_18.ToString();
            PatientId = pid?.PatientIdentifierList_03.First.IDNumber_01.Value;
            ExamId = obr?.FillerOrderNumber_03.ToString();
            DateTime time;
            var digits = new string((msh.DateTimeOfMessage_07.Value ?? "").Where(char.IsDigit).Take(14).ToArray());
            if (DateTime.TryParseExact(digits, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                MessageDateTime = time;
            UpdateMessageEntityFromContext(MessageEntity);
        }

        public static MessageContext CreateFrom(MessageChannel channel, object message, bool snapshotMessage)
        {
            return new MessageContext(channel, message, snapshotMessage);
        }

        public object Message { get; private set; }

        public QueueMessage MessageEntity { get; } = new QueueMessage();

        public string MessageIdentifier { get; set; }

        public string AccountNumber { get; set; }

        public string ExamId { get; set; }

        public string MessageType { get; set; }

        public string PatientId { get; set; }

        public DateTime? MessageDateTime { get; set; }

        public Guid? CorrelationKey { get; set; }

        /// <summary>Free keywords.</summary>
        public List<string> Keywords { get; } = new List<string>();

        public IMessageAttachmentCollection Attachments { get; } = new MessageAttachmentCollection();

        public List<DeviceHistory> ExecutionHistory { get; } = new List<DeviceHistory>();

        public QueueType QueueType { get; set; }

        public bool Canceled { get; set; }

        /// <summary>Set by a device to end the message's way along the channel after it.</summary>
        public bool StopProcessing { get; set; }

        public bool IsSaved { get; private set; }

        public void SaveMessage()
        {
            IsSaved = true;
        }

        /// <summary>
        /// Records the exception as an event of the latest device history; an error or a critical event puts
        /// the message in error.
        /// </summary>
        public void WriteEvent(EventSeverity severity, Exception exception)
        {
            var history = ExecutionHistory.LastOrDefault() ?? ExecutionHistory.AddWithReturn(new DeviceHistory { DateTime = DateTime.UtcNow });
            history.Events.Add(new ProcessingEvent { DeviceKey = history.DeviceKey, DateTime = DateTime.UtcNow, Severity = severity, Message = exception.GetExceptionChain() });
            if (severity >= EventSeverity.Error)
                QueueType = QueueType.Error;
        }

        public void UpdateMessageContextFromEntity(QueueMessage entity)
        {
            MessageIdentifier = entity.MessageIdentifier;
            AccountNumber = entity.AccountNumber;
            ExamId = entity.ExamId;
            MessageType = entity.MessageType;
            PatientId = entity.PatientId;
            MessageDateTime = entity.MessageDateTime;
        }

        public void UpdateMessageEntityFromContext(QueueMessage entity)
        {
            entity.MessageIdentifier = MessageIdentifier;
            entity.AccountNumber = AccountNumber;
            entity.ExamId = ExamId;
            entity.MessageType = MessageType;
            entity.PatientId = PatientId;
            entity.MessageDateTime = MessageDateTime;
        }
    }

    /// <summary>What one device did with a message.</summary>
    public class DeviceHistory
    {
        public Guid DeviceKey { get; set; }

        public DateTime DateTime { get; set; }

        public QueueType Status { get; set; }

        /// <summary>Milliseconds the device took.</summary>
        public long ElapsedTime { get; set; }

        public bool DeviceModifiedMessage { get; set; }

        public ProcessingEventCollection Events { get; set; } = new ProcessingEventCollection();

        public SerializedObject OutboundMessage { get; set; }

        public int Grouping { get; set; }
    }

    public class ProcessingEvent
    {
        public Guid DeviceKey { get; set; }

        public int Grouping { get; set; }

        public string DeviceName { get; set; }

        public DateTime DateTime { get; set; }

        public string Message { get; set; }

        public EventSeverity Severity { get; set; }
    }

    public class ProcessingEventCollection : List<ProcessingEvent>
    {
        public bool HasErrors
        {
            get { return this.Any(e => e.Severity >= EventSeverity.Error); }
        }
    }
}

namespace Connexion.Queue.Entity
{
    /// <summary>A stored message as the engine's screens see it.</summary>
    public class Message
    {
        public long MessageId { get; set; }

        /// <summary>Free keywords separated by spaces.</summary>
        public string Keywords { get; set; }

        public string MessageIdentifier { get; set; }

        public string AccountNumber { get; set; }

        public string ExamId { get; set; }

        public string MessageType { get; set; }

        public string PatientId { get; set; }

        public DateTime? MessageDateTime { get; set; }

        public Guid? CorrelationKey { get; set; }

        public QueueType QueueType { get; set; }

        public byte[] AttachmentDataBytes { get; set; }

        public int AttachmentSize { get; set; }

        public List<DeviceHistory> ProcessingHistory { get; set; } = new List<DeviceHistory>();

        public virtual bool ProcessingHistorySortAsc { get; set; }
    }
}
