using MivaRa.Extensions;
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A table row showing the state of the device bound to the page.
    /// </summary>
    public class StateCell : DisplayCell
    {
        public StateCell()
        {
            Label = "lblState".Translate();
            this.SetBinding(TextProperty, nameof(Devices.Device.StateDisplay));
        }
    }
}
