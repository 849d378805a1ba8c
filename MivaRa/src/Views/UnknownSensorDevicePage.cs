using Xamarin.Forms;

namespace MivaRa.Views
{
    /// <summary>
    /// Opened for a device of no known kind: shows the same as its row in the list.
    /// </summary>
    public class UnknownSensorDevicePage : ContentPage
    {
        public UnknownSensorDevicePage()
        {
            Content = new UnknownSensorCell();
        }
    }
}
