/*
 * A routing effect that Xamarin.Forms maps by its ID string to a platform implementation.
 */
using Xamarin.Forms;

namespace MivaRa.Effects
{
    public class NoBorder : RoutingEffect
    {
        public NoBorder() : base("com.selberen.NoBorder")
        {
        }
    }
}
