using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Connexion.Core;
using Connexion.MessageViewers;
using Connexion.Core.HL7;
using Microsoft.Win32;
using System.IO;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Interaction logic for QueueMessageDialog.xaml
    /// </summary>
    public partial class QueueMessageDialog : WindowBase
    {
        bool m_IsLoaded, m_CanQueueMessage;
        readonly bool m_UseCurrentMessage;
        string m_FileMessage;
        FrameworkElement m_MessageViewer;
        List<IMessage> m_Messages;
        List<Type> m_MessageViewerTypes;
        Type m_SelectedViewerType;
        StreamSource m_StreamSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueMessageDialog"/> class.
        /// </summary>
        public QueueMessageDialog()
        {
            InitializeComponent();
            DataContext = this;
            Loaded += (o, e) => m_IsLoaded = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueMessageDialog"/> class.
        /// </summary>
        /// <param name="queueVm">The queue viewmodel.</param>
        /// <param name="useCurrentMessage">if set to <c>true</c>, the current selected queue message will be used.</param>
        public QueueMessageDialog(QueueDeviceViewModel queueVm, bool useCurrentMessage)
            : this()
        {
            m_UseCurrentMessage = useCurrentMessage;

            if (useCurrentMessage)
            {
                // With a null view model the viewer stays null and the next line throws.
                if (queueVm != null)
                    MessageViewer = MessageViewerFactory.GetMessageViewer(queueVm.SelectedMessage.Object.ToString());
            }
            else
            {
                MessageViewer = new Hl7Viewer();
            }
            SelectedViewerType = MessageViewer.GetType();
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="QueueMessageDialog"/> can queue a message.
        /// </summary>
        /// <value>
        ///   <c>true</c> if can queue a message; otherwise, <c>false</c>.
        /// </value>
        public bool CanQueueMessage
        {
            get { return m_CanQueueMessage; }
            set
            {
                if (m_CanQueueMessage != value)
                {
                    m_CanQueueMessage = value;
                    RaisePropertyChanged("CanQueueMessage");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [use current queue message].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use current queue message]; otherwise, <c>false</c>.
        /// </value>
        public bool UseCurrentQueueMessage
        {
            get { return m_UseCurrentMessage; }
        }

        /// <summary>
        /// Gets or sets the message viewer.
        /// </summary>
        /// <value>
        /// The message viewer.
        /// </value>
        public FrameworkElement MessageViewer
        {
            get { return m_MessageViewer; }
            set
            {
                if (!Equals(m_MessageViewer, value))
                {
                    // unsubscribe it
                    if (m_MessageViewer != null)
                        ((IMessageViewer)m_MessageViewer).MessageChanged -= OnMessageChanged;
                    
                    m_MessageViewer = value;
                    RaisePropertyChanged("MessageViewer");

                    // resubscribe it
                    if (m_MessageViewer != null)
                    {
                        ((IMessageViewer)m_MessageViewer).MessageChanged += OnMessageChanged;
                        ((IMessageViewer)m_MessageViewer).IsReadOnly = false;
                    }
                    // Any viewer swap disables queueing until the new viewer raises MessageChanged
                    // with non-blank content.
                    CanQueueMessage = false;
                }
            }
        }

        /// <summary>
        /// Whitespace-only content counts as empty and keeps the Queue button disabled.
        /// </summary>
        void OnMessageChanged(object sender, EventArgs e)
        {
            var msgViewer = (IMessageViewer) MessageViewer;
            if (msgViewer.Message != null && !string.IsNullOrWhiteSpace(msgViewer.Message.ToString()))
                CanQueueMessage = true;
            else
                CanQueueMessage = false;
        }

        /// <summary>
        /// Gets the message to queue.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public object Message
        {
            get
            {
                // A loaded whole-file message takes precedence over whatever is typed in the
                // viewer.
                if (m_FileMessage != null) return m_FileMessage;

                return ((IMessageViewer)MessageViewer).Message;
            }
        }

        /// <summary>
        /// Gets the messages to queue.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public List<IMessage> Messages
        {
            get { return m_Messages; }
        }

        /// <summary>
        /// Gets the message viewer types (used for message in the top-right drop-down)
        /// </summary>
        /// <value>
        /// The message viewer types.
        /// </value>
        public List<Type> MessageViewerTypes
        {
            get
            {
                if (m_MessageViewerTypes == null)
                {
                    m_MessageViewerTypes = new List<Type>();
                    m_MessageViewerTypes.AddRange(MessageViewerFactory.AllViewerTypes);
                }
                
                return m_MessageViewerTypes;
            }
        }

        /// <summary>
        /// Gets or sets the type of the selected viewer.
        /// </summary>
        /// <value>
        /// The type of the selected viewer.
        /// </value>
        public Type SelectedViewerType
        {
            get { return m_SelectedViewerType; }
            set
            {
                if (m_SelectedViewerType != value)
                {
                    m_SelectedViewerType = value;
                    RaisePropertyChanged("SelectedViewerType");
                    // Before Loaded, the constructor has already built the viewer, so only user
                    // selections after load create a new instance here.
                    if (m_IsLoaded)
                    {
                        MessageViewer = (FrameworkElement) Activator.CreateInstance(m_SelectedViewerType);
                        // The new viewer starts empty, so queueing remains disabled until the user
                        // enters content.
                        if (MessageViewer != null) ((IMessageViewer) MessageViewer).Message = null;
                    }
                }
            }
        }

        void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void PerformQueueMessage(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void LoadMessageFromFile(object sender, RoutedEventArgs e)
        {
            try
            {
                bool? r = MessageDialog.Show("Warning! For any non-HL7 file, the entire textual contents of the file will be queued in a single message. HL7 files will be parsed using default settings. Continue?", "Warning!", false, MessageDialogStyle.YesNoCancel, true);
                // Both No and Cancel, and a closed dialog, return without loading.
                if (!r.GetValueOrDefault() || !r.HasValue)
                    return;

                var ofd = new OpenFileDialog { Multiselect = false, Title = "Select file to be queued" };
                r = ofd.ShowDialog();

                if (r.GetValueOrDefault() && r.HasValue)
                {
                    // The finally block below resets the cursor on every exit path, including the
                    // early returns.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // try parse as HL7 file first
                    try
                    {
                        // The file is opened read-only with FileShare.Read, so a file another
                        // process is writing to raises an IOException and the load stops with
                        // "File in use." A stream left open by an earlier load is closed first.
                        CloseStreams();
                        m_StreamSource = new StreamSource(ofd.FileName, new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read, FileShare.Read));
                        m_StreamSource.Load(null, false, int.MaxValue);
                        m_Messages = m_StreamSource.Messages;

                        // The dialog closes with a true result only when at least one HL7 message
                        // was found; zero messages falls through to the whole-file path.
                        if (m_Messages.Count > 0)
                        {
                            DialogResult = true;
                            Close();
                            return;
                        }
                    }
                    catch (IOException ioEx)
                    {
                        MessageDialog.Show("File in use.", "Operation Aborted", true, MessageDialogStyle.OK, true);
                        return;
                    }
                    catch
                    {}

                    // if file size > 10MB throw error
                    var fi = new FileInfo(ofd.FileName);
                    if (fi.Length > 10 * 1048576)
                        throw new Exception("File larger than 10MB!");

                    // try to load as file
                    var fileContents = File.ReadAllBytes(ofd.FileName);
                    var mimeType = MimeType.GetMimeFromBytes(fileContents);
                    // Text files are reread as text rather than decoded from the bytes already
                    // loaded; every other type is queued as base64 of those bytes.
                    if (mimeType.Contains("text"))
                    {
                        m_FileMessage = File.ReadAllText(ofd.FileName);
                    }
                    else
                    {
                        m_FileMessage = Convert.ToBase64String(fileContents);
                    }
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show(string.Format("Operation Failed: {0}", ex.Message), "Operation Failed", true, MessageDialogStyle.OK, true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Closes the internal stream used when importing messages from a file.
        /// </summary>
        public void CloseStreams()
        {
            // The stream source is kept open after loading so its messages stay usable; the owner
            // calls this once it has finished with Messages.
            if (m_StreamSource != null)
            {
                m_StreamSource.Close();
                m_StreamSource.Dispose();
            }
        }
    }
}
