/*
 * Turns a device key into a label for a multi-binding that passes the key, a device list and a
 * channel list in that order. The key is matched against the devices first and then within each
 * channel's devices, giving "Unknown" when any input is missing or nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using Connexion.Share.Entity;

namespace Eldetor.Queue.Mongo
{
    public class DeviceIdToNameConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Guid? dKey = value[0] as Guid?;
            IEnumerable<Device> Devices = value[1] as IEnumerable<Device>;
            IEnumerable<Channel> Channels = value[2] as IEnumerable<Channel>;

            if (dKey != null && Devices != null && Channels != null)
            {
                var device = Devices.FirstOrDefault(d => d.DeviceKey == dKey);
                // A non-null converter parameter skips the device's own name, so the first channel
                // containing the key supplies the label.
                if (parameter == null && device != null) return device.DeviceDisplayName;

                foreach (var c in Channels)
                {
                    device = c.Devices.FirstOrDefault(d => d.DeviceKey == dKey);
                    if (device != null)
                        return c.Name;
                }
                return "Unknown";
            }
            else
                return "Unknown";
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
