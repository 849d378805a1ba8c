using System;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Formats a date with the format passed as parameter, or the culture's general format.
    /// </summary>
    public class DateFormatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime date ? date.ToString(parameter as string, culture) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
