using System;
using System.Globalization;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Shows a number as text and parses the text back into the bound property's own type, so an
    /// entry can edit an int, a double or a decimal alike.
    /// </summary>
    public class NumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? null : System.Convert.ToString(value, culture);
        }

        /// <summary>
        /// Text that is no number of the property's type, e.g. "abc" or "1.5" for an int, leaves the
        /// property unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            try
            {
                return System.Convert.ChangeType(value, type, culture);
            }
            catch (Exception)
            {
                return Binding.DoNothing;
            }
        }
    }
}
