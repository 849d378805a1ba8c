using System;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Gives the grid row passed as parameter when the value is true, else row 0, so a label that
    /// is empty while false adds no row of its own.
    /// </summary>
    public class BoolToRowNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture) : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
