/*
 * Code-behind for a WPF user control that shows a message queue through a view model. The
 * constructor creates the view model, makes it the DataContext, and adds a processing-history tool
 * window and an editAndContinue text block from the control's resources into the view model's
 * in/out viewer. Grid event handlers pass selection, focus and expand/collapse state into the view
 * model and its MongoMessage items, and keep at most one message's history expanded. The host
 * reads the help, info-bar and context-menu properties. The menu items bind commands and item
 * sources to view-model properties by name, so those names must match the view model. Other
 * handlers change the default data grid behaviour for mouse-wheel scrolling, sorting in the nested
 * history grid, and copying a single cell.
 */
namespace Eldetor.Queue.Mongo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using ActiproSoftware.Windows.Controls.Docking;
    using Connexion.Core;

    /// <summary>
    /// Interaction logic for QueueDeviceUI.xaml
    /// </summary>
    public partial class QueueDeviceUI : UserControl, IEmbeddedHelpFile, IDeviceInfoControls, IDeviceContextMenuItems
    {
        /// <summary>
        /// The view model is shared by every handler below and is also the control's DataContext,
        /// so bindings and code-behind see the same state.
        /// </summary>
        private readonly QueueDeviceViewModel m_Vm;
        /// <summary>
        /// Holds the context menu items after the first read, so later reads return the same list
        /// instead of building new items each time.
        /// </summary>
        private List<MenuItem> m_DeviceContextMenuItems;

        public QueueDeviceUI(QueueDeviceConfiguration config, IDeviceUIParams deviceUIParams)
        {
            InitializeComponent();
            // The view model is created before the resource lookups below, because both of them
            // attach the view model as the DataContext and reach into its InOutViewers.
            DataContext = m_Vm = new QueueDeviceViewModel(config, deviceUIParams);
            try
            {
                // The "as" cast gives null if the resource is missing or has another type; that
                // case is skipped without any log.
                var toolWindow = Resources["ProcessingHistoryTab"] as ToolWindow;
                if (toolWindow != null)
                {
                    toolWindow.DataContext = DataContext;
                    m_Vm.InOutViewers.InOutControl.OutToolWindowContainer.Items.Add(toolWindow);
                }
            }
            catch (Exception x)
            {
                // A failure here is logged with its full exception chain, and the constructor goes
                // on so the rest of the control still loads.
                m_Vm.DeviceUIParams.Logger.Error("Couldn't load the processing history tab: {0}", x.GetExceptionChain());
            }

            // Unlike the block above, a failure here is swallowed without a log, so the control
            // just appears without this text block.
            try
            {
                var tb = Resources["editAndContinue"] as TextBlock;
                if (tb != null)
                {
                    tb.DataContext = DataContext;
                    m_Vm.InOutViewers.InOutControl.InContainer.Children.Add(tb);
                }
            }
            catch { }

            // WPF can raise Loaded more than once, for example when the control is put back into
            // the visual tree, so message retention is fetched again on each load.
            Loaded += (o, e) => m_Vm.GetMessageRetention();
        }

        // This is needed due to a problem with DataGridExt & DataGridExpander.
        // The Expander control always declares focus when you click anywhere on the selected
        // row (including the master row), whenever the detail grid is focused (loaded).
        // This isn't desired behaviour, so the detail grid needs to be unloaded,
        // but just unloading it isn't enough - the master row also needs to be reselected
        // to declare it as the focused item.
        // The way to do this, is to handle the Master Row's PreviewMouseDown event,
        // and select it (if it's not already selected).
        private void MasterRowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks that came from the cells presenter, meaning the master row's own cells,
            // are handled; clicks inside the detail area pass through unchanged.
            if (!(e.Source is DataGridCellsPresenter)) return;

            var row = sender as DataGridRow;
            if (row == null) return;

            var message = row.Item as MongoMessage;
            if (message != null)
            {
                // This clears the flag that DetailGrid_GotFocus sets, so focus is marked as back
                // on the master row.
                message.FocusInDetailGrid = false;

                // only unselect/reselect if the selected item is the same as the one in this row
                if (message == m_Vm.SelectedMessage)
                {
                    // Going through null makes the second assignment a real change from null to
                    // the message, instead of assigning the same value again.
                    m_Vm.SelectedMessage = null;
                    m_Vm.SelectedMessage = message;
                }
            }
        }

        private void DetailGrid_GotFocus(object sender, RoutedEventArgs e)
        {
            // The cast assumes every selected message is a MongoMessage; if nothing is selected,
            // the method returns without doing anything.
            if (m_Vm.SelectedMessage == null) return;
            ((MongoMessage)m_Vm.SelectedMessage).FocusInDetailGrid = true;
        }

        #region IEmbeddedHelpFile

        public Stream GetHelpFile()
        {
            // Returns no stream, so no help content is embedded in this control.
            return null;
        }

        public string FileName
        {
            get { return @"https://wiki.example/display/CON/Queue"; }
        }

        public string Keyword
        {
            get { return ""; }
        }

        public string CachePath { get; set; }

        #endregion

        private void ToggleExpandedState(object sender, MouseButtonEventArgs e)
        {
            // The click comes from the expander image inside a row, and its DataContext is that
            // row's message.
            var Image = sender as Image;
            if (Image == null) return;
            var message = Image.DataContext as MongoMessage;
            if (message == null) return;
            ToggleExpandedState(message);
            // Marking the event handled stops the click from also reaching the row's mouse
            // handlers.
            e.Handled = true;
        }

        private void RowDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double-click toggles, and it acts on the view model's selected
            // message rather than on the sender.
            if (e.ChangedButton != MouseButton.Left) return;
            ToggleExpandedState(m_Vm.SelectedMessage as MongoMessage);
        }

        private void ToggleExpandedState(MongoMessage message)
        {
            // HasProcessingHistory is nullable; a message whose value is null or false never
            // expands, and a null message is ignored.
            if (message == null || (message.HasProcessingHistory == null || (bool)!message.HasProcessingHistory)) return;

            // The loop collapses every other message first. For example, if A is expanded and B is
            // toggled, A collapses and B expands; toggling B again collapses it and leaves none
            // expanded.
            foreach (MongoMessage msg in m_Vm.Messages.Cast<MongoMessage>())
                if (msg != message)
                    msg.IsProcessingHistoryExpanded = false;

            message.IsProcessingHistoryExpanded = !message.IsProcessingHistoryExpanded;
        }

        #region IDeviceInfoControls

        public FrameworkElement DeviceInfobarControl
        {
            get
            {
                // The same resource instance is returned on each read, and its DataContext is set
                // to the view model again each time; the result is null if the resource is missing
                // or is not a FrameworkElement.
                var tb = Resources["ButtonBar"] as FrameworkElement;
                if (tb == null) return null;
                tb.DataContext = m_Vm;
                return tb;
            }
        }

        #endregion

        #region IDeviceContextMenuItems

        public List<MenuItem> DeviceContextMenuItems
        {
            get
            {
                // The items are built only once. Each item gets the view model as its DataContext,
                // so the command paths given as strings resolve against the view model.
                if (m_DeviceContextMenuItems == null)
                {
                    m_DeviceContextMenuItems = new List<MenuItem>
                    {
                        new MenuItem
                        {
                            Header = "Show Historical Counts...",
                            Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/HistoricalQueueCount.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                            DataContext = DataContext
                        }
                    };
                    // The binding is set on the item that was just added, the last one in the
                    // list; the same pattern repeats for each item below.
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.CommandProperty, "HistoricalMessageCountCommand");
                    m_DeviceContextMenuItems.Add(new MenuItem
                    {
                        Header = "Manually Queue Message...",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/ManuallyQueueMessage.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    });
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.CommandProperty, "ManuallyQueueMessageCommand");
                    m_DeviceContextMenuItems.Add(new MenuItem
                    {
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/BulkReprocessMessage.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    });
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.CommandProperty, "ReprocessAllCommand");
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.HeaderProperty, "ReprocessAllHeader");
                    m_DeviceContextMenuItems.Add(new MenuItem
                    {
                        Header = "Purge All & Reset Counters",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/PurgeAll.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    });
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.CommandProperty, "PurgeAllCommand");
                    m_DeviceContextMenuItems.Add(new MenuItem
                    {
                        Header = "Bulk Purge Messages...",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/PurgeResetQueue.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    });
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(MenuItem.CommandProperty, "ComplexPurgeCommand");
                    // This item has no command. Its child items are generated from ChannelQueues,
                    // each shows its Name, and each is styled by QueueContextMenuStyle from the
                    // control's resources.
                    m_DeviceContextMenuItems.Add(new MenuItem
                    {
                        Header = "Bulk Copy Messages to Queue...",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueToQueue.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext,
                        DisplayMemberPath = "Name",
                        ItemContainerStyle = (Style)Resources["QueueContextMenuStyle"]
                    });
                    m_DeviceContextMenuItems[m_DeviceContextMenuItems.Count - 1].SetBinding(ItemsControl.ItemsSourceProperty, "ChannelQueues");

                    var exportMessageOption = new MenuItem
                    {
                        Header = "Bulk Export Messages to File...",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueToFile.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    };
                    // Both children bind to the same export command. The CommandParameter tells
                    // them apart: "0" for pre-processed messages and "1" for processed ones.
                    var preMenuItem = new MenuItem
                    {
                        Header = "Pre-processed Messages",
                        DataContext = DataContext,
                        CommandParameter = "0",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueIn.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                    };
                    preMenuItem.SetBinding(MenuItem.CommandProperty, "ExportQueryToFileCommand");
                    exportMessageOption.Items.Add(preMenuItem);
                    var postMenuItem = new MenuItem
                    {
                        Header = "Processed Messages",
                        DataContext = DataContext,
                        CommandParameter = "1",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueOut.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                    };
                    postMenuItem.SetBinding(MenuItem.CommandProperty, "ExportQueryToFileCommand");
                    exportMessageOption.Items.Add(postMenuItem);
                    m_DeviceContextMenuItems.Add(exportMessageOption);

                    var exportMessageToHl7SpyOption = new MenuItem
                    {
                        Header = "Bulk Export Messages to HL7Spy...",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueToHL7Spy.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                        DataContext = DataContext
                    };
                    // These children repeat the "0"/"1" parameter scheme used by the file export,
                    // but bind to the other export command.
                    var preMenuItemForHL7Spy = new MenuItem
                    {
                        Header = "Pre-processed Messages",
                        DataContext = DataContext,
                        CommandParameter = "0",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueIn.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None },
                    };
                    preMenuItemForHL7Spy.SetBinding(MenuItem.CommandProperty, "ExportQueryToHl7SpyCommand");
                    exportMessageToHl7SpyOption.Items.Add(preMenuItemForHL7Spy);
                    var postMenuItemForHL7Spy = new MenuItem
                    {
                        Header = "Processed Messages",
                        DataContext = DataContext,
                        CommandParameter = "1",
                        Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Connexion.System.Device;component/Images/QueueOut.png", UriKind.RelativeOrAbsolute)), Stretch = System.Windows.Media.Stretch.None }
                    };
                    postMenuItemForHL7Spy.SetBinding(MenuItem.CommandProperty, "ExportQueryToHl7SpyCommand");
                    exportMessageToHl7SpyOption.Items.Add(postMenuItemForHL7Spy);
                    m_DeviceContextMenuItems.Add(exportMessageToHl7SpyOption);
                }
                return m_DeviceContextMenuItems;
            }
        }

        #endregion

        private void MessagesGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null) return;
            // A new list snapshot replaces the previous one on every selection change. The Cast
            // throws if any selected row is not a MongoMessage.
            m_Vm.SelectedMessages = grid.SelectedItems.Cast<MongoMessage>().ToList();
        }

        #region Ctrl+C on cell

        private void CopyCurrentCell(object sender, ExecutedRoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            // CurrentColumn is null when no cell is current. Cells whose content is not a
            // TextBlock, such as template cells, are silently not copied.
            if (dataGrid == null || dataGrid.CurrentColumn == null) return;
            var text = dataGrid.CurrentColumn.GetCellContent(dataGrid.CurrentItem) as TextBlock;
            if (text == null) return;
            Clipboard.SetText(text.Text);
        }

        #endregion

        #region Processing History tab

        // This will make the processing history data grid (the moused-over one) scroll its parent main messages data grid
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the original event handled stops the nested history grid from scrolling
            // itself. A new MouseWheel event with the same device, timestamp and delta is then
            // raised on the nearest ancestor DataGrid.
            e.Handled = true;
            var e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            if (WPFHelpers.GetParentOfType((FrameworkElement)sender, typeof(DataGrid), false) is DataGrid ancestor) ancestor.RaiseEvent(e2);
        }

        private void ProcessingHistory_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Only a column whose display index is 0 flips the view model's sort direction.
            // Handling the event stops the DataGrid's built-in sorting for every column, so
            // clicking any other column header does nothing.
            if (e.Column.DisplayIndex == 0) m_Vm.ProcessingHistorySortedAsc = !m_Vm.ProcessingHistorySortedAsc;
            e.Handled = true;
        }

        #endregion

        private void MessagesTab_MouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a tab only switches the view model's QueueView; the view updates from that
            // value.
            m_Vm.QueueView = QueueView.Messages;
        }

        private void SettingsTab_MouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            m_Vm.QueueView = QueueView.Settings;
        }

        private void AutoCompleteTextBox_OnItemsSelected(object sender, Aviad.WPF.Controls.ItemsSelectedEventArgs e)
        {
            var actb = sender as Aviad.WPF.Controls.AutoCompleteTextBox;
            if (actb == null) return;
            // Only the first selected item is used. Its text replaces the box contents, the popup
            // is closed, and the text is selected so the next keystroke overwrites it.
            actb.Text = e.SelectedItems[0].ToString();
            actb.ClosePopup();
            actb.SelectAll();
        }
    }
}
