/*
 * Backs the WPF view of one queue device's stored messages. It turns the filter properties into
 * query requests and pages through the results with remote calls made by method name through
 * IDeviceUIParams.InvokeAsyncMethod. It shows the selected message and its processing history in
 * the in/out viewers, and it runs bulk work: reprocess, purge, copy to another queue, export to a
 * file and manual queueing. m_QueryHistory and m_QueryPage are the shared query state;
 * QueryForMessagesAsync fills them, and the paging and count features read them. Several property
 * setters start a query themselves when their value changes, and IsQuerying and IsPurging gate
 * most commands' CanExecute.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MongoDB.Bson;
using Connexion.Core;
using Connexion.Core.HL7;
using Connexion.Device;
using Connexion.MessageViewers;
using Connexion.Share;
using Connexion.Share.Entity;
using Connexion.Share.Logger;
using Connexion.Queue.Entity;
using Device = Connexion.Share.Entity.Device;
using Message = Connexion.Queue.Entity.Message;

#endregion

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Each command property builds its RelayCommand on first access and caches it in the matching
    /// m_ field, so every later get returns the same instance with the same CanExecute lambda.
    /// </summary>
    public class QueueDeviceViewModel : ViewModelBase, IQueueDeviceUI
    {
        #region Fields

        private static readonly ILogger Logger = LogManager.GetLogger("Connexion.Queue.MongoDb.QueueDeviceViewModel");

        /// <summary>
        /// Link to the hosting device: it supplies the device key, the owner channel, the logger,
        /// the shared progress bar list and InvokeAsyncMethod, which every remote operation here
        /// goes through.
        /// </summary>
        private readonly IDeviceUIParams m_DeviceUIParams;
        /// <summary>
        /// Supplies the page size, the column visibility flags that CopyRow reads, and the SSL
        /// fields that GenerateNewCertificate writes.
        /// </summary>
        private readonly QueueDeviceConfiguration m_Config;

        private QueueView m_QueueView = QueueView.Messages;
        /// <summary>
        /// Holds one QueryInfoHolder2 per page index reached since the last new query. It stays
        /// null until the first query response arrives, and a new query clears it.
        /// </summary>
        private List<QueryInfoHolder2> m_QueryHistory;
        /// <summary>
        /// Zero-based index of the page currently shown; it matches the queryPage of one entry in
        /// m_QueryHistory. Paging back never leaves it below 0.
        /// </summary>
        private int m_QueryPage;
        /// <summary>
        /// Set by CancelOperationCommand; polled by the manual queueing loop and the query export
        /// loop, each of which resets it to false when it starts.
        /// </summary>
        private bool m_CancelOperation;
        private bool m_IsQuerying;
        private bool m_IsMessageViewerEnabled = true;
        /// <summary>
        /// Starts as true, so GetQueryParameters asks for SortOrder.Descending until the user
        /// toggles it.
        /// </summary>
        private bool m_IsSortedDescending = true;
        /// <summary>
        /// While true, the MessageRetentionInDays setter does not write the value back to the host;
        /// only GetMessageRetention sets it.
        /// </summary>
        private bool m_IsSettingRetention;
        private bool m_ProcessingHistorySortedAsc = true;
        private string m_OperationStatusText = string.Empty;

        private InOutViewerProvider m_InOutViewers;
        /// <summary>
        /// Null means the device has no retention of its own; IsDefaultMessageRetention is then
        /// true.
        /// </summary>
        private int? m_MessageRetentionInDays;
        private int m_InheritedMessageRetentionInDays;
        private bool m_IsDefaultMessageRetention;
        private Device m_DeviceEntity;
        private Visibility m_CustomDatePickerVisibility = Visibility.Collapsed;
        private string m_PagingText;

        /// <summary>
        /// Rows selected in the grid. Their count decides whether two messages are compared and
        /// whether the viewer stays enabled.
        /// </summary>
        private List<MongoMessage> m_SelectedMessages;
        /// <summary>
        /// Rows currently shown in the grid. A query replaces them, or appends to them while
        /// IsAggregating is true.
        /// </summary>
        private List<ISerializableMessage> m_Messages;
        private ProcessingEventCollection m_ProcessingHistoryEvents;
        private string m_NotifyText;
        private ProcessingEvent m_SelectedEvent;

        private RelayCommand m_CancelOperationCommand;
        private RelayCommand m_RunMessageQueryCommand;
        private RelayCommand m_NextPageCommand;
        private RelayCommand m_PrevPageCommand;
        private RelayCommand m_CopyProcessingHistoryCommand;
        private RelayCommand m_ToggleQueryDirectionCommand;
        private RelayCommand m_ToggleQueryCountCommand;
        private RelayCommand m_CopyCellCommand;
        private RelayCommand m_CopyRowCommand;
        private RelayCommand m_ManuallyQueueMessageCommand;
        private RelayCommand m_EditAndReprocessSelectedCommand;
        private RelayCommand m_EditAndReprocessSelectedCommand2;
        private RelayCommand m_ReprocessSelectedCommand;
        private RelayCommand m_ReprocessAllCommand;
        
        private RelayCommand m_PurgeSelectedCommand;
        private bool m_IsPurging;
        private RelayCommand m_PurgeAllCommand;
        private RelayCommand m_ComplexPurgeCommand;
        private RelayCommand m_QueryKeywordCommand;
        private RelayCommand m_FilterExisingCommand;
        private string m_FilterExistingHeader;
        private RelayCommand m_NewFilteredQueryCommand;
        private RelayCommand m_NewDefaultQueryCommand;
        private string m_NewQueryHeader;
        /// <summary>
        /// Gates the CanExecute of the export and copy commands so that only one of those
        /// operations runs at a time.
        /// </summary>
        private bool m_IsExportOrCopyInProgress;

        private RelayCommand m_CopySelectedToQueueCommand;
        private RelayCommand m_CopyAllInQueryToQueueCommand;
        private RelayCommand m_ExportSelectedToHl7Spy;
        private RelayCommand m_ExportSelectedToFile;
        private RelayCommand m_ExportQueryToFileCommand;
        private RelayCommand m_ExportQueryToHl7Spy;

        /// <summary>
        /// The default range, Today, starts each query at local midnight of the current day.
        /// </summary>
        private DateRangesWithCustomAndAll m_QueryParameterDateRange = DateRangesWithCustomAndAll.Today;
        /// <summary>
        /// With the next field, the Custom range defaults to the 24 hours before this instance was
        /// created.
        /// </summary>
        private DateTime m_CustomStartDate = DateTime.Now.AddDays(-1);
        private DateTime m_CustomEndDate = DateTime.Now;
        private QueueType m_QueryParameterQueueType;
        /// <summary>
        /// True sends the filter text as Keywords; false sends it as FreeText (see
        /// GetQueryParameters).
        /// </summary>
        private bool m_QueryParameterIsKeywordSearch = true;
        private string m_QueryParameterKeywords;
        private string m_QueryParameterExamId;
        private string m_QueryParameterPatientId;
        private string m_QueryParameterAccountNumber;
        private string m_QueryParameterMessageType;
        private string m_QueryParameterMessageId;
        private string m_QueryParameterCorrId;
        private string m_QueryParameterDBKey;
        /// <summary>
        /// When true, each query that goes to the server also asks for the total match count.
        /// </summary>
        private bool m_QueryIncludeCount;

        /// <summary>
        /// Autocomplete suggestion lists, one per filter box. Each is built from the current
        /// Messages and set to null when there is nothing useful to suggest.
        /// </summary>
        private List<string> m_QueueData_Keywords;
        private List<string> m_QueueData_MsgType;
        private List<string> m_QueueData_DbKey;
        private List<string> m_QueueData_MsgId;
        private List<string> m_QueueData_MRN;
        private List<string> m_QueueData_Account;
        private List<string> m_QueueData_ExamDoc;
        private List<string> m_QueueData_CorrId;

        /// <summary>
        /// Typed as MongoMessage although SelectedMessage takes an ISerializableMessage; a value of
        /// any other type is stored as null.
        /// </summary>
        private MongoMessage m_SelectedMessage;
        private RelayCommand m_HistoricalMessageCountCommand;
        /// <summary>
        /// When true, query results are appended to Messages instead of replacing them.
        /// </summary>
        private bool m_IsAggregating;
        private RelayCommand m_ToggleAggregateModeCommand;
        private RelayCommand m_GenerateSslCertificateCommand;

        #endregion

        #region Construction/Initialization

        /// <summary>
        /// Registers an ObjectIdConverter with Serialization; the requests built in this class
        /// carry ObjectId values such as MessageId and PagingId.
        /// </summary>
        public QueueDeviceViewModel(QueueDeviceConfiguration config, IDeviceUIParams deviceUIParams)
        {
            m_DeviceUIParams = deviceUIParams;
            m_Config         = config;
            Serialization.RegisterConverter(new ObjectIdConverter());
        }

        /// <summary>
        /// Loads this device's retention from the host; while loading, the setter does not write it
        /// back.
        /// </summary>
        public void GetMessageRetention()
        {
            // The flag is raised before any assignment and lowered in finally, so neither a normal
            // load nor a failed one leaves writes to the host blocked.
            m_IsSettingRetention = true;
            try
            {
                InheritedMessageRetentionInDays = m_DeviceUIParams.InheritedMessageRetentionInDays;
                MessageRetentionInDays = m_DeviceUIParams.MessageRetentionInDays;
                // A null device value means the device follows the inherited retention.
                IsDefaultMessageRetention = MessageRetentionInDays == null;
            }
            finally
            {
                m_IsSettingRetention = false;
            }
        }

        /// <summary>
        /// Pushes the current retention to the host. The MessageRetentionInDays setter calls it on
        /// each user change, and a failure is only shown in a dialog while the local value stays
        /// changed.
        /// </summary>
        public void SetMessageRetention()
        {
            try
            {
                m_DeviceUIParams.MessageRetentionInDays = MessageRetentionInDays;
                IsDefaultMessageRetention = MessageRetentionInDays == null;
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The configuration object passed in at construction; GenerateNewCertificate writes to it.
        /// </summary>
        public QueueDeviceConfiguration Config
        {
            get
            {
                return m_Config;
            }
        }

        public IDeviceUIParams DeviceUIParams
        {
            get
            {
                return m_DeviceUIParams;
            }
        }

        /// <summary>
        /// Created on first access with an HL7 viewer and a text viewer, both read-only, with diffs
        /// allowed and message navigation off.
        /// </summary>
        public InOutViewerProvider InOutViewers
        {
            get
            {
                if (m_InOutViewers == null)
                {
                    m_InOutViewers = new InOutViewerProvider(new Hl7Viewer(), new TextViewer(), DeviceUIParams, true)
                    {
                        IsMessageNavigationEnabled = false,
                        CanDisplayDiffs = true,
                        InIsReadOnly = true,
                        OutIsReadOnly = true,
                        CanInViewerTypeChange = true,
                        CanOutViewerTypeChange = true
                    };

                    // The viewers fetch attachments through LoadAttachment, which reads them from
                    // the currently selected message.
                    m_InOutViewers.GetAttachmentCallback = LoadAttachment;
                }

                return m_InOutViewers;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected; otherwise it looks the key up in the selected
        /// message's Attachments.
        /// </summary>
        private object LoadAttachment(string attachmentKey)
        {
            return m_SelectedMessage == null ? null : m_SelectedMessage.Attachments[attachmentKey];
        }

        public QueueView QueueView
        {
            get
            {
                return m_QueueView;
            }
            set
            {
                if (m_QueueView != value)
                {
                    m_QueueView = value;
                    RaisePropertyChanged("QueueView");
                }
            }
        }

        /// <summary>
        /// Any change made outside GetMessageRetention is written straight to the host through
        /// SetMessageRetention.
        /// </summary>
        public int? MessageRetentionInDays
        {
            get
            {
                return m_MessageRetentionInDays;
            }
            set
            {
                if (m_MessageRetentionInDays != value)
                {
                    m_MessageRetentionInDays = value;
                    RaisePropertyChanged("MessageRetentionInDays");

                    if (!m_IsSettingRetention)
                    {
                        SetMessageRetention();
                    }
                }
            }
        }

        public int InheritedMessageRetentionInDays
        {
            get
            {
                return m_InheritedMessageRetentionInDays;
            }
            set
            {
                if (m_InheritedMessageRetentionInDays != value)
                {
                    m_InheritedMessageRetentionInDays = value;
                    RaisePropertyChanged(false, "InheritedMessageRetentionInDays");
                }
            }
        }

        public bool IsDefaultMessageRetention
        {
            get
            {
                return m_IsDefaultMessageRetention;
            }
            set
            {
                if (m_IsDefaultMessageRetention != value)
                {
                    m_IsDefaultMessageRetention = value;
                    RaisePropertyChanged(false, "IsDefaultMessageRetention");
                }
            }
        }

        /// <summary>
        /// A change of direction starts a new query from the first page, because page cursors
        /// depend on the sort order.
        /// </summary>
        public bool IsSortedDescending
        {
            get
            {
                return m_IsSortedDescending;
            }
            set
            {
                if (m_IsSortedDescending != value)
                {
                    m_IsSortedDescending = value;

                    RaisePropertyChanged(false, "IsSortedDescending");

                    QueryForMessagesAsync(true, false);
                }
            }
        }

        /// <summary>
        /// Applies the new order to each selected message. A message selected later gets the order
        /// in SetMessageAsync.
        /// </summary>
        public bool ProcessingHistorySortedAsc
        {
            get
            {
                return m_ProcessingHistorySortedAsc;
            }
            set
            {
                if (m_ProcessingHistorySortedAsc != value)
                {
                    m_ProcessingHistorySortedAsc = value;

                    (SelectedMessages.Cast<Message>()).ForEach(m =>m.ProcessingHistorySortAsc = m_ProcessingHistorySortedAsc);
                }
            }
        }

        public string OperationStatusText
        {
            get
            {
                return m_OperationStatusText;
            }
            set
            {
                if (m_OperationStatusText != value)
                {
                    m_OperationStatusText = value;
                    RaisePropertyChanged("OperationStatusText");
                }
            }
        }

        public Device DeviceEntity
        {
            get
            {
                return m_DeviceEntity;
            }
            internal set
            {
                if (m_DeviceEntity != value)
                {
                    m_DeviceEntity = value;
                    RaisePropertyChanged("DeviceEntity");
                }
            }
        }

        public string PagingText
        {
            get
            {
                return m_PagingText;
            }
            set
            {
                if (m_PagingText != value)
                {
                    m_PagingText = value;
                    RaisePropertyChanged("PagingText");
                }
            }
        }

        /// <summary>
        /// Raises the change even when the same list is set again. Exactly two rows start
        /// CompareMessages, which is not awaited. More than two disable the viewer: with 3 rows
        /// selected IsMessageViewerEnabled becomes false, with 2 it stays true.
        /// </summary>
        public List<MongoMessage> SelectedMessages
        {
            get
            {
                return m_SelectedMessages;
            }
            set
            {
                m_SelectedMessages = value;
                RaisePropertyChanged("SelectedMessages");

                if (m_SelectedMessages == null)
                {
                    return;
                }

                if (m_SelectedMessages.Count == 2)
                {
                    CompareMessages();
                }

                IsMessageViewerEnabled = m_SelectedMessages.Count <= 2;
            }
        }

        public bool IsMessageViewerEnabled
        {
            get
            {
                return m_IsMessageViewerEnabled;
            }
            set
            {
                if (m_IsMessageViewerEnabled != value)
                {
                    m_IsMessageViewerEnabled = value;
                    RaisePropertyChanged("IsMessageViewerEnabled");
                }
            }
        }

        /// <summary>
        /// Setting a new list runs ClearAutoCompleteData. An empty list sets "No Results"; a
        /// non-empty list leaves NotifyText unchanged, and QueryForMessagesAsync clears it when it
        /// finishes.
        /// </summary>
        public List<ISerializableMessage> Messages
        {
            get
            {
                return m_Messages;
            }
            set
            {
                if (m_Messages != value)
                {
                    m_Messages = value;
                    RaisePropertyChanged("Messages");

                    ClearAutoCompleteData();

                    if (value == null)
                    {
                        return;
                    }

                    if (!value.Any())
                    {
                        NotifyText = "No Results";
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty collection selects its first event; null or empty leaves SelectedEvent as it
        /// was.
        /// </summary>
        public ProcessingEventCollection ProcessingHistoryEvents
        {
            get
            {
                return m_ProcessingHistoryEvents;
            }
            set
            {
                if (m_ProcessingHistoryEvents != value)
                {
                    m_ProcessingHistoryEvents = value;
                    RaisePropertyChanged("ProcessingHistoryEvents");

                    if (m_ProcessingHistoryEvents == null || !m_ProcessingHistoryEvents.Any())
                    {
                        return;
                    }

                    SelectedEvent = m_ProcessingHistoryEvents[0];
                }
            }
        }

        public string NotifyText
        {
            get
            {
                return m_NotifyText;
            }
            set
            {
                if (m_NotifyText != value)
                {
                    m_NotifyText = value;
                    RaisePropertyChanged("NotifyText");
                }
            }
        }

        public ProcessingEvent SelectedEvent
        {
            get
            {
                return m_SelectedEvent;
            }
            set
            {
                if (m_SelectedEvent != value)
                {
                    m_SelectedEvent = value;
                    RaisePropertyChanged("SelectedEvent");
                }
            }
        }

        private int m_MessageIndex;
        /// <summary>
        /// Setting the index selects Messages[index] only when it lies in range. The -1 written
        /// when the selection is cleared only updates the index.
        /// </summary>
        public int MessageIndex
        {
            get
            {
                return m_MessageIndex;
            }
            set
            {
                if (m_MessageIndex != value)
                {
                    m_MessageIndex = value;

                    RaisePropertyChanged("MessageIndex");

                    if (m_MessageIndex < 0 || m_MessageIndex >= Messages.Count)
                    {
                        return;
                    }

                    // SelectedMessage sets MessageIndex in turn, but it finds the same reference
                    // already stored and stops, so the two setters do not loop.
                    SelectedMessage = Messages[m_MessageIndex];
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not a query operation is in process.
        /// </summary>
        public bool IsQuerying
        {
            get
            {
                return m_IsQuerying;
            }
            set
            {
                if (m_IsQuerying != value)
                {
                    m_IsQuerying = value;
                    RaisePropertyChanged("IsQuerying");
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Always enabled; it only raises the flag, and the running loop stops at its next check.
        /// </summary>
        public ICommand CancelOperationCommand
        {
            get
            {
                return m_CancelOperationCommand ?? (m_CancelOperationCommand = new RelayCommand(p => m_CancelOperation = true, p => true));
            }
        }
        /// <summary>
        /// Starts a new query: the page history is cleared and the cursor reset.
        /// </summary>
        public ICommand RunMessageQueryCommand
        {
            get
            {
                return m_RunMessageQueryCommand ?? (m_RunMessageQueryCommand = new RelayCommand(p => QueryForMessagesAsync(true, false), p => !IsQuerying && !IsPurging));
            }
        }
        public ICommand NextPageCommand
        {
            get
            {
                return m_NextPageCommand ?? (m_NextPageCommand = new RelayCommand(p => PageForward(), p => !IsQuerying && !IsPurging));
            }
        }

        /// <summary>
        /// Moves to the next page, either from the cached history or by a request continued from
        /// the current page's cursor.
        /// </summary>
        private void PageForward()
        {
            QueryForMessagesAsync(false, true);
        }
        public ICommand PrevPageCommand
        {
            get
            {
                return m_PrevPageCommand ?? (m_PrevPageCommand = new RelayCommand(p => PageBack(), p => !IsQuerying && !IsPurging));
            }
        }

        /// <summary>
        /// Moves to the previous page. At page 0 it refetches the first page.
        /// </summary>
        private void PageBack()
        {
            QueryForMessagesAsync(false, false);
        }
        public ICommand CopyProcessingHistoryCommand
        {
            get
            {
                return m_CopyProcessingHistoryCommand ?? (m_CopyProcessingHistoryCommand = new RelayCommand(p => CopyProcHistoryToClipboard(), p => true));
            }
        }
        /// <summary>
        /// Writes one "Run # n" header per history entry, then one "device @ time:" line and the
        /// event message for each event. Any failure, including having no selection, shows an error
        /// dialog.
        /// </summary>
        private void CopyProcHistoryToClipboard()
        {
            try
            {
                StringBuilder text = new StringBuilder();

                foreach (var dh in ((MongoMessage)SelectedMessage).ProcessingHistory)
                {
                    text.AppendFormat("Run # {0}\r\n", dh.Grouping);

                    foreach (var evt in dh.Events)
                    {
                        text.AppendFormat("{0} @ {1}:\r\n{2}\r\n", evt.DeviceName, evt.DateTime, evt.Message);
                    }
                }

                Clipboard.SetText(text.ToString());
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
        }
        /// <summary>
        /// Only offered in the Messages view while no query or purge is running.
        /// </summary>
        public ICommand ToggleQueryDirectionCommand
        {
            get
            {
                return m_ToggleQueryDirectionCommand ?? (m_ToggleQueryDirectionCommand = new RelayCommand(p =>
                {
                    IsSortedDescending = !IsSortedDescending;
                    QueryForMessagesAsync(true, false);
                }, p => QueueView == QueueView.Messages && !IsQuerying && !IsPurging));
            }
        }
        /// <summary>
        /// Flipping QueryIncludeCount either fetches the total or clears it (see its setter) before
        /// the page is queried again.
        /// </summary>
        public ICommand ToggleQueryCountCommand
        {
            get
            {
                return m_ToggleQueryCountCommand ?? (m_ToggleQueryCountCommand = new RelayCommand(p =>
                {
                    QueryIncludeCount = !QueryIncludeCount;
                    QueryForMessagesAsync(false, false);
                }, p => QueueView == QueueView.Messages && !IsQuerying && !IsPurging));
            }
        }
        public ICommand CopyCellCommand
        {
            get
            {
                return m_CopyCellCommand ?? (m_CopyCellCommand = new RelayCommand(CopyCell, IsValidCell));
            }
        }
        /// <summary>
        /// The parameter is the cell's context menu; the copied text is the TextBlock shown in the
        /// cell it was opened on.
        /// </summary>
        private void CopyCell(object p)
        {
            var ctx = p as ContextMenu;

            if (ctx != null)
            {
                var cell = ctx.PlacementTarget as DataGridCell;

                if (cell != null)
                {
                    Clipboard.SetText(((TextBlock)cell.Content).Text);
                }
            }
        }
        public ICommand CopyRowCommand
        {
            get
            {
                return m_CopyRowCommand ?? (m_CopyRowCommand = new RelayCommand(CopyRow, IsValidCell));
            }
        }
        /// <summary>
        /// Builds tab-separated text with one line per selected message. The created time, latency
        /// and queue type always come first; each later column appears only if the configuration
        /// shows it, so the output follows the visible grid columns.
        /// </summary>
        private void CopyRow(object p)
        {
            var text = new StringBuilder();

            foreach (MongoMessage m in SelectedMessages)
            {
                text.Append(m.LocalCreatedDateTime + "\t" + m.MessageLatency + "\t" + m.QueueType + "\t");
                    
                if (Config.ShowCorrIdColumn)
                {
                    text.Append(m.CorrelationKey + "\t");
                }
                if (Config.ShowMessageIdColumn)
                {
                    text.Append(m.MessageIdentifier + "\t");
                }
                if (Config.ShowMessageTypeColumn)
                {
                    text.Append(m.MessageType + "\t");
                }
                if (Config.ShowMessageDateColumn)
                {
                    text.Append(m.ModifiedDateTime + "\t");
                }
                if (Config.ShowPatientIdColumn)
                {
                    text.Append(m.PatientId + "\t");
                }
                if (Config.ShowAccountNumberColumn)
                {
                    text.Append(m.AccountNumber + "\t");
                }
                if (Config.ShowExamIdColumn)
                {
                    text.Append(m.ExamId + "\t");
                }
                if (Config.ShowKeywordsColumn)
                {
                    text.Append(((Message)m).Keywords + "\t");
                }
                if (Config.ShowSourceUriColumn)
                {
                    text.Append(m.SourceUri + "\t");
                }
                text.AppendLine();
            }

            // Nothing is written to the clipboard when no rows are selected.
            if (text.Length > 0)
            {
                Clipboard.SetText(text.ToString());
            }
        }
        public ICommand ManuallyQueueMessageCommand
        {
            get
            {
                return m_ManuallyQueueMessageCommand ?? (m_ManuallyQueueMessageCommand = new RelayCommand(ManuallyQueueMessageAsync, p => !IsQuerying && !IsPurging));
            }
        }

        /// <summary>
        /// Opens the queue dialog in new-message mode. A list of messages is stored in batches with
        /// progress text, and a single message is stored in one call.
        /// </summary>
        async private void ManuallyQueueMessageAsync(object p)
        {
            var dlg = new QueueMessageDialog(this, false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                m_CancelOperation = false;

                if (dlg.Messages != null && dlg.Messages.Any())
                {
                    // num and pos feed the "Queueing...pos/num" progress text; txt adds up the
                    // Data length of the current batch.
                    var num = dlg.Messages.Count;
                    var pos = 0;

                    var list = new List<MongoMessage>();
                    var txt = 0;

                    foreach (IMessage m in dlg.Messages.ToList())
                    {
                        var context = new MessageContext(null, new HL7Message(m.Data), true);

                        var storeMessage = MongoQueue.PrepareMessageForStorage(context);

                        txt += m.Data.Length;

                        list.Add(storeMessage);

                        // A batch is sent after every 10th message, or sooner once its data
                        // exceeds 1048576 characters. For 25 small messages that means sends at 10
                        // and 20, then the last 5 after the loop.
                        if (++pos % 10 == 0 || txt > 1048576)
                        {
                            OperationStatusText = string.Format("Queueing...{0}/{1}", pos, num);
                            await StoreMessageAsync(list);

                            list.Clear();
                            txt = 0;
                        }

                        // Cancelling stops after the current message; batches already sent stay
                        // stored.
                        if (m_CancelOperation)
                        {
                            OperationStatusText = string.Empty;
                            break;
                        }
                    }

                    // Sends whatever the loop has collected, including the messages gathered
                    // before a cancel. When the count is a multiple of 10 the list is empty here.
                    await StoreMessageAsync(list);
                    OperationStatusText = string.Empty;
                }
                else if (dlg.Message != null)
                {
                    Mouse.OverrideCursor = Cursors.AppStarting;

                    var context = new MessageContext(null, dlg.Message, true);

                    var storeMessage = MongoQueue.PrepareMessageForStorage(context);
                    await StoreMessageAsync(new[] { storeMessage });
                }
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(string.Format("Queueing operation failed: {0}", ex.Message));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The dialog's streams are closed once storing has ended, stored or failed.
                dlg.CloseStreams();
            }
        }

        /// <summary>
        /// Calls the device method ManualQueueMessageAsync by name and awaits the
        /// Task&lt;object&gt; it returns.
        /// </summary>
        async private Task StoreMessageAsync(IEnumerable<MongoMessage> messages)
        {
            await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("ManualQueueMessageAsync", messages);
        }

        /// <summary>
        /// Enabled only when exactly one row is selected and no query or purge is running.
        /// </summary>
        public ICommand EditAndReprocessSelectedCommand
        {
            get
            {
                return m_EditAndReprocessSelectedCommand ?? (m_EditAndReprocessSelectedCommand = new RelayCommand(EditAndReprocessSelected, p => SelectedMessages != null && SelectedMessages.Count == 1 && !IsQuerying && !IsPurging));
            }
        }
        /// <summary>
        /// Same action and same condition as EditAndReprocessSelectedCommand, exposed under a
        /// second name.
        /// </summary>
        public ICommand EditAndReprocessSelectedCommand2
        {
            get
            {
                return m_EditAndReprocessSelectedCommand2 ?? (m_EditAndReprocessSelectedCommand2 = new RelayCommand(EditAndReprocessSelected, p => SelectedMessages != null && SelectedMessages.Count == 1 && !IsQuerying && !IsPurging));
            }
        }
        /// <summary>
        /// Opens the queue dialog in edit mode for the selected message, builds a new entity from
        /// the edited text and queues it through the owner channel.
        /// </summary>
        private void EditAndReprocessSelected(object p)
        {
            var dlg = new QueueMessageDialog(this, true) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The edited message is read from the dialog's viewer after it closes with OK.
            var message = ((IMessageViewer)dlg.MessageViewer).Message;

            //
            // Get the new message, create a new "MessageContext" from message and update
            // the corresponding message entity from the context.
            //
            var context = MessageContext.CreateFrom(null, message, false);

            Message messageEntity = context.MessageEntity;

            var selectedMessage = (Message)SelectedMessage;

            // For non-HL7 messages, the context is first filled from the selected entity and then
            // written into the new one, so the new entity takes its fields from the original
            // message. HL7 messages keep what CreateFrom produced.
            if (!(message is HL7Message))
            {
                context.UpdateMessageContextFromEntity(selectedMessage);
                context.UpdateMessageEntityFromContext(messageEntity);
            }

            // Attachments are carried over unchanged from the original message.
            messageEntity.AttachmentDataBytes = selectedMessage.AttachmentDataBytes;
            messageEntity.AttachmentSize = selectedMessage.AttachmentSize;

            // Important to set this as a re-queued message can potentially be edited.
            messageEntity.QueueType = QueueType.Rejected;

            // The returned task is not awaited, so any error it raises does not reach this method.
            m_DeviceUIParams.OwnerChannel.QueueMessageAsync(m_DeviceUIParams.DeviceKey, messageEntity);
        }
        public ICommand ReprocessSelectedCommand
        {
            get
            {
                // Works only from a grid cell's context menu (IsValidCell) and sends the selected
                // rows to ReprocessMessages.
                return m_ReprocessSelectedCommand ?? (m_ReprocessSelectedCommand = new RelayCommand(p => ReprocessMessages(SelectedMessages), p => IsValidCell(p) && !IsQuerying && !IsPurging));
            }
        }
        public ICommand ReprocessAllCommand
        {
            get
            {
                return m_ReprocessAllCommand ?? (m_ReprocessAllCommand = new RelayCommand(ReprocessAll, p =>  !IsQuerying && !IsPurging));
            }
        }
        /// <summary>
        /// Without a queue filter (Unknown), the selected row's queue type is used instead; the
        /// user then confirms before the bulk change runs.
        /// </summary>
        private void ReprocessAll(object p)
        {
            var status = QueryParameterQueueType;

            if (status == QueueType.Unknown && SelectedMessage != null)
            {
                status = ((MongoMessage) SelectedMessage).QueueType;
            }

            var dlg = new YesDialog
            {
                MessageText = ReprocessAllHeader.Replace("...", "") + "?\n\nThe queue will be temporarily paused if the channel is running.",
                Title = "Reprocess?"
            };

            if (dlg.ShowDialog() == true)
            {
                ReprocessAllMessages(status);
            }
        }

        /// <summary>
        /// With the Last_7_Days range and queue Rejected this yields: Bulk Reprocess Messages in
        /// Queue "Rejected", Date Range "Last 7 Days"... A Custom range is shown with both ends to
        /// the millisecond.
        /// </summary>
        public string ReprocessAllHeader
        {
            get
            {
                var range = QueryParameterDateRange.ToString().Replace('_', ' ');

                if (QueryParameterDateRange == DateRangesWithCustomAndAll.Custom)
                {
                    range = CustomStartDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + " -> " + CustomEndDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }

                var status = QueryParameterQueueType;

                if (status == QueueType.Unknown && SelectedMessage != null)
                {
                    status = ((MongoMessage)SelectedMessage).QueueType;
                }

                return string.Format("Bulk Reprocess Messages in Queue \"{0}\", Date Range \"{1}\"...", status, range);
            }
        }
        public ICommand PurgeSelectedCommand
        {
            get
            {
                return m_PurgeSelectedCommand ?? (m_PurgeSelectedCommand = new RelayCommand(p => PurgeMessagesAsync(SelectedMessages), p => !IsQuerying && !IsPurging));
            }
        }

        /// <summary>
        /// Refreshing CanExecute at once lets the buttons gated on IsPurging enable and disable as
        /// soon as a purge starts or ends.
        /// </summary>
        public bool IsPurging
        {
            get
            {
                return m_IsPurging;
            }
            set
            {
                if (m_IsPurging != value)
                {
                    m_IsPurging = value;
                    RaisePropertyChanged("IsPurging");
                    InvalidateRequerySuggested();
                }
            }
        }

        public ICommand PurgeAllCommand
        {
            get
            {
                return m_PurgeAllCommand ?? (m_PurgeAllCommand = new RelayCommand(p => PurgeAll(), p => !IsQuerying && !IsPurging));
            }
        }


        /// <summary>
        /// Purges every message after a confirmation. A running device must be paused first, with
        /// the user's consent; declining returns without purging.
        /// </summary>
        async private Task PurgeAll()
        {
            // The progress bar is created at once but added only after both prompts have been
            // accepted.
            var pbar = WPFHelpers.CreateIndeterminateProgressBar();
            var cqd = new YesDialog() { MessageText = "Warning! This will purge all messages from the queue and reset the statistics counters. This operation cannot be undone! Continue?", Title = "Purge?" };

            if (cqd.ShowDialog() == true)
            {
                try
                {
                    var dstate = DeviceUIParams.OwnerChannel.GetDeviceState(DeviceUIParams.DeviceKey);
                    var restart = false;

                    // A pause is needed only when both the channel and this device are running; in
                    // any other state the purge goes ahead directly.
                    if (DeviceUIParams.OwnerChannel.IsChannelRunning && dstate == DeviceState.Running)
                    {
                        if (MessageDialog.ShowFormat("Pause?", false, MessageDialogStyle.YesNo, "This channel is currently running. The queue device must be paused before purging can continue. Continue?") == true)
                        {
                            await DeviceUIParams.OwnerChannel.SetDeviceStateAsync(DeviceUIParams.DeviceKey, DeviceState.Paused);
                            restart = true;
                        }
                        else
                        {
                            return;
                        }
                    }

                    DeviceUIParams.ProgressBars.Add(pbar);

                    NotifyText = "Purge in progress...";

                    // Unknown with 0 days is passed as the purge criteria, and restart tells
                    // PurgeMessagesAsync to set the device running again after a pause made here.
                    await PurgeMessagesAsync(new List<QueueType> { QueueType.Unknown }, 0, restart);
                    // PurgeMessagesAsync reports its own failures, so this line still runs after a
                    // failed purge. The catch below only sees failures from the state check, the
                    // pause or the progress bar.
                    DeviceUIParams.ProgressBars.Remove(pbar);
                }
                catch (Exception ex)
                {
                    if (DeviceUIParams.ProgressBars.Contains(pbar))
                        DeviceUIParams.ProgressBars.Remove(pbar);

                    DisplayErrorDialog(ex);
                }
            }
        }

        public ICommand ComplexPurgeCommand
        {
            get
            {
                return m_ComplexPurgeCommand ??
                    (m_ComplexPurgeCommand = new RelayCommand(PurgeSpecificMessages, p => !IsQuerying && !IsPurging));
            }
        }
        /// <summary>
        /// Opens the purge dialog with this view model; that dialog drives the purge.
        /// </summary>
        private void PurgeSpecificMessages(object p)
        {
            var dlg = new PurgeMessages(this);

            dlg.ShowDialog();
        }
        public ICommand QueryKeywordCommand
        {
            get
            {
                return m_QueryKeywordCommand ?? (m_QueryKeywordCommand = new RelayCommand(QueryKeyword, p => true));
            }
        }
        /// <summary>
        /// Copies the selected row's keywords into the keyword filter. With "and" or "or" as
        /// parameter, the spaces become the operator: "ADT A01" with "or" gives "ADT OR A01". It
        /// then forces keyword mode and runs a new query.
        /// </summary>
        private void QueryKeyword(object p)
        {
            var msg = SelectedMessage as Message;

            if (msg == null)
            {
                return;
            }

            // Keyword without AND/OR (i.e. p == null == or)
            // With AND/OR (i.e. "and" or "or").
            if (p == null)
            {
                QueryParameterKeywords = msg.Keywords;
            }
            else
            {
                var op = p.ToString();
                QueryParameterKeywords = msg.Keywords.Replace(" ", op == "and" ? " AND " : " OR ");
            }

            QueryParameterIsKeywordSearch = true;

            QueryForMessagesAsync(true, false);
        }
        /// <summary>
        /// Rebuilt on each access from the selected row. Several keywords give an AND item and an
        /// OR item; a single keyword gives one item without a parameter.
        /// </summary>
        public List<MenuItem> KeywordQueryItems
        {
            get
            {
                var items = new List<MenuItem>();
                var msg = SelectedMessage as Message;

                if (msg != null && msg.Keywords != null)
                {
                    var keywords = msg.Keywords.Trim();

                    if (!string.IsNullOrEmpty(keywords))
                    {
                        if (keywords.Contains(" "))
                        {
                            items.Add(new MenuItem { Header = keywords.Replace(" ", " AND "), Command = QueryKeywordCommand, CommandParameter = "and" });
                            items.Add(new MenuItem { Header = keywords.Replace(" ", " OR "),  Command = QueryKeywordCommand, CommandParameter = "or" });
                        }
                        else
                        {
                            items.Add(new MenuItem { Header = keywords, Command = QueryKeywordCommand });
                        }
                    }
                }

                return items;
            }
        }

        public ICommand FilterExistingCommand
        {
            get
            {
                return m_FilterExisingCommand ?? (m_FilterExisingCommand = new RelayCommand(AddQueryFilter, CanAddQueryFilter));
            }
        }
        /// <summary>
        /// Writes the cell's text into the first TextBox in that column's header, then queries
        /// again. Unlike NewFilteredQuery, the other filters are kept.
        /// </summary>
        private void AddQueryFilter(object p)
        {
            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell == null)
            {
                return;
            }

            var text = ((TextBlock) cell.Content).Text;
            var frm = cell.Column.Header as FrameworkElement;

            if (frm == null)
            {
                return;
            }

            var tbox = WPFHelpers.FindVisualChild<TextBox>(frm);

            if (tbox == null)
            {
                return;
            }

            tbox.Text = text;

            QueryForMessagesAsync(true, false);
        }
        /// <summary>
        /// Besides answering CanExecute, it sets FilterExistingHeader so the menu item shows the
        /// clicked cell's text. An empty cell, or a header without a TextBox, disables the item.
        /// </summary>
        private bool CanAddQueryFilter(object p)
        {
            if (!IsValidCell(p))
            {
                return false;
            }

            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return false;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell == null)
            {
                return false;
            }

            var text = ((TextBlock) cell.Content).Text;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var frm = cell.Column.Header as FrameworkElement;

            if (frm == null)
            {
                return false;
            }

            var tbox = WPFHelpers.FindVisualChild<TextBox>(frm);

            if (tbox == null)
            {
                return false;
            }

            FilterExistingHeader = string.Format("Filter Existing Query With \"{0}\"", ((TextBlock) cell.Content).Text);

            return true;
        }

        /// <summary>
        /// Falls back to the generic caption until a CanExecute check has stored a specific one.
        /// </summary>
        public string FilterExistingHeader
        {
            get
            {
                return string.IsNullOrEmpty(m_FilterExistingHeader) ? "Filter Existing Query With" : m_FilterExistingHeader;
            }
            set
            {
                if (m_FilterExistingHeader != value)
                {
                    m_FilterExistingHeader = value;
                    RaisePropertyChanged("FilterExistingHeader");
                }
            }
        }

        public ICommand NewFilteredQueryCommand
        {
            get
            {
                return m_NewFilteredQueryCommand ?? (m_NewFilteredQueryCommand = new RelayCommand(NewFilteredQuery, CanRunNewFilteredQuery));
            }
        }
        /// <summary>
        /// Clears every filter, sets the clicked cell's text into that column's header box and
        /// starts a new query. The date range and sort order are kept.
        /// </summary>
        private void NewFilteredQuery(object p)
        {
            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell == null)
            {
                return;
            }

            var text = ((TextBlock) cell.Content).Text;
            var frm = cell.Column.Header as FrameworkElement;

            if (frm == null)
            {
                return;
            }

            var tbox = WPFHelpers.FindVisualChild<TextBox>(frm);

            if (tbox == null)
            {
                return;
            }

            QueryParameterCorrId = "";
            QueryParameterDBKey = "";
            QueryParameterExamId = "";
            QueryParameterIsKeywordSearch = true;
            QueryParameterKeywords = "";
            QueryParameterMessageId = "";
            QueryParameterMessageType = "";
            QueryParameterPatientId = "";
            QueryParameterAccountNumber = "";
            // The queue type is reset after the text filters. Its setter can start a query on its
            // own, and this order means such a query already sees the cleared text.
            QueryParameterQueueType = QueueType.Unknown;

            tbox.Text = text;

            QueryForMessagesAsync(true, false);
        }
        private bool CanRunNewFilteredQuery(object p)
        {
            if (!IsValidCell(p))
            {
                return false;
            }

            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return false;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell == null)
            {
                return false;
            }

            var text = ((TextBlock) cell.Content).Text;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var frm = cell.Column.Header as FrameworkElement;

            if (frm == null)
            {
                return false;
            }

            var tbox = WPFHelpers.FindVisualChild<TextBox>(frm);

            if (tbox == null)
            {
                return false;
            }

            NewQueryHeader = string.Format("New Filtered Query Using \"{0}\"", ((TextBlock) cell.Content).Text);

            return true;
        }

        public ICommand NewDefaultQueryCommand
        {
            get
            {
                return m_NewDefaultQueryCommand ?? (m_NewDefaultQueryCommand = new RelayCommand(NewDefaultQuery, p => true));
            }
        }

        /// <summary>
        /// Same reset as NewFilteredQuery, but no cell text is applied. Only the date range and
        /// sort order survive.
        /// </summary>
        private void NewDefaultQuery(object p)
        {
            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell == null)
            {
                return;
            }

            QueryParameterCorrId = "";
            QueryParameterDBKey = "";
            QueryParameterExamId = "";
            QueryParameterIsKeywordSearch = true;
            QueryParameterKeywords = "";
            QueryParameterMessageId = "";
            QueryParameterMessageType = "";
            QueryParameterPatientId = "";
            QueryParameterAccountNumber = "";
            QueryParameterQueueType = QueueType.Unknown;

            QueryForMessagesAsync(true, false);
        }

        /// <summary>
        /// Falls back to the generic caption until CanRunNewFilteredQuery has stored one with the
        /// cell text.
        /// </summary>
        public string NewQueryHeader
        {
            get
            {
                return string.IsNullOrEmpty(m_NewQueryHeader) ? "New Filtered Query Using" : m_NewQueryHeader;
            }
            set
            {
                if (m_NewQueryHeader != value)
                {
                    m_NewQueryHeader = value;
                    RaisePropertyChanged("NewQueryHeader");
                }
            }
        }

        /// <summary>
        /// True only for a ContextMenu opened on a DataGridCell whose content is a TextBlock. The
        /// cell commands cast the content to TextBlock on that basis.
        /// </summary>
        private bool IsValidCell(object p)
        {
            if (p == null)
            {
                return false;
            }

            var ctx = p as ContextMenu;

            if (ctx == null)
            {
                return false;
            }

            var cell = ctx.PlacementTarget as DataGridCell;

            if (cell != null && cell.Content is TextBlock)
            {
                return true;
            }

            return false;
        }

        public bool IsExportOrCopyInProgress
        {
            get
            {
                return m_IsExportOrCopyInProgress;
            }
            set
            {
                if (m_IsExportOrCopyInProgress != value)
                {
                    m_IsExportOrCopyInProgress = value;
                    RaisePropertyChanged("IsExportOrCopyInProgress");
                }
            }
        }

        /// <summary>
        /// One menu entry for a target queue. DataContext points back here so the entry's menu item
        /// can reach this view model's commands.
        /// </summary>
        public class QueueInfoContainer
        {
            public string Name { get; set; }
            public Guid Key { get; set; }

            public QueueDeviceViewModel DataContext { get; set; }
        }

        /// <summary>
        /// Rebuilt on each access from the server's queue devices, sorted by channel name, leaving
        /// out this device. Further queues in the same channel are numbered: three queues in
        /// channel "A" give "A", "A [1]" and "A [2]".
        /// </summary>
        public List<QueueInfoContainer> ChannelQueues
        {
            get
            {
                var channels = new List<QueueInfoContainer>();
                var clientQueues = m_DeviceUIParams.OwnerChannel.GetServerQueues();

                if (clientQueues != null && clientQueues.Any())
                {
                    IClientChannel prevChannel = null;
                    var channelCount = 0;

                    foreach (IDeviceUIParams devUI in clientQueues.Where(q=>q.OwnerChannel != null).OrderBy(q=>q.OwnerChannel.ChannelName))
                    {
                        if(devUI.OwnerChannel == null){
                            continue;
                        }
                        
                        // Numbering compares the channel object by reference with the previous
                        // entry. The count still advances for this device's own entry, which is
                        // skipped.
                        if (prevChannel == devUI.OwnerChannel)
                            channelCount++;
                        else
                            channelCount = 0;

                        if (devUI.DeviceKey != m_DeviceUIParams.DeviceKey)
                        {
                            channels.Add(new QueueInfoContainer
                            {
                                Name = devUI.OwnerChannel.ChannelName + (channelCount > 0 ? String.Format(" [{0}]", channelCount) : ""),
                                Key = devUI.DeviceKey,
                                DataContext = this
                            });
                        }

                        prevChannel = devUI.OwnerChannel;

                    }
                }
                return channels;
            }
        }

        public ICommand CopySelectedToQueueCommand
        {
            get
            {
                return m_CopySelectedToQueueCommand ?? (m_CopySelectedToQueueCommand = new RelayCommand(
                    CopySelectedMessageToQueueAsync, p => !IsExportOrCopyInProgress && SelectedMessages != null && SelectedMessages.Any()));
            }
        }

        /// <summary>
        /// After confirmation, copies each selected message to the chosen queue. One remote call is
        /// made per ObjectId, in selection order.
        /// </summary>
        async private void CopySelectedMessageToQueueAsync(object param)
        {
            var info = param as QueueInfoContainer;

            if (info == null)
            {
                return;
            }

            var dlg = new YesDialog();
            dlg.MessageText = string.Format("Copy selected message(s) to {0}?", info.Name);
            dlg.Title = "Copy Message(s)?";

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var pbar = DeviceUIParams.ProgressBars.AddWithReturn(WPFHelpers.CreateIndeterminateProgressBar());

            try
            {
                m_IsExportOrCopyInProgress = true;

                // Selected messages are identified by ObjectId; the device copies each by a request for its id.
                var ids = SelectedMessages.Select(msg => msg.ObjectId).ToList();

                var proxy = ServiceProvider.GetInstance<IProxyHost>();

                if (proxy != null)
                {
                    NotifyText = "Copying Messages...";
                    // Each request names a single MessageId; the target queue is identified by
                    // info.Key. Nothing is sent when no IProxyHost is registered.
                    foreach (var id in ids)
                        await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("CopyMessagesToQueueAsync", new MongoMessageQueryRequest { MessageId = id }, info.Key);
                }
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
            finally
            {
                DeviceUIParams.ProgressBars.Remove(pbar);
                m_IsExportOrCopyInProgress = false;
                NotifyText = string.Empty;
            }
        }
        public ICommand CopyAllInQueryToQueueCommand
        {
            get
            {
                return m_CopyAllInQueryToQueueCommand ?? (m_CopyAllInQueryToQueueCommand = new RelayCommand(CopyAllInQueryToQueue, p => !IsExportOrCopyInProgress));
            }
        }
        /// <summary>
        /// Copies everything matched by the current filters to another queue in one remote call,
        /// after showing the filters in the prompt.
        /// </summary>
        async private void CopyAllInQueryToQueue(object param)
        {
            var info = param as QueueInfoContainer;

            if (info == null)
            {
                return;
            }

            var curval = ((QueryParameterDateRange).ToString()).Replace("_", " ");

            if (QueryParameterDateRange == DateRangesWithCustomAndAll.Custom)
            {
                // The Custom start uses the default DateTime text with time, while the end shows
                // only the short date.
                curval = CustomStartDate + " -> " + CustomEndDate.ToShortDateString();
            }
            var pendQueryChanges = String.Format("Queue:\t{0}\nDates:\t{1}", QueryParameterQueueType, curval);

            if(!String.IsNullOrWhiteSpace(QueryParameterCorrId)) pendQueryChanges += String.Format("\nCorrelation Id:\t{0}", QueryParameterCorrId);
            if (!String.IsNullOrWhiteSpace(QueryParameterDBKey)) pendQueryChanges += String.Format("\nDBKey Id:\t{0}", QueryParameterDBKey);
            if (!String.IsNullOrWhiteSpace(QueryParameterExamId)) pendQueryChanges += String.Format("\nExam Id:\t{0}", QueryParameterExamId);
            if (!String.IsNullOrWhiteSpace(QueryParameterKeywords)) pendQueryChanges += String.Format("\nKeywords:\t{0}", QueryParameterKeywords);
            if (!String.IsNullOrWhiteSpace(QueryParameterMessageId)) pendQueryChanges += String.Format("\nMessage Id:\t{0}", QueryParameterMessageId);
            if (!String.IsNullOrWhiteSpace(QueryParameterMessageType)) pendQueryChanges += String.Format("\nMessage Type:\t{0}",QueryParameterMessageType);
            if (!String.IsNullOrWhiteSpace(QueryParameterPatientId)) pendQueryChanges += String.Format("\nPatient Id:\t{0}",QueryParameterPatientId);

            var dlg = new YesDialog();
            dlg.MessageText = String.Format("Copy all messages returned by the current query to {0}?\n\n{1}", info.Name, pendQueryChanges);
            dlg.SizeToContent = SizeToContent.Height;
            dlg.Title = "Copy Message(s)?";

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var pbar = DeviceUIParams.ProgressBars.AddWithReturn(WPFHelpers.CreateIndeterminateProgressBar());

            try
            {
                IsExportOrCopyInProgress = true;

                var proxy = ServiceProvider.GetInstance<IProxyHost>();

                if (proxy != null)
                {
                    NotifyText = "Copying Messages...";
                    // The request comes from GetQueryParameters, so it carries the grid's page
                    // size and sort order along with the filters.
                    await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("CopyMessagesToQueueAsync", GetQueryParameters(), info.Key);
                }
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
            finally
            {
                DeviceUIParams.ProgressBars.Remove(pbar);
                NotifyText = string.Empty;
                IsExportOrCopyInProgress = false;
            }
        }

        /// <summary>
        /// True when either of the two known install paths under Program Files (x86) holds the
        /// external viewer executable; the launch code below checks the same two paths.
        /// </summary>
        private bool HL7SpyExists()
        {
            return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"VelreVan Software\HL7Spy\HL7Spy.exe")) ||
                   File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"HL7Spy 2.0\HL7Spy.exe"));
        }

        /// <summary>
        /// Exports the selected rows to a temp file and opens it in the external viewer. A
        /// parameter of "1" exports the outbound message instead of the inbound one.
        /// </summary>
        public ICommand ExportSelectedToHl7SpyCommand
        {
            get
            {
                return m_ExportSelectedToHl7Spy ?? (m_ExportSelectedToHl7Spy = new RelayCommand(p => ExportSelectedToFile(null, true, p != null && p.ToString() == "1"), 
                    p => !m_IsExportOrCopyInProgress && HL7SpyExists()));
            }
        }
        /// <summary>
        /// Asks for a target file, then exports the selected rows to it. A parameter of "1" again
        /// means outbound messages.
        /// </summary>
        private void SetExportedToFile(object p)
        {
            var dlg = new SaveFileDialog
            {
                DefaultExt = "hl7",
                Filter = "HL7 File (*.hl7)|*.hl7|Text (*.txt)|*.txt|All file (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                ExportSelectedToFile(dlg.FileName, false, p != null && p.ToString() == "1");
            }
        }

        public ICommand ExportSelectedToFileCommand
        {
            get
            {
                return m_ExportSelectedToFile ?? (m_ExportSelectedToFile = new RelayCommand(SetExportedToFile, p => !IsExportOrCopyInProgress));
            }
        }

        /// <summary>
        /// Writes each selected message to the file, or to a temp file when none is given, oldest
        /// first, separated by a blank line. Then it can launch the external viewer on that file.
        /// </summary>
        async private void ExportSelectedToFile(string file, bool launchHL7Spy, bool exportOutputMessages)
        {
            string tempFile = string.Empty;

            try
            {
                m_IsExportOrCopyInProgress = true;

                // A temp file name is taken first and replaced when the caller supplied a path.
                tempFile = Path.GetTempFileName();

                if (!string.IsNullOrEmpty(file))
                {
                    tempFile = file;
                }

                var exportCount = 0;

                using (var fileStream = new StreamWriter(new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
                {
                    foreach (var msg in SelectedMessages.OrderBy(c => c.CreatedDateTime))
                    {
                        string str;

                        try
                        {
                            // Fetches the message body only for rows loaded without data. If that
                            // fails it has already shown an error, and the serialization below can
                            // then fail into the catch.
                            await LoadFullMessageAsync(msg);

                            // See if we should write out the final (outbound) message or the inbound message.
                            if (exportOutputMessages)
                            {
                                var message = GetOutboundMessage(msg);
                                var type = message.GetType();
                                str = MessageFactory.GlobalInstance.Serialize(message, ref type);
                            }
                            else
                            {
                                var type = (msg.Object.GetType());
                                str = MessageFactory.GlobalInstance.Serialize(msg.Object, ref type);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed message becomes an error line in the file instead of ending
                            // the export, so the file still has one entry per selected row.
                            str = string.Format("Couldn't export message to the export stream. Message index {0}: {1}", msg.MessageIdentifier, ex.GetExceptionChain());
                        }
                        
                        fileStream.Write(str);
                        fileStream.WriteLine();
                        fileStream.WriteLine();

                        // Releases the parsed message once it has been written, to keep memory low
                        // while many messages are exported.
                        msg.ClearMessageObject();

                        exportCount++;
                    }
                }

                // With no rows selected, the file stays empty and nothing is launched.
                if (exportCount == 0)
                {
                    return;
                }

                if (launchHL7Spy)
                {
                    var hl7Spy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"VelreVan Software\HL7Spy\HL7Spy.exe");
                    var FindHl7Spy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"HL7Spy 2.0\HL7Spy.exe");

                    // The path checked first takes the file through an -lf= switch; the other path
                    // takes the quoted file name as a plain argument.
                    if (File.Exists(FindHl7Spy))
                    {
                        // "-e" means auto exit upon completion.
                        Process.Start(FindHl7Spy, string.Format("-lf=\"{0}\" -e", tempFile));
                    }
                    else if (File.Exists(hl7Spy))
                    {
                        Process.Start(hl7Spy, "\"" + tempFile + "\" -e");
                    }
                    else
                    {
                        var response = MessageBox.Show(
                            "HL7Spy not found on this machine. Would you like to view the HL7Spy homepage?",
                            "Launch HL7Spy", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (response == MessageBoxResult.Yes)
                        {
                            Process.Start("http://www.hl7spy.com");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowFormat("Operation Failed", true, MessageDialogStyle.None, "Operation Failed: {0}", ex.GetExceptionChain());
            }
            finally
            {
                m_IsExportOrCopyInProgress = false;
            }
        }

        public ICommand ExportQueryToFileCommand
        {
            get
            {
                return m_ExportQueryToFileCommand ?? (m_ExportQueryToFileCommand = new RelayCommand(ExportQueryToFile, p => !IsExportOrCopyInProgress));
            }
        }

        /// <summary>
        /// Asks for a file, then runs the full query export. A parameter of "1" exports outbound
        /// messages.
        /// </summary>
        async private void ExportQueryToFile(object p)
        {
            var dlg = new SaveFileDialog
            {
                DefaultExt = "hl7",
                Filter = "HL7 File (*.hl7)|*.hl7|Text (*.txt)|*.txt|All file (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                await ExportQueryToFile(dlg.FileName, false, p != null && p.ToString() == "1");
            }
        }
        public ICommand ExportQueryToHl7SpyCommand
        {
            get
            {
                return m_ExportQueryToHl7Spy ?? (m_ExportQueryToHl7Spy = new RelayCommand(p => ExportQueryToFile(null, true, p != null && p.ToString() == "1"), 
                    p => !IsExportOrCopyInProgress && HL7SpyExists()));
            }
        }
        /// <summary>
        /// Re-runs the current query page by page and writes every match to the file. It can be
        /// cancelled and shows its progress in percent.
        /// </summary>
        async private Task ExportQueryToFile(string file, bool launchHL7Spy, bool exportOutputMessages)
        {
            string tempFile = string.Empty;

            try
            {
                m_CancelOperation = false;

                var curval = ((QueryParameterDateRange).ToString()).Replace("_", " ");

                if (QueryParameterDateRange == DateRangesWithCustomAndAll.Custom)
                {
                    curval = CustomStartDate + " -> " + CustomEndDate.ToShortDateString();
                }

                var pendQueryChanges = string.Format("Queue:\t{0}\nDates:\t{1}", QueryParameterQueueType, curval);

                if (!string.IsNullOrWhiteSpace(QueryParameterCorrId)) pendQueryChanges += string.Format("\nCorrelation Id:\t{0}", QueryParameterCorrId);
                if (!string.IsNullOrWhiteSpace(QueryParameterDBKey)) pendQueryChanges += string.Format("\nDBKey Id:\t{0}", QueryParameterDBKey);
                if (!string.IsNullOrWhiteSpace(QueryParameterExamId)) pendQueryChanges += string.Format("\nExam Id:\t{0}", QueryParameterExamId);
                if (!string.IsNullOrWhiteSpace(QueryParameterKeywords)) pendQueryChanges += string.Format("\nKeywords:\t{0}", QueryParameterKeywords);
                if (!string.IsNullOrWhiteSpace(QueryParameterMessageId)) pendQueryChanges += string.Format("\nMessage Id:\t{0}", QueryParameterMessageId);
                if (!string.IsNullOrWhiteSpace(QueryParameterMessageType)) pendQueryChanges += string.Format("\nMessage Type:\t{0}", QueryParameterMessageType);
                if (!string.IsNullOrWhiteSpace(QueryParameterPatientId)) pendQueryChanges += string.Format("\nPatient Id:\t{0}", QueryParameterPatientId);

                var prompt = new YesDialog
                {
                    MessageText = string.Format("Export all messages returned by the current query? This may be long operation depending on the number of messages being returned from the server.\n\n{0}", pendQueryChanges),
                    SizeToContent = SizeToContent.Height,
                    Title = "Export?"
                };

                var cqd = prompt;
                if (cqd.ShowDialog() != true)
                {
                    return;
                }

                // Without a given file, the export goes to a new temp file.
                if (string.IsNullOrEmpty(file))
                    tempFile = Path.GetTempFileName();

                if (!string.IsNullOrEmpty(file))
                {
                    tempFile = file;
                }

                IsExportOrCopyInProgress = true;

                // Execute another query request but this time select both messages and message data.
                // 100 = page size limit
                var prms = GetQueryParameters();
                // Only the first request asks for the total count; the options are narrowed after
                // the first page. Processing history is fetched only when outbound messages are to
                // be written.
                prms.QueryOptions = QueryOptions.IncludeResults | QueryOptions.IncludeTotalCount | QueryOptions.IncludeMessageData;

                if (exportOutputMessages)
                {
                    prms.QueryOptions |= QueryOptions.IncludeProcessingHistoryData;
                }
                // Fixed pages of 100 rows, oldest first, whatever the grid's sort order.
                prms.Count = 100;
                prms.SortOrder = SortOrder.Ascending;

                int totalMatches = 0;

                var retrievedMessages = 0;
                var lastIdFromPage = ObjectId.Empty;

                using (var fileStream = new StreamWriter(new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
                {
                    while (true)
                    {
                        if (m_CancelOperation)
                        {
                            break;
                        }

                        // Cursor paging: the first request uses ObjectId.Empty, and each later one
                        // uses the PagingId returned with the previous page.
                        prms.PagingId = lastIdFromPage;
                        var messages = await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("QueryMessagesAsync", prms);

                        var response = messages as MongoMessageQueryResponse;

                        if (response == null || response.Messages.Count == 0)
                        {
                            break;
                        }

                        // Only process query total matches on the first call.
                        if (totalMatches == 0)
                        {
                            // Math.Max keeps the divisor at least the first page's size, so the
                            // percentage below never divides by zero.
                            totalMatches = Math.Max(response.Messages.Count, response.TotalMatches);
                            prms.QueryOptions = QueryOptions.IncludeResults | QueryOptions.IncludeMessageData;
                            if (exportOutputMessages)
                            {
                                prms.QueryOptions |= QueryOptions.IncludeProcessingHistoryData;
                            }
                        }

                        retrievedMessages += response.Messages.Count;
                        lastIdFromPage = response.PagingId;

                        // The page is moved into a local queue and the response list cleared, so
                        // each message can be released as soon as it is written.
                        var msgs = new System.Collections.Generic.Queue<MongoMessage>(response.Messages);
                        response.Messages.Clear();

                        while (msgs.Count > 0)
                        {
                            if (m_CancelOperation)
                            {
                                break;
                            }

                            var msg = msgs.Dequeue();

                            string str;

                            try
                            {
                                // See if we should write out the final (outbound) message or the inbound message.
                                if (exportOutputMessages)
                                {
                                    var message = GetOutboundMessage(msg);
                                    var type = message.GetType();
                                    str = MessageFactory.GlobalInstance.Serialize(message, ref type);
                                }
                                else
                                {
                                    // The inbound text is written as stored in Data, with no
                                    // parsing or serialization.
                                    str = msg.Data;
                                }
                            }
                            catch (Exception ex)
                            {
                                str = string.Format("Couldn't export message to the export stream. Message index {0}: {1}", msg.ObjectId, ex.GetExceptionChain());
                            }

                            fileStream.Write(str);
                            fileStream.WriteLine();
                            fileStream.WriteLine();
                            msg.ClearMessageObject();
                        }

                        // Example: with 250 matches, the first page of 100 shows "Exporting
                        // Messages: 40%".
                        OperationStatusText = string.Format("Exporting Messages: {0}%", (((decimal) retrievedMessages / (decimal) totalMatches) * 100).ToString("0"));

                        // Otherwise the loop ends when a page comes back empty. For 250 matches
                        // that happens on the fourth request, after pages of 100, 100 and 50.
                        if (retrievedMessages > totalMatches)
                        {
                            break;
                        }
                    }
                }

                // The result box and the viewer launch are dispatched; an empty result only
                // reports that no messages were returned.
                DispatchBackground(() =>
                {
                    if (retrievedMessages == 0)
                    {
                        MessageBox.Show("No messages were returned by the active query.", "Message Export", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (launchHL7Spy)
                    {
                        var hl7Spy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"VelreVan Software\HL7Spy\HL7Spy.exe");
                        var FindHl7Spy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"HL7Spy 2.0\HL7Spy.exe");

                        if (File.Exists(FindHl7Spy))
                        {
                            // "-e" means auto exit upon completion.
                            Process.Start(FindHl7Spy, string.Format("-lf=\"{0}\" -e", tempFile));
                        }
                        else if (File.Exists(hl7Spy))
                        {
                            Process.Start(hl7Spy, "\"" + tempFile + "\" -e");
                        }
                        else
                        {
                            var response = MessageBox.Show(
                                "HL7Spy not found on this machine. Would you like to view the HL7Spy homepage?",
                                "Launch HL7Spy", MessageBoxButton.YesNo, MessageBoxImage.Question);

                            if (response == MessageBoxResult.Yes)
                            {
                                Process.Start("http://www.hl7spy.com");
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
            finally
            {
                OperationStatusText = string.Empty;
                IsExportOrCopyInProgress = false;
            }
        }

        /// <summary>
        /// Builds a request from the filter properties: page size from config (100 when the setting
        /// is not positive), the current sort, results only. Blank filters are omitted, and most
        /// text filters are trimmed.
        /// </summary>
        public MongoMessageQueryRequest GetQueryParameters()
        {
            var mqr = new MongoMessageQueryRequest
            {
                DeviceKey = m_DeviceUIParams.DeviceKey,
                Count = Config.QueuePageSize > 0 ? Config.QueuePageSize : 100,
                SortOrder = IsSortedDescending ? SortOrder.Descending : SortOrder.Ascending,
                QueryOptions = QueryOptions.IncludeResults
            };

            Guid corr;

            // Text that is not a valid Guid is ignored, and the query then runs without a
            // correlation filter.
            if (!string.IsNullOrWhiteSpace(QueryParameterCorrId) && Guid.TryParse(QueryParameterCorrId, out corr))
            {
                mqr.CorrelationKey = corr;
            }

            if (!string.IsNullOrWhiteSpace(QueryParameterMessageId))
            {
                mqr.MessageIdentifier = QueryParameterMessageId;
            }

            ObjectId dbKey;

            // The DB key box names one stored message; text that is not an ObjectId is ignored.
            if (!string.IsNullOrWhiteSpace(QueryParameterDBKey) && ObjectId.TryParse(QueryParameterDBKey.Trim(), out dbKey))
            {
                mqr.MessageId = dbKey;
            }

            if (!string.IsNullOrWhiteSpace(QueryParameterMessageType))
            {
                mqr.MessageType = QueryParameterMessageType.Trim();
            }
            
            if (!string.IsNullOrWhiteSpace(QueryParameterPatientId))
            {
                mqr.PatientId = QueryParameterPatientId.Trim();
            }

            if (!String.IsNullOrWhiteSpace(QueryParameterAccountNumber))
            {
                mqr.AccountNumber = QueryParameterAccountNumber.Trim();
            }

            if (!string.IsNullOrWhiteSpace(QueryParameterExamId))
            {
                mqr.ExamId = QueryParameterExamId.Trim();
            }
            // A non-blank filter text goes to exactly one of Keywords and FreeText, depending on
            // QueryParameterIsKeywordSearch.
            if (!string.IsNullOrWhiteSpace(QueryParameterKeywords))
            {
                if (QueryParameterIsKeywordSearch)
                    mqr.Keywords = QueryParameterKeywords.Trim();
                else
                    mqr.FreeText = QueryParameterKeywords.Trim();
            }

            // Unknown stands for "any queue", so no QueueType is sent.
            mqr.QueueType = (QueryParameterQueueType == QueueType.Unknown) ? (QueueType?)null : QueryParameterQueueType;

            // Ranges are local midnights converted to UTC. Only Custom sets an EndRange; the other
            // ranges run open-ended to now.
            switch (QueryParameterDateRange)
            {
                case DateRangesWithCustomAndAll.All:
                    {
                        mqr.StartRange = null;
                        break;
                    }
                case DateRangesWithCustomAndAll.Today:
                    {
                        mqr.StartRange = DateTime.Now.Date.ToUniversalTime();
                        break;
                    }
                case DateRangesWithCustomAndAll.Last_1_Day:
                    {
                        mqr.StartRange = DateTime.Now.Date.AddDays(-1).ToUniversalTime();
                        break;
                    }
                case DateRangesWithCustomAndAll.Last_7_Days:
                    {
                        // -6 days plus today makes seven calendar days; Last_30_Days uses -29 the
                        // same way.
                        mqr.StartRange = DateTime.Now.Date.AddDays(-6).ToUniversalTime();
                        break;
                    }
                case DateRangesWithCustomAndAll.Last_30_Days:
                    {
                        mqr.StartRange = DateTime.Now.Date.AddDays(-29).ToUniversalTime();
                        break;
                    }
                case DateRangesWithCustomAndAll.Custom:
                    {
                        mqr.StartRange = CustomStartDate.ToUniversalTime();
                        mqr.EndRange = CustomEndDate.ToUniversalTime();
                        break;
                    }
            }

            return mqr;
        }

        public Visibility CustomDatePickerVisibility
        {
            get
            {
                return m_CustomDatePickerVisibility;
            }
            set
            {
                if (m_CustomDatePickerVisibility != value)
                {
                    m_CustomDatePickerVisibility = value;
                    RaisePropertyChanged("CustomDatePickerVisibility");
                }
            }
        }
        public DateTime CustomStartDate
        {
            get
            {
                return m_CustomStartDate;
            }
            set
            {
                if (m_CustomStartDate != value)
                {
                    m_CustomStartDate = value;
                    RaisePropertyChanged("CustomStartDate");
                }
            }
        }
        public DateTime CustomEndDate
        {
            get
            {
                return m_CustomEndDate;
            }
            set
            {
                if (m_CustomEndDate != value)
                {
                    m_CustomEndDate = value;
                    RaisePropertyChanged("CustomEndDate");
                }
            }
        }
        /// <summary>
        /// Shows the custom date pickers only for Custom, and starts a new query on each change.
        /// </summary>
        public DateRangesWithCustomAndAll QueryParameterDateRange
        {
            get
            {
                return m_QueryParameterDateRange;
            }
            set
            {
                if (m_QueryParameterDateRange != value)
                {
                    m_QueryParameterDateRange = value;
                    RaisePropertyChanged("QueryParameterDateRange");

                    CustomDatePickerVisibility = m_QueryParameterDateRange == DateRangesWithCustomAndAll.Custom ? Visibility.Visible : Visibility.Collapsed;

                    QueryForMessagesAsync(true, false);
                }
            }
        }
        /// <summary>
        /// Also refreshes ReprocessAllHeader, which names the queue, and starts a new query.
        /// </summary>
        public QueueType QueryParameterQueueType
        {
            get
            {
                return m_QueryParameterQueueType;
            }
            set
            {
                if (m_QueryParameterQueueType != value)
                {
                    m_QueryParameterQueueType = value;
                    RaisePropertyChanged("QueryParameterQueueType");
                    RaisePropertyChanged("ReprocessAllHeader");

                    QueryForMessagesAsync(true, false);
                }
            }
        }

        public bool QueryParameterIsKeywordSearch
        {
            get
            {
                return m_QueryParameterIsKeywordSearch;
            }
            set
            {
                if (m_QueryParameterIsKeywordSearch != value)
                {
                    m_QueryParameterIsKeywordSearch = value;
                    RaisePropertyChanged("QueryParameterIsKeywordSearch");
                }
            }
        }

        /// <summary>
        /// Rebuilds the keyword suggestions from the loaded rows: distinct values containing the
        /// typed text, ignoring case, sorted. Typing "adt" with rows "ADT A01", "ADT A08" and "ADT
        /// A01" suggests the two distinct values.
        /// </summary>
        public string QueryParameterKeywords
        {
            get
            {
                return m_QueryParameterKeywords;
            }
            set
            {
                if (m_QueryParameterKeywords != value)
                {
                    m_QueryParameterKeywords = value;
                    RaisePropertyChanged("QueryParameterKeywords");

                    if (Messages == null || !Messages.Any() || string.IsNullOrWhiteSpace(QueryParameterKeywords))
                    {
                        QueueData_Keywords = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.Keywords) && m.Keywords.IndexOf(QueryParameterKeywords, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.Keywords).Distinct().OrderBy(m => m).ToList();
                        // A single match is dropped, since it would only repeat what is typed;
                        // null clears the list. The other filter setters below follow the same
                        // rule.
                        QueueData_Keywords = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        /// <summary>
        /// Builds exam-id suggestions the same way from the loaded rows.
        /// </summary>
        public string QueryParameterExamId
        {
            get
            {
                return m_QueryParameterExamId;
            }
            set
            {
                if (m_QueryParameterExamId != value)
                {
                    m_QueryParameterExamId = value;
                    RaisePropertyChanged("QueryParameterExamId");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterExamId))
                    {
                        QueueData_ExamDoc = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.ExamId) && m.ExamId.IndexOf(QueryParameterExamId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.ExamId).Distinct().OrderBy(m => m).ToList();
                        QueueData_ExamDoc = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        /// <summary>
        /// Builds patient-id suggestions from the loaded rows.
        /// </summary>
        public string QueryParameterPatientId
        {
            get
            {
                return m_QueryParameterPatientId;
            }
            set
            {
                if (m_QueryParameterPatientId != value)
                {
                    m_QueryParameterPatientId = value;
                    RaisePropertyChanged("QueryParameterPatientId");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterPatientId))
                    {
                        QueueData_MRN = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.PatientId) && m.PatientId.IndexOf(QueryParameterPatientId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.PatientId).Distinct().OrderBy(m => m).ToList();
                        QueueData_MRN = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        /// <summary>
        /// Builds account-number suggestions from the loaded rows.
        /// </summary>
        public string QueryParameterAccountNumber
        {
            get
            {
                return m_QueryParameterAccountNumber;
            }
            set
            {
                if (m_QueryParameterAccountNumber != value)
                {
                    m_QueryParameterAccountNumber = value;
                    RaisePropertyChanged("QueryParameterAccountNumber");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterAccountNumber))
                    {
                        QueueData_Account = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.AccountNumber) && m.AccountNumber.IndexOf(QueryParameterAccountNumber, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.AccountNumber).Distinct().OrderBy(m => m).ToList();
                        QueueData_Account = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        /// <summary>
        /// Builds message-type suggestions from the loaded rows.
        /// </summary>
        public string QueryParameterMessageType
        {
            get
            {
                return m_QueryParameterMessageType;
            }
            set
            {
                if (m_QueryParameterMessageType != value)
                {
                    m_QueryParameterMessageType = value;
                    RaisePropertyChanged("QueryParameterMessageType");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterMessageType))
                    {
                        QueueData_MsgType = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.MessageType) && m.MessageType.IndexOf(QueryParameterMessageType, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.MessageType).Distinct().OrderBy(m => m).ToList();
                        QueueData_MsgType = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }
        /// <summary>
        /// Builds message-identifier suggestions from the loaded rows.
        /// </summary>
        public string QueryParameterMessageId
        {
            get
            {
                return m_QueryParameterMessageId;
            }
            set
            {
                if (m_QueryParameterMessageId != value)
                {
                    m_QueryParameterMessageId = value;
                    RaisePropertyChanged("QueryParameterMessageId");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterMessageId))
                    {
                        QueueData_MsgId = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        var qList = dataQuery
                            .Where(m => !string.IsNullOrEmpty(m.MessageIdentifier) && m.MessageIdentifier.IndexOf(QueryParameterMessageId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.MessageIdentifier).Distinct().OrderBy(m => m).ToList();
                        QueueData_MsgId = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        public string QueryParameterCorrId
        {
            get
            {
                return m_QueryParameterCorrId;
            }
            set
            {
                if (m_QueryParameterCorrId != value)
                {
                    m_QueryParameterCorrId = value;
                    RaisePropertyChanged("QueryParameterCorrId");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterCorrId))
                    {
                        QueueData_CorrId = null;
                    }
                    else
                    {
                        var dataQuery = (Messages.Cast<Message>());

                        // Matches against the Guid's text form, so part of a Guid is enough to
                        // find candidates.
                        var qList = dataQuery
                            .Where(m => m.CorrelationKey.HasValue && m.CorrelationKey.ToString().IndexOf(QueryParameterCorrId, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.CorrelationKey.ToString()).Distinct().OrderBy(m => m).ToList();
                        QueueData_CorrId = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }

        public string QueryParameterDBKey
        {
            get
            {
                return m_QueryParameterDBKey;
            }
            set
            {
                if (m_QueryParameterDBKey != value)
                {
                    m_QueryParameterDBKey = value;
                    RaisePropertyChanged("QueryParameterDBKey");

                    if (Messages == null || !Messages.Any() || String.IsNullOrWhiteSpace(QueryParameterDBKey))
                    {
                        QueueData_DbKey = null;
                    }
                    else
                    {
                        // Casts to MongoMessage because the DB key is the row's ObjectId.
                        var dataQuery = (Messages.Cast<MongoMessage>());

                        // Matches against the text of the row's ObjectId (its DB key).
                        var qList = dataQuery
                            .Where(m => m.ObjectId.ToString().IndexOf(QueryParameterDBKey, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .Select(m => m.ObjectId.ToString()).Distinct().OrderBy(m => m).ToList();
                        QueueData_DbKey = qList.Count == 1 ? null : qList;
                    }
                }
            }
        }
        /// <summary>
        /// Turning it on fetches the total for the current page (FillInMessageCount, not awaited);
        /// turning it off zeroes the totals held in the history.
        /// </summary>
        public bool QueryIncludeCount
        {
            get
            {
                return m_QueryIncludeCount;
            }
            set
            {
                if (m_QueryIncludeCount != value)
                {
                    m_QueryIncludeCount = value;
                    RaisePropertyChanged("QueryIncludeCount");

                    if (value)
                        FillInMessageCount();
                    else
                        StripMessageCount();
                }
            }
        }

        /// <summary>
        /// Runs a query or moves between pages. isNewQuery clears the history and starts from the
        /// first page. Otherwise isForwardPage picks the direction; a page already in
        /// m_QueryHistory is reused, and a missing one is fetched with the previous page's cursor.
        /// An explicit request replaces the one built from the filters.
        /// </summary>
        async public Task QueryForMessagesAsync(bool isNewQuery, bool isForwardPage, MongoMessageQueryRequest messageQueryRequestInfo = null)
        {
            try
            {
                // Import channels are never queried.
                if (DeviceUIParams == null || DeviceUIParams.OwnerChannel.IsImport)
                {
                    return;
                }

                // A second call while one is running returns at once, without queuing a later
                // query.
                if (IsQuerying)
                {
                    return;
                }

                IsQuerying = true;

                if (messageQueryRequestInfo == null)
                {
                    messageQueryRequestInfo = GetQueryParameters();
                }

                NotifyText = "Querying";

                // Allow queue device to flush messages first - necessary when there are a large numbers of errors.
                var retry = 0;

                // Waits up to 10 × 500 ms, about 5 seconds, for the channel to finish saving, then
                // queries anyway.
                while (m_DeviceUIParams.OwnerChannel.IsSaving && retry++ < 10)
                {
                    await Task.Delay(500);
                }

                QueryInfoHolder2 queryInfoHolder = null;

                //
                // Try to load from cached values.
                //
                if (isNewQuery)
                {
                    // Clear the history.
                    if (m_QueryHistory != null)
                    {
                        // Drops all cached pages so the next entry becomes page 0.
                        m_QueryHistory.Clear();
                        m_QueryPage = 0;
                    }
                }
                else
                {
                    //
                    // Retrive the paging direction.
                    //
                    queryInfoHolder = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);

                    // Without a cached entry for the current page (for example before any query)
                    // nothing moves here, and the request below refetches from the previous page's
                    // cursor.
                    if (queryInfoHolder != null)
                    {
                        if (isForwardPage)
                        {
                            // A full page (100 rows for a page size of 100) means more may follow,
                            // so the index moves on. A cached next page is reused; otherwise it is
                            // fetched.
                            if (queryInfoHolder.queryResponse.Messages.Count == queryInfoHolder.queryRequest.Count)
                            {
                                m_QueryPage++;
                                queryInfoHolder = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);
                            }
                            else
                            {
                                // On a short last page, forward stays on the same page and fetches
                                // it again.
                                queryInfoHolder = null;
                            }
                        }
                        else
                        {
                            // From page 0 the index would be -1; it is reset to 0 and the first
                            // page is fetched again.
                            m_QueryPage--;

                            // If we can't page back, reset to first page.
                            if (m_QueryPage < 0)
                            {
                                queryInfoHolder = null;
                                m_QueryPage = 0;
                            }
                            else
                            {
                                queryInfoHolder = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);
                            }
                        }
                    }
                }

                // Query history found.
                if (queryInfoHolder != null)
                {
                    // Cached pages are shown without any remote call, and with no new totals.
                    if (IsAggregating)
                    {
                        Messages.AddRange(queryInfoHolder.queryResponse.Messages.Cast<ISerializableMessage>());
                    }
                    else
                    {
                        Messages = queryInfoHolder.queryResponse.Messages.Cast<ISerializableMessage>().ToList();
                    }

                    PagingText = queryInfoHolder.ToString();
                }
                else
                {
                    //
                    // No cached query found, issue new query request.
                    //

                    MongoMessageQueryResponse queryResponse = null;
                    QueryInfoHolder2 holder = null;

                    var queryRequestInfo = messageQueryRequestInfo;

                    // The count flag is added to the request's options; requests never lose flags
                    // here.
                    if (QueryIncludeCount)
                    {
                        queryRequestInfo.QueryOptions |= QueryOptions.IncludeTotalCount;
                    }

                    // Example: fetching page 2 uses the PagingId and PagingDateTime returned with
                    // page 1. With no previous entry the request keeps the cursor it came with.
                    if (!isNewQuery)
                    {
                        var oldHolder = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage - 1);

                        if (oldHolder != null)
                        {
                            queryRequestInfo.PagingId = oldHolder.queryResponse.PagingId;
                            queryRequestInfo.PagingDateTime = oldHolder.queryResponse.PagingDateTime;
                        }
                    }
                    else
                    {
                        // A new query always starts with an ObjectId.Empty cursor, even when the
                        // request is reused from the history.
                        queryRequestInfo.PagingId = ObjectId.Empty;
                    }

                    queryResponse = await
                        (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("QueryMessagesAsync", queryRequestInfo) as MongoMessageQueryResponse;

                    // A null response leaves the grid and history unchanged; finally still clears
                    // IsQuerying.
                    if (queryResponse == null)
                    {
                        return;
                    }

                    //
                    // Fixup totals.
                    //

                    queryInfoHolder = null;

                    if (m_QueryHistory != null)
                    {
                        // A total returned with this response is copied to every cached page, so
                        // each page's paging text shows the same total.
                        if (queryResponse.TotalMatches > 0)
                        {
                            m_QueryHistory.ForEach(q => q.queryResponse.TotalMatches = queryResponse.TotalMatches);
                        }

                        // Stepped off the deep end (i.e. No results were returned). Back up one!
                        if (queryRequestInfo.PagingId != ObjectId.Empty && queryResponse.Messages.Count == 0)
                        {
                            // A continued request that returned no rows has run past the end. The
                            // cursor is rewound to the one that produced the previous page (the
                            // empty cursor for the first page), the index steps back one and that
                            // page is fetched again, so the entry stored below replaces it.
                            queryRequestInfo.PagingId = m_QueryHistory.Where(q => q.queryPage == m_QueryPage - 2).Select(q => q.queryResponse.PagingId).FirstOrDefault();
                            m_QueryPage--;
                            queryResponse = await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("QueryMessagesAsync", queryRequestInfo) as MongoMessageQueryResponse;
                        }

                        // Finds the entry already stored for this page index, if any, so the new
                        // result can replace it.
                        queryInfoHolder = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);
                    }

                    #region Update Query Page History

                    holder = new QueryInfoHolder2
                    {
                        queryRequest = queryRequestInfo,
                        queryResponse = queryResponse,
                        queryPage = m_QueryPage
                    };

                    // Created on the first query. Removing the old entry before adding keeps at
                    // most one entry per page index.
                    var queries = m_QueryHistory ?? (m_QueryHistory = new List<QueryInfoHolder2>());

                    if (queryInfoHolder != null)
                    {
                        queries.Remove(queryInfoHolder);
                    }

                    queries.Add(holder);

                    #endregion

                    // Get all old and new results in one list
                    var newResults = new List<ISerializableMessage>();

                    // In aggregate mode the rows already shown are kept in front of the new ones.
                    if (IsAggregating)
                    {
                        newResults.AddRange(Messages);
                    }

                    newResults.AddRange(queryResponse.Messages);

                    Messages = newResults;

                    PagingText = holder.ToString();
                }

                // After every successful query the first row is selected, which loads its details.
                if (Messages != null && Messages.Any())
                {
                    SelectedMessage = Messages[0];
                }

                NotifyText = string.Empty;

                IsQuerying = false;
            }
            catch(Exception ex){
                // Invoke on Main
                Dispatch(()=>
                {
                    // Runs on the UI thread: it logs, shows the error and clears Messages, which
                    // also clears the suggestion lists.
                    var msg = "Message query failed with the following exception:\n\n" + ex.GetExceptionChain();

                    m_DeviceUIParams.Logger.Write(EventSeverity.Error, msg);

                    DisplayErrorDialog(msg);

                    Messages = null;

                    NotifyText = "Query Failed";
                });
            }
            finally{
                // Also covers every early return, so IsQuerying can never stay true after a query.
                IsQuerying = false;
            }
        }

        /// <summary>
        /// Zeroes the total in every cached page and refreshes the paging text. Nothing happens
        /// when the current page has no cached entry.
        /// </summary>
        private void StripMessageCount()
        {
            var qi = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);

            if (qi == null)
                return;

            m_QueryHistory.ForEach(q => q.queryResponse.TotalMatches = 0);

            PagingText = qi.ToString();
        }

        /// <summary>
        /// Sends the current page's request again with only IncludeTotalCount and spreads the
        /// returned total over all cached pages.
        /// </summary>
        async private Task FillInMessageCount()
        {
            try
            {
                var qi = m_QueryHistory.FirstOrDefault(q => q.queryPage == m_QueryPage);

                if (qi == null)
                    return;

                // This replaces the request's options instead of adding to them. The same request
                // object stays in the history and is what gets stored there.
                qi.queryRequest.QueryOptions = QueryOptions.IncludeTotalCount;

                var queryResponse = await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("QueryMessagesAsync", qi.queryRequest) as MongoMessageQueryResponse;

                foreach (var i in m_QueryHistory)
                    i.queryResponse.TotalMatches = queryResponse.TotalMatches;

                qi.queryResponse.TotalMatches = queryResponse.TotalMatches;
                PagingText = qi.ToString();
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
        }

        /// <summary>
        /// Clears the suggestion lists only when Messages is null; a new non-null list leaves them
        /// as they are.
        /// </summary>
        private void ClearAutoCompleteData()
        {
            if (Messages != null)
                return;

            QueueData_MsgType = null;
            QueueData_DbKey = null;
            QueueData_Account = null;
            QueueData_CorrId = null;
            QueueData_ExamDoc = null;
            QueueData_MRN = null;
            QueueData_MsgId = null;
        }

        public List<string> QueueData_Keywords
        {
            get
            {
                return m_QueueData_Keywords;
            }
            set
            {
                if (m_QueueData_Keywords != value)
                {
                    m_QueueData_Keywords = value;
                    RaisePropertyChanged("QueueData_Keywords");
                }
            }
        }

        public List<string> QueueData_MsgType
        {
            get
            {
                return m_QueueData_MsgType;
            }
            set
            {
                if (m_QueueData_MsgType != value)
                {
                    m_QueueData_MsgType = value;
                    RaisePropertyChanged("QueueData_MsgType");
                }
            }
        }

        public List<string> QueueData_DbKey
        {
            get
            {
                return m_QueueData_DbKey;
            }
            set
            {
                if (m_QueueData_DbKey != value)
                {
                    m_QueueData_DbKey = value;
                    RaisePropertyChanged("QueueData_DbKey");
                }
            }
        }

        public List<string> QueueData_MsgId
        {
            get
            {
                return m_QueueData_MsgId;
            }
            set
            {
                if (m_QueueData_MsgId != value)
                {
                    m_QueueData_MsgId = value;
                    RaisePropertyChanged("QueueData_MsgId");
                }
            }
        }

        public List<string> QueueData_MRN
        {
            get
            {
                return m_QueueData_MRN;
            }
            set
            {
                if (m_QueueData_MRN != value)
                {
                    m_QueueData_MRN = value;
                    RaisePropertyChanged("QueueData_MRN");
                }
            }
        }

        public List<string> QueueData_Account
        {
            get
            {
                return m_QueueData_Account;
            }
            set
            {
                if (m_QueueData_Account != value)
                {
                    m_QueueData_Account = value;
                    RaisePropertyChanged("QueueData_Account");
                }
            }
        }

        public List<string> QueueData_ExamDoc
        {
            get
            {
                return m_QueueData_ExamDoc;
            }
            set
            {
                if (m_QueueData_ExamDoc != value)
                {
                    m_QueueData_ExamDoc = value;
                    RaisePropertyChanged("QueueData_ExamDoc");
                }
            }
        }

        public List<string> QueueData_CorrId
        {
            get
            {
                return m_QueueData_CorrId;
            }
            set
            {
                if (m_QueueData_CorrId != value)
                {
                    m_QueueData_CorrId = value;
                    RaisePropertyChanged("QueueData_CorrId");
                }
            }
        }

        /// <summary>
        /// Switching rows unhooks the old row's change handler and clears its chosen history entry.
        /// The new row is hooked, the index is synced and the full message is loaded; the change
        /// notifications are raised only after that load completes.
        /// </summary>
        public ISerializableMessage SelectedMessage
        {
            get
            {
                return m_SelectedMessage;
            }
            set
            {
                if (!ReferenceEquals(m_SelectedMessage, value))
                {
                    if (m_SelectedMessage != null)
                    {
                        // Without unhooking, history selections made on the old row would still
                        // redraw the viewers.
                        m_SelectedMessage.PropertyChanged -= SelectedProcessingHistoryChanged;
                        m_SelectedMessage.SelectedProcessingHistory = null;
                    }

                    m_SelectedMessage = value as MongoMessage;

                    if (m_SelectedMessage == null)
                    {
                        MessageIndex = -1;
                    }
                    else
                    {
                        m_SelectedMessage.PropertyChanged += SelectedProcessingHistoryChanged;

                        // Keeps MessageIndex in step with the grid; MessageIndex's setter finds
                        // the same reference and stops.
                        MessageIndex = Messages.IndexOf(m_SelectedMessage);

                        // Not awaited, so the setter returns before the data is loaded, and
                        // SelectedMessage is announced in the continuation.
                        SetMessageAsync(m_SelectedMessage).ContinueWith(r=>
                        {
                            RaisePropertyChanged("SelectedMessage");
                            RaisePropertyChanged("ReprocessAllHeader");
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Same steps as the SelectedMessage setter, but awaitable: callers can wait until the
        /// message is loaded and the change has been announced.
        /// </summary>
        public async Task SetSelectedMessage(ISerializableMessage message)
        {
            if (ReferenceEquals(m_SelectedMessage, message))
            {
                return;
            }

            if (m_SelectedMessage != null)
            {
                m_SelectedMessage.PropertyChanged -= SelectedProcessingHistoryChanged;
                m_SelectedMessage.SelectedProcessingHistory = null;
            }

            m_SelectedMessage = message as MongoMessage;

            if (m_SelectedMessage == null)
            {
                MessageIndex = -1;
            }
            else
            {
                m_SelectedMessage.PropertyChanged += SelectedProcessingHistoryChanged;

                MessageIndex = Messages.IndexOf((ISerializableMessage) m_SelectedMessage);

                await SetMessageAsync(m_SelectedMessage);

                RaisePropertyChanged("SelectedMessage");
                RaisePropertyChanged("ReprocessAllHeader");
            }
        }

        /// <summary>
        /// Redraws the viewers only when the user picks another processing history entry on the
        /// selected message.
        /// </summary>
        private void SelectedProcessingHistoryChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedProcessingHistory")
            {
                ShowProcessingResultInfo(m_SelectedMessage);
            }
        }

        /// <summary>
        /// Loads the full message, then fills the viewers and the device context with its object
        /// and its attachments. Attachment keys are dispatched to the viewer provider.
        /// </summary>
        async private Task SetMessageAsync(MongoMessage message)
        {
            if (message == null)
                return;

            // Sort processing history as the user desires
            message.ProcessingHistorySortAsc = this.ProcessingHistorySortedAsc;

            await LoadFullMessageAsync(message);

            DispatchBackground(() => InOutViewers.MessageAttachmentKeys = m_SelectedMessage.Attachments.Paths.ToList());

            ShowMessageInfo(m_SelectedMessage);

            // The device context receives the message object and each attachment read fully as
            // text under its path; the old attachments are cleared first.
            m_DeviceUIParams.ClientChannelDeviceContext.SetCustomMessage(message.Object);

            m_DeviceUIParams.ClientChannelDeviceContext.MessageAttachments.Clear();

            foreach (var attachment in message.Attachments)
            {
                using (var stream = attachment.GetStream())
                {
                    var reader = new StreamReader(stream);

                    m_DeviceUIParams.ClientChannelDeviceContext.MessageAttachments.Add(attachment.Path, reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Fetches the body, the processing histories and the attachments for a row that came from
        /// a query without message data. Rows that already have Data are left as they are.
        /// </summary>
        async private Task LoadFullMessageAsync(MongoMessage message)
        {
            if (message == null)
                return;

            if (message.Data == null)
            {
                MongoMessage detail;

                // Get the full message for viewing.
                try
                {
                    // The detail is fetched by ObjectId; a null result is treated as a failure.
                    detail = await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("GetMessageDetailAsync", message.ObjectId) as MongoMessage;

                    if (detail == null)
                        throw new Exception("No detailed message returned from message query.");
                }
                catch (Exception ex)
                {
                    // Failures are logged and shown, and the message keeps null Data, so a later
                    // selection tries again.
                    var msg = "Failed to load entire message:\n\n" + ex.GetExceptionChain();
                    DeviceUIParams.Logger.Write(EventSeverity.Error, 5080, msg);
                    DisplayErrorDialog(msg);
                    return;
                }

                message.Data = detail.Data;

                // Histories are appended to the row's list, not replacing it.
                message.ProcessingHistories.AddRange(detail.ProcessingHistories);
         
                message.AttachmentBytes = detail.AttachmentBytes;
            }
        }

        private void ShowMessageInfo(MongoMessage message)
        {
            if (message == null)
                return;

            // Clear old messages that were added to the selection list. (Otherwise the UI will get slow)
            foreach (MongoMessage m in Messages.Cast<MongoMessage>().Where(m => !Object.Equals(m, message) && m.Data != null && m.Data.Length > 85000))
            {
                // Only other rows whose Data is longer than 85000 characters lose their parsed
                // object and history; smaller rows keep theirs.
                m.ClearMessageObject();

                // Clear processing history. (Could get quite large on an error queue, some holding big results.)
                m.ProcessingHistory.Clear();
            }

            // The viewers are updated on the UI thread between SuspendServices and ResumeServices.
            Dispatch(() =>
            {
                InOutViewers.SuspendServices();

                object inMessage = message.Object;
                object outMessage;

                //
                // NOTE: We pull the last inbound and outbound message from the device history.
                //

                if (message.ProcessingHistory.Any())
                {
                    // The out pane shows the last history entry that has an outbound message; with
                    // none, it shows the inbound message.
                    var result = message.ProcessingHistory.LastOrDefault(h => h.OutboundMessage != null);

                    try
                    {
                        outMessage = result != null ? result.OutboundObject : message.Object;
                    }
                    catch (Exception ex)
                    {
                        outMessage = ex;
                    }

                    var events = new ProcessingEventCollection();

                    // Groups are numbered from 1 and only entries with events use a number.
                    // Entries with 2, 0 and 3 events give groups 1 and 2 for the first and third
                    // entries.
                    int grouping = 1;

                    foreach (var historyEntry in message.ProcessingHistory)
                    {
                        foreach (var evt in historyEntry.Events)
                        {
                            evt.DeviceKey = historyEntry.DeviceKey;
                            evt.Grouping = grouping;
                        }

                        if (historyEntry.Events.Any())
                        {
                            events.AddRange(historyEntry.Events);

                            grouping++;
                        }
                    }

                    ProcessingHistoryEvents = events;
                }
                else
                {
                    outMessage = inMessage;
                    ProcessingHistoryEvents = new ProcessingEventCollection();
                }

                // A message that fails to display is replaced by its exception, which the viewer
                // then shows instead.
                try
                {
                    InOutViewers.InMessage = inMessage;
                }
                catch (Exception ex)
                {
                    InOutViewers.InMessage = ex;
                }

                try
                {
                    InOutViewers.OutMessage = outMessage;
                }
                catch (Exception ex)
                {
                    InOutViewers.OutMessage = ex;
                }
                InOutViewers.ResumeServices();
            });
        }

        /// <summary>
        /// Returns the outbound object of the newest history entry by DateTime, or the inbound
        /// object when there is no history. A failure is returned as the exception object.
        /// </summary>
        private object GetOutboundMessage(MongoMessage message)
        {
            if (!message.ProcessingHistory.Any())
            {
                return message.Object;
            }

            // Pulls the outbound object of the latest processing history entry.
            var result = message.ProcessingHistory.OrderBy(p => p.DateTime).LastOrDefault();

            try
            {
                return result != null ? result.OutboundObject : message.Object;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Shows the chosen history entry: its events, the message as it entered that step, and its
        /// output.
        /// </summary>
        private void ShowProcessingResultInfo(MongoMessage message)
        {
            if (message == null)
                return;

            if (message.SelectedProcessingHistory == null)
                return;

            var result = message.SelectedProcessingHistory;

            //
            // Show details of the current processing result.
            //
            ProcessingHistoryEvents = result.Events;

            if (result.InboundMessage == null)
            {
                // Set the inbound message for the processing history.
                object inObj = null;
                // Fills in the inbound message for each entry by chaining within a group. In a
                // group of E1 (output X), E2 (no output) and E3, E1 gets the original, and E2 and
                // E3 both get X. A new group starts again from the original.
                int grouping = 0;

                foreach (var h in message.ProcessingHistory.OrderBy(h => h.DateTime))
                {
                    if (h.Grouping != grouping)
                    {
                        inObj = null;
                        grouping = h.Grouping;
                    }

                    h.InboundMessage = inObj ?? m_SelectedMessage.Object;

                    inObj = h.OutboundMessage == null ? inObj : h.OutboundObject;
                }
            }

            object inMessage;

            try
            {
                // Show message result.
                inMessage = m_SelectedMessage.SelectedProcessingHistory.InboundMessage ?? m_SelectedMessage.Object;
            }
            catch (Exception ex)
            {
                inMessage = ex;
            }

            InOutViewers.InMessage = inMessage;

            // This will be the inbound message of the next entry.
            if (result.OutboundMessage != null && result.OutboundMessage.Object != null)
            {
                InOutViewers.OutMessage = result.OutboundObject;
                return;
            }

            // Without an output, both panes show the inbound message.
            InOutViewers.OutMessage = InOutViewers.InMessage;
        }

        /// <summary>
        /// Moves the given messages to the Rejected queue through one remote call, then reloads
        /// from the first page. Errors are logged and shown.
        /// </summary>
        async public void ReprocessMessages(List<MongoMessage> messages)
        {
            var ids = messages.Select(m => m.ObjectId).ToList();

            try
            {
                // Select = rejected
                NotifyText = "Changing Message Status...";
                await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("ChangeMessageStatusAsync", ids, QueueType.Rejected);

                // Refresh the page.
                await QueryForMessagesAsync(true, false);
            }
            catch (Exception ex)
            {
                NotifyText = string.Empty;

                var msg = "Failed to re-queue message with exception:\n\n" + ex.GetExceptionChain();
                m_DeviceUIParams.Logger.Write(EventSeverity.Error, 5103, msg);
                DisplayErrorDialog(msg);
            }
        }

        /// <summary>
        /// Moves every message of the given queue within the current date range to Rejected. A
        /// running device is paused first and set running again afterwards.
        /// </summary>
        async public void ReprocessAllMessages(QueueType status)
        {
            var pbar = DeviceUIParams.ProgressBars.AddWithReturn(WPFHelpers.CreateIndeterminateProgressBar());

            try
            {
                // Pause the channel before editing the queue..
                var dstate = DeviceUIParams.OwnerChannel.GetDeviceState(DeviceUIParams.DeviceKey);
                var restart = false;

                // The device is paused only when both channel and device are running; restart
                // remembers this for the end.
                if (DeviceUIParams.OwnerChannel.IsChannelRunning && dstate == DeviceState.Running)
                {
                    await DeviceUIParams.OwnerChannel.SetDeviceStateAsync(DeviceUIParams.DeviceKey, DeviceState.Paused);
                    restart = true;
                }

                NotifyText = "Changing Message Status...";

                // Only StartRange and EndRange are taken from these parameters; the text filters
                // do not narrow the bulk change.
                var qp = GetQueryParameters();

                //
                // Select = rejected
                //
                await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("BulkChangeMessageStatusAsync", status, qp.StartRange, qp.EndRange, QueueType.Rejected);

                // Refresh the page.
                await QueryForMessagesAsync(true, false);

                // Start the device queue after edits.
                if (restart)
                {
                    // Reached only when every earlier step succeeded; if one throws, the device
                    // stays paused.
                    await DeviceUIParams.OwnerChannel.SetDeviceStateAsync(DeviceUIParams.DeviceKey, DeviceState.Running);
                }
            }
            catch (Exception ex)
            {
                NotifyText = string.Empty;

                var msg = "Failed to re-queue message with exception:\n\n" + ex.GetExceptionChain();
               
                m_DeviceUIParams.Logger.Write(EventSeverity.Error, 5104, msg);
                DisplayErrorDialog(msg);
            }
            finally
            {
                DeviceUIParams.ProgressBars.Remove(pbar);
            }
        }

        /// <summary>
        /// Purges the given messages by ObjectId and reloads from the first page. IsPurging
        /// disables the other commands while this runs.
        /// </summary>
        async public Task PurgeMessagesAsync(List<MongoMessage> messages)
        {
            try
            {
                var ids = messages.Select(m => m.ObjectId).ToList();
                IsPurging = true;
                await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("PurgeMessageListAsync", ids);

                // Refresh the page.
                await QueryForMessagesAsync(true, false);
            }
            catch (Exception ex)
            {
                var msg = "Failed to purge messages:\n\n" + ex.GetExceptionChain();
                m_DeviceUIParams.Logger.Write(EventSeverity.Error, 5234, msg);
                DisplayErrorDialog(msg);
            }
            finally
            {
                IsPurging = false;
            }
        }

        /// <summary>
        /// Purges by queue type and age through the device. When asked, it sets the device running
        /// again before reloading.
        /// </summary>
        async public Task PurgeMessagesAsync(List<QueueType> statuses, int olderThanXDays, bool shouldRestartQueue)
        {
            try
            {
                IsPurging = true;
                await (Task<object>)m_DeviceUIParams.InvokeAsyncMethod("PurgeMessagesAsync", statuses, olderThanXDays);
                if (shouldRestartQueue)
                {
                    var task = m_DeviceUIParams.OwnerChannel.SetDeviceStateAsync(m_DeviceUIParams.DeviceKey, DeviceState.Running);
                    await task;
                }
                // Refresh the page.
                MongoMessageQueryRequest previousQuery = ((m_QueryHistory != null && m_QueryHistory.Any()) ? m_QueryHistory.Last().queryRequest : null);
                // Reuses the last cached request so the reload keeps the current filters; the
                // new-query path resets its cursor. Without history, fresh parameters are built.
                await QueryForMessagesAsync(true, false, previousQuery);
            }
            catch (Exception ex)
            {
                var msg = "Purge failed with the following exception:\n\n" + ex.GetExceptionChain();

                m_DeviceUIParams.Logger.Write(EventSeverity.Error, 5235, msg);

                DisplayErrorDialog(msg);
            }
            finally
            {
                IsPurging = false;
            }
        }
        /// <summary>
        /// Runs only when both panes hold HL7 viewers and both selected messages parse as HL7. It
        /// loads the two messages if needed, links their selections and runs the diff.
        /// </summary>
        async private void CompareMessages()
        {
            try
            {
                var hl7viewer1 = (InOutViewers.InViewer as Hl7Viewer);
                var hl7viewer2 = (InOutViewers.OutViewer as Hl7Viewer);

                if (hl7viewer1 == null || hl7viewer2 == null)
                {
                    return;
                }

                // Only work with 2 messages...
                if (SelectedMessages == null || SelectedMessages.Count < 2)
                {
                    return;
                }

                var firstMsg = SelectedMessages[0];
                var secondMsg = SelectedMessages[1];

                // Load the full message if this is from a prior query.
                await LoadFullMessageAsync(firstMsg);
                await LoadFullMessageAsync(secondMsg);

                if (firstMsg == null || secondMsg == null || firstMsg.Object == null || secondMsg.Object == null)
                {
                    return;
                }

                var hl7msg1 = firstMsg.Object as HL7Message;
                var hl7msg2 = secondMsg.Object as HL7Message;

                if (hl7msg1 == null || hl7msg2 == null)
                {
                    return;
                }

                // The first selected message goes to the in pane and the second to the out pane;
                // each viewer then compares against the other.
                hl7viewer1.Message = hl7msg1;
                hl7viewer2.Message = hl7msg2;

                // Link the two viewer controls for sync'd selection highlighting.
                hl7viewer2.SynchronizeSelectionWith = hl7viewer1;
                hl7viewer1.SynchronizeSelectionWith = hl7viewer2;

                hl7viewer2.CompareTo = hl7msg1;
                hl7viewer1.CompareTo = hl7msg2;

                InOutViewers.RunMessageDiff();

                // Appends the compared message id to each pane title.
                InOutViewers.InTitle = string.Format("{0}: Comparing with message id {1} -->",
                    InOutViewers.InTitle, firstMsg.MessageIdentifier);

                InOutViewers.OutTitle = string.Format("<-- Comparing with message id {0}: {1}",
                    secondMsg.MessageIdentifier, InOutViewers.OutTitle);
            }
            catch (Exception ex)
            {
                var msg = string.Format("Unexpected exception: {0}", ex);
                m_DeviceUIParams.Logger.Write(EventSeverity.Error, 5205, msg);
                DisplayErrorDialog(msg);
            }
        }

        public ICommand HistoricalMessageCountCommand
        {
            get
            {
                return m_HistoricalMessageCountCommand ?? (m_HistoricalMessageCountCommand = new RelayCommand(p => ShowHistoricalCountDialog(), p => true));
            }
        }
        /// <summary>
        /// Opens the historical count dialog for this device through the proxy host; does nothing
        /// when no host is registered.
        /// </summary>
        private void ShowHistoricalCountDialog()
        {
            var host = ServiceProvider.GetInstance<IProxyHost>();

            if (host != null)
            {
                host.ShowHistoricalMessageCountDialog(m_DeviceUIParams.DeviceKey);
            }
        }

        /// <summary>
        /// Read by QueryForMessagesAsync to decide whether new results are appended.
        /// </summary>
        public bool IsAggregating
        {
            get
            {
                return m_IsAggregating;
            }
            set
            {
                if (m_IsAggregating != value)
                {
                    m_IsAggregating = value;
                    RaisePropertyChanged("IsAggregating");
                }
            }
        }

        public ICommand ToggleAggregateModeCommand
        {
            get
            {
                return m_ToggleAggregateModeCommand ?? (m_ToggleAggregateModeCommand = new RelayCommand(p => IsAggregating = !IsAggregating, p => true));
            }
        }

        public ICommand GenerateSslCertificateCommand
        {
            get
            {
                return m_GenerateSslCertificateCommand ?? (m_GenerateSslCertificateCommand = new RelayCommand(p =>
                GenerateNewCertificate(), p => true));
            }
        }

        /// <summary>
        /// Creates a self-signed certificate for this device and stores it with a new password in
        /// the configuration. Elevated rights are required, and a busy cursor shows while it runs.
        /// </summary>
        private void GenerateNewCertificate()
        {
            try
            {
                if (!m_DeviceUIParams.IsRunningWithElevatedPriviliges)
                {
                    MessageDialog.Show("The client application must be running with elevated priviliges on the same machine as the Connexion service to be able to generate valid certificates.", "Elevated Privileges Required");
                    return;
                }

                // Right here start busy icon
                Mouse.OverrideCursor = Cursors.Wait;
                // A new random Guid string becomes the certificate password each time.
                Config.X509Password = Guid.NewGuid().ToString();
                // The certificate is valid from seven days before now until twenty years after,
                // under a subject name containing the device key.
                Config.SslCertificateBytes = Certificate.CreateSelfSignCertificatePfx(
                    string.Format("CN=Connexion_Queue_{0}", DeviceUIParams.DeviceKey), 
                    DateTime.Now.AddDays(-7), 
                    DateTime.Now.AddYears(20),
                    Config.X509Password);
            }
            catch (Exception ex)
            {
                DisplayErrorDialog(ex);
            }
            finally
            {
                // Stop busy cursor.
                Mouse.OverrideCursor = null;
            }
        }

        #endregion
    }
}
