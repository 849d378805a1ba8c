using Xamarin.Forms;

namespace MivaRa.Views
{
    /// <summary>
    /// Base of the pages that show one device, bound as BindingContext; AppShell focuses the
    /// devices of the pages on the navigation stack.
    /// </summary>
    public class DevicePage : ContentPage
    {
    }
}
