/*
 * Code-behind for a Xamarin.Forms view whose layout is declared in XAML.
 */
namespace MivaRa.Views
{
	public partial class UnknownSensorCell : global::Xamarin.Forms.ContentView
	{
		public UnknownSensorCell () 
		{
			// Builds the XAML-declared children, which exist only after this call.
			InitializeComponent();
		}
	}
}
