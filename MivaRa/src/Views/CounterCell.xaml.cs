/*
 * Xamarin.Forms view built from its XAML markup, tagged with a SensorType attribute.
 */
using MivaRa.Controls;
using MivaRa.Devices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
  [SensorType('H', 'c')]
  public partial class CounterCell : ContentView
	{
		public CounterCell()
		{
			// Loads the XAML-defined content; without it the view stays empty.
			InitializeComponent ();
		}
	}
}
