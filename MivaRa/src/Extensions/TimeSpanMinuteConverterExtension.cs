/*
 * Converts TimeSpan values to and from minutes held as doubles. Values written back are rounded to
 * the nearest multiple of Step. It acts as its own markup extension, so XAML can create it inline
 * with Step set.
 */
using System.Globalization;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Extensions
{
    public class TimeSpanMinuteConverterExtension : IValueConverter, IMarkupExtension<IValueConverter>
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a TimeSpan bound to a double target is converted, and anything else passes
            // through unchanged.
            if (value is TimeSpan timeSpan)
            {
                if (targetType == typeof(double))
                {
                    return timeSpan.TotalMinutes;
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double minutes)
            {
                if (targetType == typeof(TimeSpan))
                {
                    // Math.Round rounds halves to even. With Step 5, 7.4 minutes gives 1.48, which
                    // rounds to 1 for 5 minutes. 12.5 gives 2.5, which rounds to 2 for 10 minutes.
                    return TimeSpan.FromMinutes(System.Math.Round(minutes / Step) * Step);
                }
            }

            return value;
        }

        IValueConverter IMarkupExtension<IValueConverter>.ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public double Step { get; set; } = 1;
    }
}
