/*
 * Xamarin.Forms view tagged with a sensor type, built from its XAML markup.
 */
using MivaRa.Extensions;

namespace MivaRa.Views
{
	[Devices.SensorType('H', 'e')]
	public partial class ExternalSensorCell : Xamarin.Forms.ContentView
	{
		public ExternalSensorCell()
		{
			// Builds the child views declared in the XAML.
			this.InitializeComponent();
		}
	}
}
