/*
 * Xamarin.Forms page whose content is built entirely from its XAML.
 */
using Xamarin.Forms;

namespace MivaRa.Views
{
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            // Loads the XAML layout; named elements exist only after this.
            InitializeComponent();
        }
    }
}
