using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Joins a list of texts, such as the warnings of a reading, one a line.
    /// </summary>
    public class ListToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IEnumerable<string> lines ? string.Join("\n", lines) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
