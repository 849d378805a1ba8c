using System;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Colours the seconds since the last advertisement: green while fresh, orange from 10 s and red
    /// from 20 s, as the device goes Lost at 30 s.
    /// </summary>
    public class LastSeenColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var seconds = value is int s ? s : 0;
            if (seconds < 10)
                return Color.Green;
            return seconds < 20 ? Color.Orange : Color.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
