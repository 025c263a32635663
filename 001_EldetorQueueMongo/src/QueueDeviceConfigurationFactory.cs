/*
 * Describes the queue device type to its host through BaseDeviceFactory overrides: a new
 * QueueDeviceUI per request built over the shared Configuration, an icon loaded once from an
 * embedded resource, a fixed category and a single overlay collection. The image and the overlay
 * collection are created lazily on first read, and the same instances are returned afterwards.
 */
using System.Reflection;
using Connexion.Core;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Collections.ObjectModel;

namespace Eldetor.Queue.Mongo
{
    public class QueueDeviceConfigurationFactory : BaseDeviceFactory<QueueDeviceConfiguration>
    {
        private BitmapImage m_DeviceImage;
        private ObservableCollection<FrameworkElement> m_DeviceOverlays;

        public override FrameworkElement GetUserInterface(IDeviceUIParams deviceUIParams)
        {
            return new QueueDeviceUI(this.Configuration, deviceUIParams);
        }

        public override BitmapImage DeviceImage
        {
            get
            {
                if (m_DeviceImage == null)
                {
                    // BeginInit and EndInit bracket the StreamSource assignment so the image loads
                    // from the embedded stream in one step.
                    m_DeviceImage = new BitmapImage();
                    m_DeviceImage.BeginInit();
                    m_DeviceImage.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Eldetor.Queue.Mongo.QueueIcon.png");
                    m_DeviceImage.EndInit();
                }

                return m_DeviceImage;
            }
        }

        public override string[] Categories
        {
            get { return new string[] { "Test Queue" }; }
        }

        public override ObservableCollection<FrameworkElement> DeviceOverlays
        {
            get
            {
                if (m_DeviceOverlays == null)
                    m_DeviceOverlays = new ObservableCollection<FrameworkElement>()
                {
                    new Overlay()
                };

                return m_DeviceOverlays;
            }
        }
    }
}
