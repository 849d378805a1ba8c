/*
 * Code-behind for a page whose binding context is expected to be a HiveExternalSensorDevice, used
 * to calibrate that device. The calibration handler turns on both the zero and weight buttons only
 * after the user confirms an alert. Each button then awaits its device call while that button is
 * disabled, and reports any exception to App Center and in an error alert.
 */
using MivaRa.Devices;
using MivaRa.Extensions;
using Microsoft.AppCenter.Crashes;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
    [SensorType('H', 'e')]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExternalSensorDevicePage : DevicePage
    {
        public ExternalSensorDevicePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prompts only while btnSetZero is disabled; once the buttons are on, further taps do
        /// nothing.
        /// </summary>
        private async void EnableCalibration(object sender, EventArgs e)
        {
            if (!btnSetZero.IsEnabled)
                if (await DisplayAlert("hdrCalibration".Translate(), "msgCalibration".Translate(), "btnContinue".Translate(), "btnCancel".Translate()))
                    btnSetZero.IsEnabled = btnSetWeight.IsEnabled = true;
        }


        private async void SetZero(object sender, EventArgs e)
        {
            // If the binding context is not a HiveExternalSensorDevice, dev is null and the tap is
            // ignored.
            var dev = BindingContext as HiveExternalSensorDevice;

            if (dev != null)
            {
                // Disabling the button for the call's duration stops a second tap from starting an
                // overlapping zero request.
                btnSetZero.IsEnabled = false;
                try
                {
                    await dev.SetZeroAsync();
                }
                catch (Exception exc)
                {
                    Crashes.TrackError(exc);
                    await DisplayAlert("hdrError".Translate(), exc.Message, "btnOk".Translate());
                }
                finally
                {
                    // Runs after success or failure, so the button is always usable again
                    // afterwards.
                    btnSetZero.IsEnabled = true;
                }
            }
        }

        private async void SetWeight(object sender, EventArgs e)
        {
            HiveExternalSensorDevice dev = BindingContext as HiveExternalSensorDevice;

            if (dev != null)
            {
                // Same disable, call and report pattern as SetZero, applied to the weight step.
                btnSetWeight.IsEnabled = false;
                try
                {
                    await dev.SetWeightAsync();
                }
                catch (Exception exc)
                {
                    Crashes.TrackError(exc);
                    await DisplayAlert("hdrError".Translate(), exc.Message, "btnOk".Translate());
                }
                finally
                {
                    btnSetWeight.IsEnabled = true;
                }
            }
        }
    }
}
