/*
 * Code-behind for a compiled-XAML page derived from DevicePage, tagged with a SensorType
 * attribute.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MivaRa.Devices;

namespace MivaRa.Views
{
    [MivaRa.Devices.SensorType('H', 'i')]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InternalSensorDevicePage : DevicePage
    {
        public InternalSensorDevicePage()
        {
            // Builds the XAML-declared layout; named elements stay unset until this call returns.
            this.InitializeComponent();
        }
    }
}
