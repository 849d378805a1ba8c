/*
 * XAML-compiled DevicePage subclass tagged with a SensorType attribute, adding no behavior itself.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
	[Devices.SensorType('H', 'c')]
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CounterDevicePage : DevicePage
	{
		public CounterDevicePage()
		{
			// Builds the controls declared in this page's XAML.
			InitializeComponent();
		}
	}
}
