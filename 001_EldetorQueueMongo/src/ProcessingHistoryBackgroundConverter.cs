/*
 * Reports whether an integer value is odd, and hands out one shared converter instance when used
 * as a XAML markup extension.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Eldetor.Queue.Mongo
{
    public class ProcessingHistoryBackgroundConverter : MarkupExtension, IValueConverter
    {
        private static ProcessingHistoryBackgroundConverter _converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _converter ?? (_converter = new ProcessingHistoryBackgroundConverter());
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                // C# remainder keeps the sign, so -1 % 2 is -1; negative odd values give false, as
                // do inputs that are not int.
                return ((int)value) % 2 == 1;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
