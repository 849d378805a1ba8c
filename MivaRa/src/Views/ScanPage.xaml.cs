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
			var l = (ListView)sender;
			var item = l.SelectedItem;
			// Clear the selection after reading it, so the row does not stay highlighted and can
			// be tapped again.
			l.SelectedItem = null;

			Page p = null;
			if (item is GatewayDevice d) {
				p = new GatewayDevicePage();
			}
			else if (item is SensorDevice s) {
				// When this yields null, no page opens.
				p = s.Type.CreatePage();
			}
			else {
				p = new UnknownSensorDevicePage();
			}

			if (p != null) {
				p.BindingContext = item;
				hint.Abort();
				Navigation.PushAsync(p);
			}
			else {
				hint.Activity();
			}
		}

		void ListView_Scrolled(object sender, ScrolledEventArgs e)
		{
			hint.Activity();
		}
	}
}
