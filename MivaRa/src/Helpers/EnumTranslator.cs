using System;
using System.Globalization;
using MivaRa.Extensions;
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    /// <summary>
    /// Translates an enum value under the key "type name_value name", e.g. "DeviceState_Ready" or
    /// "SimStatus_BadPin" (nested enums use their own short name).
    /// </summary>
    public class EnumTranslator : IValueConverter
    {
        public static string Translate(Enum value)
        {
            return TranslateExtension.Translate($"{value.GetType().Name}_{value}");
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Enum e ? Translate(e) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
