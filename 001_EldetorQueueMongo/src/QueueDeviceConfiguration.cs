/*
 * Holds the settings of a Mongo-backed queue device as a serializable, change-notifying object:
 * queue timing and throttling, batch and page sizes, error thresholds, Mongo connection values,
 * grid column visibility flags and an SSL certificate with its password. Each stored setting is a
 * [DataMember] property whose setter assigns its backing field and raises a change notification,
 * and every setter but SslCertificateBytes does neither when the value is unchanged. Values are
 * not checked on assignment; the IDataErrorInfo indexer reports range problems for a few numeric
 * properties. The certificate object is derived lazily from the stored bytes and password and
 * cached until new bytes arrive.
 */
using Connexion.Core;
using Connexion.Share;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// IsReference = true makes the data contract serializer keep object identity, writing a shared
    /// or cyclic instance once and referring to it elsewhere; members without [DataMember], such as
    /// the cached certificate and the derived string, are not serialized.
    /// </summary>
    [DataContract(IsReference = true)]
    public class QueueDeviceConfiguration : NotifyBase, IDataErrorInfo, IQueueDeviceConfiguration
    {
        /// <summary>
        /// In milliseconds; the default 30000 passes the indexer's minimum of 5000.
        /// </summary>
        private int m_EmptyQueueSleepTime = 30000;
        /// <summary>
        /// Default 100 sits inside the 1 to 1000 range that the indexer accepts.
        /// </summary>
        private int m_BatchSize = 100;
        private bool m_IsSynchronous = false;
        /// <summary>
        /// Nullable; validation accepts null as well as any value from 0 up, so the default 0 is
        /// valid.
        /// </summary>
        private int? m_MaxThreads = 0;
        /// <summary>
        /// This threshold and the message-age one below default to 0, which the validation messages
        /// describe as disabled.
        /// </summary>
        private int m_GenerateErrorNoMessagesReceivedInMinutes = 0;
        /// <summary>
        /// Default 1000 lies inside the 0 to 9999 range checked by the indexer.
        /// </summary>
        private int m_GenerateErrorMoreThanXErrorsPerDay = 1000;
        private int m_GenerateErrorQueuedMessageOlderThanXMinutes = 0;
        private int m_IntraMessageDelayInMilliseconds = 0;
        private bool m_ScheduledQueueDisabled = false;
        private int m_ScheduledIntraMessageDelayInMilliseconds = 1;
        /// <summary>
        /// Start and end default to TimeSpan.Zero and are not checked by the indexer or against
        /// each other here.
        /// </summary>
        private TimeSpan m_IntraMessageDelayStartTime;
        private TimeSpan m_IntraMessageDelayEndTime;
        private bool m_ScheduleThrottling = false;
        private bool m_TrackMessageChanges = true;
        /// <summary>
        /// Backing field of CompressionType, whose setter raises the notification under the
        /// property name.
        /// </summary>
        private DataFormatType m_CompresstionType = DataFormatType.Uncompressed;
        /// <summary>
        /// Pool size defaults to 10 and, like the connection fields, has no rule in the indexer.
        /// </summary>
        private int m_MaxConnectionPoolSize = 10;
        /// <summary>
        /// Connection defaults point at a local server on 27017, the standard MongoDB port.
        /// </summary>
        private string m_MongoHost = "localhost";
        private int m_MongoPort = 27017;
        private string m_MongoDatabaseName = "Alrora15";
        /// <summary>
        /// Starts null; no default path is set here.
        /// </summary>
        private string m_MongoDataPath;
        private bool m_StoreProcessingHistoryForErrorMessagesOnly = false;
        /// <summary>
        /// Column visibility flags; all start true.
        /// </summary>
        private bool m_ShowSourceDeviceColumn = true;
        private bool m_ShowCorrIdColumn = true;
        private bool m_ShowDBKeyColumn = true;
        private bool m_ShowMessageIdColumn = true;
        private bool m_ShowMessageTypeColumn = true;
        private bool m_ShowMessageDateColumn = true;
        private bool m_ShowPatientIdColumn = true;
        private bool m_ShowAccountNumberColumn = true;
        private bool m_ShowExamIdColumn = true;
        private bool m_ShowSourceColumn = true;
        private bool m_ShowSourceUriColumn = true;
        private bool m_ShowKeywordsColumn = true;
        /// <summary>
        /// The raw certificate bytes and the password are the stored inputs; m_SslCertificate is a
        /// cache built from them on demand and reset whenever the bytes are replaced.
        /// </summary>
        private byte[] m_SslCertificateBytes;
        private X509Certificate2 m_SslCertificate;
        private string m_X509Password;
        /// <summary>
        /// Default 100 is within the indexer's 1 to 1000 range.
        /// </summary>
        private int m_QueuePageSize = 100;
        private bool m_IsExternalQueuingEnabled = false;

        /// <summary>
        /// Each setter below follows the same pattern: assign and notify only when the new value
        /// differs, so re-assigning the current value raises no PropertyChanged.
        /// </summary>
        [DataMember]
        public int MaxConnectionPoolSize
        {
            get { return m_MaxConnectionPoolSize; }
            set
            {
                if (m_MaxConnectionPoolSize != value)
                {
                    m_MaxConnectionPoolSize = value;
                    RaisePropertyChanged("MaxConnectionPoolSize");
                }
            }
        }

        /// <summary>
        /// String != compares contents, so assigning an equal string from another source raises
        /// nothing.
        /// </summary>
        [DataMember]
        public string MongoHost
        {
            get { return m_MongoHost; }
            set
            {
                if (m_MongoHost != value)
                {
                    m_MongoHost = value;
                    RaisePropertyChanged("MongoHost");
                }
            }
        }

        /// <summary>
        /// Any int is stored; the indexer has no case for the port, so out-of-range values are not
        /// reported.
        /// </summary>
        [DataMember]
        public int MongoPort
        {
            get { return m_MongoPort; }
            set
            {
                if (m_MongoPort != value)
                {
                    m_MongoPort = value;
                    RaisePropertyChanged("MongoPort");
                }
            }
        }

        [DataMember]
        public string MongoDatabaseName
        {
            get { return m_MongoDatabaseName; }
            set
            {
                if (m_MongoDatabaseName != value)
                {
                    m_MongoDatabaseName = value;
                    RaisePropertyChanged("MongoDatabaseName");
                }
            }
        }

        /// <summary>
        /// May stay null; the string comparison handles null on either side without throwing.
        /// </summary>
        [DataMember]
        public string MongoDataPath
        {
            get { return m_MongoDataPath; }
            set
            {
                if (m_MongoDataPath != value)
                {
                    m_MongoDataPath = value;
                    RaisePropertyChanged("MongoDataPath");
                }
            }
        }

        [DataMember]
        public bool ShowSourceDeviceColumn
        {
            get { return m_ShowSourceDeviceColumn; }
            set
            {
                if (m_ShowSourceDeviceColumn != value)
                {
                    m_ShowSourceDeviceColumn = value;
                    RaisePropertyChanged("ShowSourceDeviceColumn");
                }
            }
        }

        [DataMember]
        public bool ShowCorrIdColumn
        {
            get { return m_ShowCorrIdColumn; }
            set
            {
                if (m_ShowCorrIdColumn != value)
                {
                    m_ShowCorrIdColumn = value;
                    RaisePropertyChanged("ShowCorrIdColumn");
                }
            }
        }

        [DataMember]
        public bool ShowDBKeyColumn
        {
            get { return m_ShowDBKeyColumn; }
            set
            {
                if (m_ShowDBKeyColumn != value)
                {
                    m_ShowDBKeyColumn = value;
                    RaisePropertyChanged("ShowDBKeyColumn");
                }
            }
        }

        [DataMember]
        public bool ShowMessageIdColumn
        {
            get { return m_ShowMessageIdColumn; }
            set
            {
                if (m_ShowMessageIdColumn != value)
                {
                    m_ShowMessageIdColumn = value;
                    RaisePropertyChanged("ShowMessageIdColumn");
                }
            }
        }

        [DataMember]
        public bool ShowMessageTypeColumn
        {
            get { return m_ShowMessageTypeColumn; }
            set
            {
                if (m_ShowMessageTypeColumn != value)
                {
                    m_ShowMessageTypeColumn = value;
                    RaisePropertyChanged("ShowMessageTypeColumn");
                }
            }
        }

        [DataMember]
        public bool ShowMessageDateColumn
        {
            get { return m_ShowMessageDateColumn; }
            set
            {
                if (m_ShowMessageDateColumn != value)
                {
                    m_ShowMessageDateColumn = value;
                    RaisePropertyChanged("ShowMessageDateColumn");
                }
            }
        }

        [DataMember]
        public bool ShowPatientIdColumn
        {
            get { return m_ShowPatientIdColumn; }
            set
            {
                if (m_ShowPatientIdColumn != value)
                {
                    m_ShowPatientIdColumn = value;
                    RaisePropertyChanged("ShowPatientIdColumn");
                }
            }
        }

        [DataMember]
        public bool ShowAccountNumberColumn
        {
            get { return m_ShowAccountNumberColumn; }
            set
            {
                if (m_ShowAccountNumberColumn != value)
                {
                    m_ShowAccountNumberColumn = value;
                    RaisePropertyChanged("ShowAccountNumberColumn");
                }
            }
        }

        [DataMember]
        public bool ShowExamIdColumn
        {
            get { return m_ShowExamIdColumn; }
            set
            {
                if (m_ShowExamIdColumn != value)
                {
                    m_ShowExamIdColumn = value;
                    RaisePropertyChanged("ShowExamIdColumn");
                }
            }
        }

        [DataMember]
        public bool ShowSourceColumn
        {
            get { return m_ShowSourceColumn; }
            set
            {
                if (m_ShowSourceColumn != value)
                {
                    m_ShowSourceColumn = value;
                    RaisePropertyChanged("ShowSourceColumn");
                }
            }
        }

        [DataMember]
        public bool ShowSourceUriColumn
        {
            get { return m_ShowSourceUriColumn; }
            set
            {
                if (m_ShowSourceUriColumn != value)
                {
                    m_ShowSourceUriColumn = value;
                    RaisePropertyChanged("ShowSourceUriColumn");
                }
            }
        }

        [DataMember]
        public bool ShowKeywordsColumn
        {
            get { return m_ShowKeywordsColumn; }
            set
            {
                if (m_ShowKeywordsColumn != value)
                {
                    m_ShowKeywordsColumn = value;
                    RaisePropertyChanged("ShowKeywordsColumn");
                }
            }
        }

        /// <summary>
        /// The notification uses the property name, not the field name, which is what bindings
        /// listen for.
        /// </summary>
        [DataMember]
        public DataFormatType CompressionType
        {
            get { return m_CompresstionType; }
            set
            {
                if (m_CompresstionType != value)
                {
                    m_CompresstionType = value;
                    RaisePropertyChanged("CompressionType");
                }
            }
        }

        /// <summary>
        /// The setter stores any value; the 1 to 1000 bound is only reported by the indexer.
        /// </summary>
        [DataMember]
        public int QueuePageSize
        {
            get { return m_QueuePageSize; }
            set 
            {
                if (m_QueuePageSize != value)
                {
                    m_QueuePageSize = value;
                    RaisePropertyChanged("QueuePageSize");
                }
            }
        }


        [DataMember]
        public bool ScheduleThrottling
        {
            get { return m_ScheduleThrottling; }
            set
            {
                if (m_ScheduleThrottling != value)
                {
                    m_ScheduleThrottling = value;
                    RaisePropertyChanged("ScheduleThrottling");
                }
            }
        }

        [DataMember]
        public bool ScheduledQueueDisabled
        {
            get { return m_ScheduledQueueDisabled; }
            set
            {
                if (m_ScheduledQueueDisabled != value)
                {
                    m_ScheduledQueueDisabled = value;
                    RaisePropertyChanged("ScheduledQueueDisabled");
                }
            }
        }

        /// <summary>
        /// Negative values are stored but reported by the indexer.
        /// </summary>
        [DataMember]
        public int IntraMessageDelayInMilliseconds
        {
            get { return m_IntraMessageDelayInMilliseconds; }
            set
            {
                if (m_IntraMessageDelayInMilliseconds != value)
                {
                    m_IntraMessageDelayInMilliseconds = value;
                    RaisePropertyChanged("IntraMessageDelayInMilliseconds");
                }
            }
        }

        /// <summary>
        /// Shares the non-negative rule with IntraMessageDelayInMilliseconds.
        /// </summary>
        [DataMember]
        public int ScheduledIntraMessageDelayInMilliseconds
        {
            get { return m_ScheduledIntraMessageDelayInMilliseconds; }
            set
            {
                if (m_ScheduledIntraMessageDelayInMilliseconds != value)
                {
                    m_ScheduledIntraMessageDelayInMilliseconds = value;
                    RaisePropertyChanged("ScheduledIntraMessageDelayInMilliseconds");
                }
            }
        }

        [DataMember]
        public TimeSpan IntraMessageDelayStartTime
        {
            get { return m_IntraMessageDelayStartTime; }
            set
            {
                if (m_IntraMessageDelayStartTime != value)
                {
                    m_IntraMessageDelayStartTime = value;
                    RaisePropertyChanged("IntraMessageDelayStartTime");
                }
            }
        }

        [DataMember]
        public TimeSpan IntraMessageDelayEndTime
        {
            get { return m_IntraMessageDelayEndTime; }
            set
            {
                if (m_IntraMessageDelayEndTime != value)
                {
                    m_IntraMessageDelayEndTime = value;
                    RaisePropertyChanged("IntraMessageDelayEndTime");
                }
            }
        }

        /// <summary>
        /// The setter accepts any value, even below 5000; the limit is only reported through the
        /// indexer.
        /// </summary>
        [DataMember]
        public int EmptyQueueSleepTime
        {
            get { return m_EmptyQueueSleepTime; }
            set
            {
                if (m_EmptyQueueSleepTime != value)
                {
                    m_EmptyQueueSleepTime = value;
                    RaisePropertyChanged("EmptyQueueSleepTime");
                }
            }
        }

        /// <summary>
        /// Stored as given; a value of 0 or above 1000 is only flagged by the indexer.
        /// </summary>
        [DataMember]
        public int BatchSize
        {
            get { return m_BatchSize; }
            set
            {
                if (m_BatchSize != value)
                {
                    m_BatchSize = value;
                    RaisePropertyChanged("BatchSize");
                }
            }
        }

        [DataMember]
        public bool IsSynchronous
        {
            get { return m_IsSynchronous; }
            set
            {
                if (m_IsSynchronous != value)
                {
                    m_IsSynchronous = value;
                    RaisePropertyChanged("IsSynchronous");
                }
            }
        }

        /// <summary>
        /// The lifted != on int? treats null and 0 as different, so switching between them
        /// notifies.
        /// </summary>
        [DataMember]
        public int? MaxThreads
        {
            get { return m_MaxThreads; }
            set
            {
                if (m_MaxThreads != value)
                {
                    m_MaxThreads = value;
                    RaisePropertyChanged("MaxThreads");
                }
            }
        }

        [DataMember]
        public int GenerateErrorNoMessagesReceivedInMinutes
        {
            get { return m_GenerateErrorNoMessagesReceivedInMinutes; }
            set
            {
                if (m_GenerateErrorNoMessagesReceivedInMinutes != value)
                {
                    m_GenerateErrorNoMessagesReceivedInMinutes = value;
                    RaisePropertyChanged("GenerateErrorNoMessagesReceivedInMinutes");
                }
            }
        }

        /// <summary>
        /// The range 0 to 9999 is enforced only as a validation message.
        /// </summary>
        [DataMember]
        public int GenerateErrorMoreThanXErrorsPerDay
        {
            get { return m_GenerateErrorMoreThanXErrorsPerDay; }
            set 
            {
                if (m_GenerateErrorMoreThanXErrorsPerDay != value)
                {
                    m_GenerateErrorMoreThanXErrorsPerDay = value;
                    RaisePropertyChanged("GenerateErrorMoreThanXErrorsPerDay");
                }
            }
        }

        /// <summary>
        /// Validated as 0 or at least 5 minutes.
        /// </summary>
        [DataMember]
        public int GenerateErrorQueuedMessageOlderThanXMinutes
        {
            get { return m_GenerateErrorQueuedMessageOlderThanXMinutes; }
            set
            {
                if (m_GenerateErrorQueuedMessageOlderThanXMinutes != value)
                {
                    m_GenerateErrorQueuedMessageOlderThanXMinutes = value;
                    RaisePropertyChanged("GenerateErrorQueuedMessageOlderThanXMinutes");
                }
            }
        }

        /// <summary>
        /// Always null, so no object-level error is reported; all feedback comes per property from
        /// the indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the validation message for the named property, or null when it is valid or has
        /// no rule; it is queried by name, as IDataErrorInfo consumers such as WPF bindings do.
        /// Some cases set result and others return at once, with the same outcome.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;

                switch (columnName)
                {
                    // Zero is allowed for both throttle delays; only negative values such as -1
                    // are reported.
                    case "IntraMessageDelayInMilliseconds":
                        if (this.IntraMessageDelayInMilliseconds < 0)
                            result = "Throttle must be >=0";
                        break;
                    case "ScheduledIntraMessageDelayInMilliseconds":
                        if (this.ScheduledIntraMessageDelayInMilliseconds < 0)
                            result = "Throttle must be >=0";
                        break;
                    // For example 4999 is reported and 5000 passes.
                    case "EmptyQueueSleepTime":
                        if (this.EmptyQueueSleepTime < 5000)
                            result = "Empty Queue Sleep Time cannot be less 5000 milliseconds";
                        break;
                    // Inclusive range: 0 and 1001 are reported, while 1 and 1000 pass.
                    case "BatchSize":
                        if(!(this.BatchSize >= 1 && this.BatchSize <= 1000))
                            result = "Batch size must be between 1 and 1000";
                        break;
                    // Only a negative value such as -1 fails; null passes the HasValue test and 0
                    // passes the >= 0 test.
                    case "MaxThreads":
                        if (!(!this.MaxThreads.HasValue || this.MaxThreads.Value >= 0))
                            result = "Max threads must be greater than 0";
                        break;
                    // Returning here instead of setting result changes nothing, since only the
                    // return follows the switch.
                    case "GenerateErrorNoMessagesReceivedInMinutes":
                        if (!(this.GenerateErrorNoMessagesReceivedInMinutes >= 0 && this.GenerateErrorNoMessagesReceivedInMinutes <= 9999))
                            return "Must be between 0 and 9999 (0 = disabled)";
                        break;
                    case "GenerateErrorMoreThanXErrorsPerDay":
                        if (!(this.GenerateErrorMoreThanXErrorsPerDay >= 0 && this.GenerateErrorMoreThanXErrorsPerDay <= 9999))
                            return "Must be between 0 and 9999 (0 = disabled)";
                        break;
                    // Same inclusive 1 to 1000 bound as BatchSize.
                    case "QueuePageSize":
                        if (!(this.QueuePageSize >= 1 && this.QueuePageSize <= 1000))
                            return "Queue Page Size: Must be at least 1 and at most 1000";
                        break;
                    // Any value other than 0 that is below 5 fails, e.g. 3 or -1; 0, 5 and larger
                    // pass.
                    case "GenerateErrorQueuedMessageOlderThanXMinutes":
                        if (!(this.GenerateErrorQueuedMessageOlderThanXMinutes == 0 || this.GenerateErrorQueuedMessageOlderThanXMinutes >= 5))
                            return "Generate error by message age must be 0 (disabled) or >= 5";
                        break;
                }

                // Property names without a case fall through to the initial null, meaning valid.
                return result;
            }
        }

        [DataMember]
        public bool StoreProcessingHistoryForErrorMessagesOnly
        {
            get { return m_StoreProcessingHistoryForErrorMessagesOnly; }
            set
            {
                if (m_StoreProcessingHistoryForErrorMessagesOnly != value)
                {
                    m_StoreProcessingHistoryForErrorMessagesOnly = value;
                    RaisePropertyChanged("StoreProcessingHistoryForErrorMessagesOnly");
                }
            }
        }

        [DataMember]
        public bool TrackMessageChanges
        {
            get { return m_TrackMessageChanges; }
            set
            {
                if (m_TrackMessageChanges != value)
                {
                    m_TrackMessageChanges = value;
                    RaisePropertyChanged("TrackMessageChanges");
                }
            }
        }

        /// <summary>
        /// There is no equality check here: every assignment drops the cached certificate so
        /// SslCertificate rebuilds it from the new bytes. It also notifies SslCertificateString
        /// because that text is derived from the bytes.
        /// </summary>
        [DataMember]
        [Encrypted]
        public byte[] SslCertificateBytes
        {
            get { return m_SslCertificateBytes; }
            set
            {
                m_SslCertificateBytes = value;
                m_SslCertificate = null;
                RaisePropertyChanged("SslCertificateBytes");
                RaisePropertyChanged("SslCertificateString");
            }
        }

        /// <summary>
        /// Built lazily on first read once both bytes and password are set, then reused; it stays
        /// null while either is null. Only the SslCertificateBytes setter clears the cache, and a
        /// wrong password or malformed bytes make the X509Certificate2 constructor throw to the
        /// caller.
        /// </summary>
        public X509Certificate2 SslCertificate
        {
            get
            {
                if (m_SslCertificate == null && this.SslCertificateBytes != null && this.X509Password != null)
                    m_SslCertificate = new X509Certificate2(this.SslCertificateBytes, this.X509Password);
                return m_SslCertificate;
            }
        }

        /// <summary>
        /// Gives "&lt;Empty&gt;" when no bytes are stored, otherwise the raw certificate data as a
        /// hex string. Any exception becomes its message text, including the null reference raised
        /// when bytes exist but the password is null and SslCertificate therefore returns null.
        /// </summary>
        public string SslCertificateString
        {
            get
            {
                try
                {
                    return m_SslCertificateBytes != null ? this.SslCertificate.GetRawCertDataString() : "<Empty>";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Used together with the bytes when SslCertificate is first built; setting it notifies
        /// only X509Password.
        /// </summary>
        [DataMember]
        [Encrypted]
        public string X509Password
        {
            get { return m_X509Password; }
            set
            {
                if (m_X509Password != value) {
                    m_X509Password = value;
                    RaisePropertyChanged("X509Password");
                }
            }
        }

        /// <summary>
        /// A plain stored flag; nothing in this class reads it.
        /// </summary>
        [DataMember]
        public bool IsExternalQueuingEnabled
        {
            get { return m_IsExternalQueuingEnabled; }
            set
            {
                if (m_IsExternalQueuingEnabled != value) {
                    m_IsExternalQueuingEnabled = value;
                    RaisePropertyChanged("IsExternalQueuingEnabled");
                }
            }
        }
    }
}
