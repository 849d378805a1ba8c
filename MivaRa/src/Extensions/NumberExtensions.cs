/*
 * Clamps comparable values and maps a reading within a min–max range to a whole percentage from 0
 * to 100.
 */
namespace MivaRa.Extensions
{
    public static class NumberExtensions
    {
        public static T Clamp<T>(this T value, T min, T max) where T : System.IComparable
        {
            if (value.CompareTo(min) < 0) return min;
            return value.CompareTo(max) > 0 ? max : value;
        }

        public static int? ToPercentage<T>(this T? value, double min, double max) where T : struct, System.IComparable, System.IConvertible
        {
            // A null reading yields null, so cells show their TargetNullValue rather than 0 %.
            return value == null ? (int?)null : ToPercentage(value.Value, min, max);
        }
        public static int ToPercentage<T>(this T value, double min, double max) where T : struct, System.IComparable, System.IConvertible
        {
            // The cast truncates toward zero before clamping. For 3.7 in 3.0–4.2, 0.7 * 100 / 1.2
            // = 58.3, giving 58. Readings below min give 0 and readings above max give 100.
            return Clamp((int)((value.ToDouble(null) - min) * 100 / (max - min)), 0, 100);
        }
    }
}
