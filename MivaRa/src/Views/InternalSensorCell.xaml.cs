/*
 * Defines a content view with a compiled XAML layout, tagged with SensorType 'H', 'i'.
 */
using MivaRa.Devices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
	[SensorType('H', 'i')]
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InternalSensorCell : ContentView
	{
		public InternalSensorCell()
		{
			// Loads the paired XAML layout into this view.
			InitializeComponent();
		}
	}
}
