/*
 * Opens a detail page for a tapped list item, chosen by whether it is a gateway, a sensor or
 * something else, and reports taps and scrolls to the hint element.
 */
using System;

using Xamarin.Forms;

using MivaRa.Devices;


namespace MivaRa.Views
{
	public partial class ScanPage : ContentPage
	{
		public ScanPage ()
		{
			InitializeComponent ();
		}

		void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			var listView = (ListView)sender;
			var item = listView.SelectedItem;
			// Clearing the selection removes the row highlight.
			listView.SelectedItem = null;

			Page page = null;
			if (item is GatewayDevice) {
				page = new GatewayDevicePage();
			}
			else if (item is SensorDevice sensor) {
				// A sensor's type builds its page and may return null.
				page = sensor.Type.CreatePage();
			}
			else {
				page = new UnknownSensorDevicePage();
			}

			if (page != null) {
				page.BindingContext = item;
				hint.Abort();
				Navigation.PushAsync(page);
			}
			else {
				// Only a null page from the sensor type reaches here.
				hint.Activity();
			}
		}

		void ListView_Scrolled(object sender, ScrolledEventArgs e)
		{
			hint.Activity();
		}
	}
}
