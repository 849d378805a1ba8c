using Xamarin.Forms;
using MivaRa.Devices;
using MivaRa.Views;

namespace MivaRa.Controls
{
    /// <summary>
    /// Shows a label and a text (the hive a sensor is assigned to). A tap starts the wizard that
    /// assigns the page's sensor, the BindingContext, to a hive.
    /// </summary>
    public class SensorHiveCell : DisplayCell
    {
        protected override async void OnTapped()
        {
            base.OnTapped();

            if (BindingContext is SensorDevice device)
                await new AssignSensorToHivePage().InitializeWizardAsync(device);
        }
    }
}
