using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Extensions
{
    /// <summary>
    /// Gives the Null text for a null value and the NotNull text for any other, e.g. a placeholder
    /// that tells a value is still being read.
    /// </summary>
    public class NullConverterExtension : IValueConverter, IMarkupExtension<IValueConverter>
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? Null : NotNull;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        IValueConverter IMarkupExtension<IValueConverter>.ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public string NotNull { get; set; }

        public string Null { get; set; }
    }
}
