using System;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// True for a count of 0, e.g. to keep the activity indicator running while no device is seen
    /// yet; anything that is not an int gives false.
    /// </summary>
    public class IsZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int count && count == 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
