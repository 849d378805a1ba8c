/*
 * Xamarin.Forms view, tagged with SensorType 'H' and 'h', that loads its XAML layout on
 * construction.
 */
using MivaRa.Devices;
using Xamarin.Forms;

namespace MivaRa.Views
{
    [SensorType('H', 'h')]
    public partial class HeaterCell : ContentView
    {
        public HeaterCell()
        {
            InitializeComponent();
        }
    }
}
