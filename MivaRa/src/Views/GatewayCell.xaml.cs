/*
 * Code-behind for a reusable view whose content is defined in XAML.
 */
using Xamarin.Forms;

namespace MivaRa.Views
{
	public partial class GatewayCell : ContentView
	{
		public GatewayCell()
		{
			// Loads the XAML layout; named elements exist only after this call.
			InitializeComponent();		    
		}
    }
}
