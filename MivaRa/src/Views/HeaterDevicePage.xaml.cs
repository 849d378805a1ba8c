/*
 * Handles the heater page's start and stop actions: starting opens a start page that shares this
 * page's binding context, but only when the bound heater reports valid firmware, and stopping
 * replaces the heater's regulator cycle with a new default one.
 */
using System;
using System.Xml.Serialization;
using System.Timers;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using HiveBluetooth;
using MivaRa.Devices;
using MivaRa.Extensions;
using HivePlots;

namespace MivaRa.Views
{
    [SensorType('H', 'h')]
    public partial class HeaterDevicePage : DevicePage
    {
        public HeaterDevicePage()
        {
            InitializeComponent();
        }

        private void StartCycle(Object sender, EventArgs e)
        {
            var device = this.BindingContext as HiveHeaterDevice;
            // Comparing with true sends a null or non-heater binding context to the warning alert
            // as well.
            if (device?.IsFirmwareVersionValid == true)
            {
                this.Navigation.PushAsync(new HeaterStartPage { BindingContext = this.BindingContext });
            }
            else
            {
                this.DisplayAlert("hdrWarning".Translate(), "msgUpdateHeaterBeforeUsingIt".Translate(), "btnOk".Translate());
            }
        }

        private void StopCycle(Object sender, EventArgs e)
        {
            var device = this.BindingContext as HiveHeaterDevice;
            if (device != null)
            {
                // Stopping is expressed by assigning a fresh default CycleDef; a binding context
                // that is not a heater is ignored.
                device.RegulatorCycle = new HiveHeaterDevice.CycleDef();
            }
        }
    }
}
