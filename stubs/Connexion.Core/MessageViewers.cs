// Stand-in for the host engine: message viewers, the in/out viewer pair and the message file reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Connexion.Core;
using Connexion.Core.HL7;

namespace Connexion.MessageViewers
{
    public interface IMessageViewer
    {
        object Message { get; set; }
        bool IsReadOnly { set; }
        event EventHandler MessageChanged;
    }

    /// <summary>Shows a message as text.</summary>
    public class TextViewer : TextBox, IMessageViewer
    {
        public TextViewer()
        {
            AcceptsReturn = true;
            TextChanged += (s, e) => MessageChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler MessageChanged;

        public virtual object Message
        {
            get { return Text; }
            set { Text = value == null ? "" : value.ToString(); }
        }
    }

    /// <summary>Shows an HL7 message as its wire text; reading Message parses the text.</summary>
    public class Hl7Viewer : TextViewer
    {
        public override object Message
        {
            get { return string.IsNullOrWhiteSpace(Text) ? null : new HL7Message(Text); }
            set { base.Message = value; }
        }

        public Hl7Viewer SynchronizeSelectionWith { get; set; }

        public HL7Message CompareTo { get; set; }
    }

    public static class MessageViewerFactory
    {
        public static IEnumerable<Type> AllViewerTypes
        {
            get { return new[] { typeof(Hl7Viewer), typeof(TextViewer) }; }
        }

        /// <summary>An HL7 viewer for text that starts with an MSH segment, otherwise a text viewer.</summary>
        public static FrameworkElement GetMessageViewer(string text)
        {
            var viewer = text.StartsWith("MSH") ? new Hl7Viewer() : new TextViewer();
            viewer.Text = text;
            return viewer;
        }
    }

    /// <summary>Two viewers side by side: the message as received and as sent on.</summary>
    public class InOutViewerProvider
    {
        public InOutViewerProvider(Hl7Viewer inViewer, TextViewer outViewer, IDeviceUIParams deviceUIParams, bool showAttachments)
        {
            InViewer = inViewer;
            OutViewer = outViewer;
            InOutControl = new InOutControl(inViewer, outViewer);
        }

        public FrameworkElement InViewer { get; private set; }

        public FrameworkElement OutViewer { get; private set; }

        public InOutControl InOutControl { get; private set; }

        public bool IsMessageNavigationEnabled { get; set; }

        public bool CanDisplayDiffs { get; set; }

        public bool InIsReadOnly { get; set; }

        public bool OutIsReadOnly { get; set; }

        public bool CanInViewerTypeChange { get; set; }

        public bool CanOutViewerTypeChange { get; set; }

        public Func<string, object> GetAttachmentCallback { get; set; }

        public List<string> MessageAttachmentKeys { get; set; }

        public string InTitle { get; set; }

        public string OutTitle { get; set; }

        public object InMessage
        {
            get { return ((IMessageViewer)InViewer).Message; }
            set { ((IMessageViewer)InViewer).Message = value; }
        }

        public object OutMessage
        {
            get { return ((IMessageViewer)OutViewer).Message; }
            set { ((IMessageViewer)OutViewer).Message = value; }
        }

        public void SuspendServices()
        {
        }

        public void ResumeServices()
        {
        }

        public void RunMessageDiff()
        {
        }
    }

    /// <summary>The in viewer's panel on the left, the out viewer's tabs on the right.</summary>
    public class InOutControl : UniformGrid
    {
        public InOutControl(FrameworkElement inViewer, FrameworkElement outViewer)
        {
            Columns = 2;
            InContainer.Children.Add(inViewer);
            OutToolWindowContainer.Items.Add(new TabItem { Header = "Out", Content = outViewer });
            Children.Add(InContainer);
            Children.Add(OutToolWindowContainer);
        }

        public DockPanel InContainer { get; } = new DockPanel();

        public TabControl OutToolWindowContainer { get; } = new TabControl();
    }

    public interface IMessage
    {
        string Data { get; }
    }

    /// <summary>Reads the HL7 messages of a file; each starts at an MSH segment.</summary>
    public class StreamSource : IDisposable
    {
        private readonly Stream m_Stream;

        public StreamSource(string fileName, Stream stream)
        {
            m_Stream = stream;
        }

        public List<IMessage> Messages { get; } = new List<IMessage>();

        public void Load(object parseOptions, bool continueOnError, int maxMessages)
        {
            var texts = new List<string>();
            foreach (var segment in new StreamReader(m_Stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment.StartsWith("MSH|"))
                    texts.Add("");
                if (texts.Count > 0)
                    texts[texts.Count - 1] += segment + "\r";
            }
            Messages.AddRange(texts.Take(maxMessages).Select(t => new TextMessage { Data = t }));
        }

        public void Close()
        {
            m_Stream.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private class TextMessage : IMessage
        {
            public string Data { get; set; }
        }
    }
}
