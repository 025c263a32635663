/*
 * Lets the user choose which message queues to purge and an age in days, then runs the purge
 * through the queue device's view model. The window binds to its own properties, and PerformPurge
 * turns the selections into a list of QueueType values. If the channel is running and the device
 * is in the Running state, the user must agree to pause the device first. The window then closes
 * and shows a progress bar while PurgeMessagesAsync runs, passing along whether the device was
 * paused here.
 */
using Connexion.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Interaction logic for PurgeMessages.xaml
    /// </summary>
    public partial class PurgeMessages : WindowBase
    {
        /// <summary>
        /// Supplies the owning channel, the device key, the progress bar collection and the purge
        /// operation itself.
        /// </summary>
        readonly QueueDeviceViewModel m_Vm;
        bool m_Processed;
        bool m_Filtered;
        bool m_Errored;
        bool m_Queued;
        int m_OlderThanDays;
        public PurgeMessages(QueueDeviceViewModel vm)
        {
            InitializeComponent();

            m_Vm = vm;
            // Binding to this window lets the XAML reach Processed, Filtered, Errored, Queued and
            // OlderThanDays directly.
            DataContext = this;

            // Any failure while setting the owner is swallowed, and the window keeps its default
            // placement.
            try
            {
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch { }
        }
        /// <summary>
        /// Each selection property raises PropertyChanged only when its value actually changes.
        /// </summary>
        public bool Processed
        {
            get { return m_Processed; }
            set
            {
                if (m_Processed != value)
                {
                    m_Processed = value;
                    RaisePropertyChanged("Processed");
                }
            }
        }

        public bool Filtered
        {
            get { return m_Filtered; }
            set
            {
                if (m_Filtered != value)
                {
                    m_Filtered = value;
                    RaisePropertyChanged("Filtered");
                }
            }
        }

        public bool Errored
        {
            get { return m_Errored; }
            set
            {
                if (m_Errored != value)
                {
                    m_Errored = value;
                    RaisePropertyChanged("Errored");
                }
            }
        }

        public bool Queued
        {
            get { return m_Queued; }
            set
            {
                if (m_Queued != value)
                {
                    m_Queued = value;
                    RaisePropertyChanged("Queued");
                }
            }
        }

        /// <summary>
        /// Starts at 0 and is passed unchanged to PurgeMessagesAsync.
        /// </summary>
        public int OlderThanDays
        {
            get { return m_OlderThanDays; }
            set
            {
                if (m_OlderThanDays != value)
                {
                    m_OlderThanDays = value;
                    RaisePropertyChanged("OlderThanDays");
                }
            }
        }

        async void PerformPurge(object sender, RoutedEventArgs e)
        {
            var queues = new List<QueueType>();

            // With all four boxes selected, a single QueueType.All entry is sent instead of four
            // separate ones.
            if (Processed && Filtered && Errored && Queued)
            {
                queues.Add(QueueType.All);
            }
            else
            {
                if (Processed) queues.Add(QueueType.Processed);
                if (Filtered) queues.Add(QueueType.Filtered);
                if (Errored) queues.Add(QueueType.Errored);
                if (Queued) queues.Add(QueueType.Queue);
            }

            // If nothing is selected, the window just closes and no purge happens.
            if (queues.Count == 0)
            {
                Close();
            }
            else
            {
                var state = m_Vm.DeviceUIParams.OwnerChannel.GetDeviceState(m_Vm.DeviceUIParams.DeviceKey);
                var needsStart = false;

                // Answering No returns early and leaves this window open, so the user can change
                // the selection.
                if (m_Vm.DeviceUIParams.OwnerChannel.IsChannelRunning && state == DeviceState.Running)
                {
                    var dialogResult = MessageDialog.Show("This channel is currently running. The queue device must be paused before purging can continue. Continue?", "Pause?", false, MessageDialogStyle.YesNo, true);

                    if (dialogResult == true)
                    {
                        await m_Vm.DeviceUIParams.OwnerChannel.SetDeviceStateAsync(m_Vm.DeviceUIParams.DeviceKey, DeviceState.Paused);
                        needsStart = true;
                    }
                    else
                    {
                        return;
                    }
                }

                // The window closes before the purge is awaited, so only the device's progress bar
                // remains visible while it runs.
                Close();

                var p = m_Vm.DeviceUIParams.ProgressBars.AddWithReturn(WPFHelpers.CreateIndeterminateProgressBar());
                try
                {
                    m_Vm.NotifyText = "Purge in progress...";
                    await m_Vm.PurgeMessagesAsync(queues, OlderThanDays, needsStart);
                }
                finally
                {
                    m_Vm.DeviceUIParams.ProgressBars.Remove(p);
                }
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
