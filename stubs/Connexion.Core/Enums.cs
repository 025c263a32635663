// Stand-in for the host engine: the enumerations that the parts use.
using System;

namespace Connexion.Core
{
    /// <summary>
    /// Message status. The two vocabularies of the callers are aliases of one another, and Unknown (the
    /// default) means "any status".
    /// </summary>
    public enum QueueType
    {
        Unknown = 0,
        All = Unknown,
        Queued,
        Queue = Queued,
        Processing,
        Sent,
        Processed = Sent,
        Error,
        Errored = Error,
        Filtered,
        Rejected
    }

    public enum ChannelState { Stopped, Enabled, Disabled }

    public enum DeviceState { Stopped, Running, Paused }

    public enum EventSeverity { Information, Warning, Error, Critical }

    public enum DataFormatType { Uncompressed, Compressed }

    [Flags]
    public enum DeviceDefinitionFlags { None = 0, CanInboundSubmit = 1, CanInboundHandleMultipleCommands = 2 }

    public enum MessageDialogStyle { None, OK, YesNo, YesNoCancel }

    public enum DateRangesWithCustomAndAll { All, Today, Last_1_Day, Last_7_Days, Last_30_Days, Custom }
}
