/*
 * A routing effect resolved by its ID string to a platform implementation registered under that
 * ID.
 */
using Xamarin.Forms;

namespace MivaRa.Effects
{
    public class LabelSizeFontToFit : RoutingEffect
    {
        public LabelSizeFontToFit() : base("com.selberen.LabelSizeFontToFit")
        {
        }
    }
}
