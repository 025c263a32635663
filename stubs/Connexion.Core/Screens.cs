// Stand-in for the host engine: the WPF base classes, dialogs and helpers that device screens use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Connexion.Core
{
    /// <summary>Supplies a device's editor, icon, categories and overlays for its configuration.</summary>
    public abstract class BaseDeviceFactory<TConfig>
    {
        public TConfig Configuration { get; set; }

        public abstract FrameworkElement GetUserInterface(IDeviceUIParams deviceUIParams);

        public abstract BitmapImage DeviceImage { get; }

        public abstract string[] Categories { get; }

        public abstract ObservableCollection<FrameworkElement> DeviceOverlays { get; }
    }

    public interface IEmbeddedHelpFile
    {
        Stream GetHelpFile();
        string FileName { get; }
        string Keyword { get; }
        string CachePath { get; set; }
    }

    public interface IDeviceInfoControls
    {
        FrameworkElement DeviceInfobarControl { get; }
    }

    public interface IDeviceContextMenuItems
    {
        List<MenuItem> DeviceContextMenuItems { get; }
    }

    public class WindowBase : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            RaisePropertyChanged(false, propertyName);
        }

        protected void RaisePropertyChanged(bool invalidateCommands, string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (invalidateCommands)
                InvalidateRequerySuggested();
        }

        protected void InvalidateRequerySuggested()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        protected void DisplayErrorDialog(Exception exception)
        {
            DisplayErrorDialog(exception.GetExceptionChain());
        }

        protected void DisplayErrorDialog(string message)
        {
            Dispatch(() => MessageDialog.Show(message, "Error", true, MessageDialogStyle.OK, true));
        }

        /// <summary>Runs the action on the screen's thread and waits for it.</summary>
        protected void Dispatch(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>Queues the action on the screen's thread at background priority.</summary>
        protected void DispatchBackground(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> m_Execute;
        private readonly Predicate<object> m_CanExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_Execute(parameter);
        }
    }

    public static class MessageDialog
    {
        public static bool? Show(string message, string caption)
        {
            return Show(message, caption, false, MessageDialogStyle.OK, true);
        }

        /// <summary>Yes and OK give true, No gives false, Cancel gives null.</summary>
        public static bool? Show(string message, string caption, bool isError, MessageDialogStyle style, bool centerOnOwner)
        {
            var buttons = style == MessageDialogStyle.YesNo ? MessageBoxButton.YesNo : style == MessageDialogStyle.YesNoCancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.OK;
            var result = MessageBox.Show(message, caption, buttons, isError ? MessageBoxImage.Error : MessageBoxImage.None);
            return result == MessageBoxResult.Cancel ? (bool?)null : result != MessageBoxResult.No;
        }

        public static bool? ShowFormat(string caption, bool isError, MessageDialogStyle style, string format, params object[] args)
        {
            return Show(string.Format(format, args), caption, isError, style, true);
        }
    }

    /// <summary>Asks a yes/no question; ShowDialog gives true for Yes.</summary>
    public class YesDialog : Window
    {
        private readonly TextBlock m_Text = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap, MaxWidth = 500 };

        public YesDialog()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var yes = new Button { Content = "Yes", IsDefault = true, Width = 75, Margin = new Thickness(8) };
            yes.Click += (s, e) => DialogResult = true;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(yes);
            buttons.Children.Add(new Button { Content = "No", IsCancel = true, Width = 75, Margin = new Thickness(8) });
            var panel = new StackPanel();
            panel.Children.Add(m_Text);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public string MessageText
        {
            get { return m_Text.Text; }
            set { m_Text.Text = value; }
        }
    }

    public static class WPFHelpers
    {
        public static ProgressBar CreateIndeterminateProgressBar()
        {
            return new ProgressBar { IsIndeterminate = true, Height = 12 };
        }

        /// <summary>The first descendant of type T, depth first.</summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The nearest visual ancestor of the type, or the element itself when included and of that type.</summary>
        public static object GetParentOfType(FrameworkElement element, Type type, bool includeSelf)
        {
            var current = includeSelf ? element : VisualTreeHelper.GetParent(element);
            while (current != null && !type.IsInstanceOfType(current))
                current = VisualTreeHelper.GetParent(current);
            return current;
        }
    }

    public static class Certificate
    {
        public static byte[] CreateSelfSignCertificatePfx(string subject, DateTime validFrom, DateTime validTo, string password)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(validFrom, validTo))
                    return certificate.Export(X509ContentType.Pfx, password);
            }
        }
    }

    public static class MimeType
    {
        /// <summary>"text/plain" unless the data holds a zero byte.</summary>
        public static string GetMimeFromBytes(byte[] data)
        {
            return data.Contains((byte)0) ? "application/octet-stream" : "text/plain";
        }
    }
}
