using System.Globalization;
using System.Linq;
using System.Reflection;
using FormsPlatform;
using HiveBluetooth;
using MivaRa.Devices;
using MivaRa.Views;
using PhoneHost;
using Xamarin.Forms;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>The start: the shell, the culture, and the scan following the app's lifecycle and the phone's Bluetooth.</summary>
    [Collection("App")]
    public sealed class StartTests
    {
        readonly AppFixture _app;

        public StartTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void StartShowsTheShellScansAndFollowsSleepAndResume()
        {
            _app.GoHome();

            // new App(): the shell with its four menu items, on Home, in the phone's culture.
            var titles = _app.Run(() => ((Shell)_app.App.MainPage).Items.Select(i => i.Title).ToArray());
            Assert.IsType<AppShell>(_app.App.MainPage);
            Assert.Equal(new[] { "Home", "Settings", "Admin login", "About" }, titles);
            Assert.IsType<ScanPage>(_app.CurrentPage);
            var culture = DependencyService.Get<IOsCulture>().GetCultureName();
            Assert.Equal(culture, CultureInfo.DefaultThreadCurrentCulture?.Name);
            Assert.Equal(culture, CultureInfo.DefaultThreadCurrentUICulture?.Name);

            // Turned to landscape, the shell locks its menu open; upright again, the menu slides in.
            Platform.Rotate();
            Assert.StartsWith("menu (locked open): ", _app.Screen);
            Platform.Rotate();
            Assert.StartsWith("menu: ", _app.Screen);

            // SendStart: the scan runs and the nine devices of the file show, strongest first.
            _app.WaitUntil(() => DeviceManager.Instance.DisplayedDevices.Count() == 9, "the nine devices show");
            // New devices are read once they are Ready, which pauses the scan for a moment.
            _app.WaitUntil(() => _app.IsScanning, "the scan runs");
            var rssis = _app.Run(() => DeviceManager.Instance.DisplayedDevices.Select(d => d.Rssi).ToArray());
            Assert.Equal(new[] { -45, -50, -55, -60, -65, -70, -75, -80, -85 }, rssis);
            var rows = _app.Rows;
            Assert.Equal(9, rows.Count);
            Assert.Equal(new[] { "gateway", "internal", "scale", "counter", "enviro", "heater", "rangetest", "unknown", "heater-v1" }.Select(n => _app.Device(n)),
                rows.Select(r => r.Cell.BindingContext));

            // Sleep stops the scan, resume starts it again.
            Phone.Sleep();
            Assert.False(_app.IsScanning);
            Phone.Resume();
            _app.WaitUntil(() => _app.IsScanning, "the scan runs again");
        }

        [Fact]
        public void BluetoothOffStopsTheScanAndThePromptSwitchesItOnOnlyWhenAllowed()
        {
            _app.GoHome();
            _app.WaitUntil(() => _app.IsScanning, "the scan runs");

            try
            {
                // Off: the scan stops and the app asks to switch Bluetooth on, once while it asks.
                _app.Ble.State = BleAdapterState.Off;
                _app.WaitForAlert("Bluetooth");
                Assert.False(_app.IsScanning);
                Phone.Sleep();
                Phone.Resume();
                Assert.Single(_app.Alerts);

                // Denied, it stays off and nothing scans, until the user switches it on.
                _app.Answer("Deny", "Bluetooth");
                Assert.False(_app.IsScanning);
                Assert.Equal(BleAdapterState.Off, _app.Ble.State);
                _app.Ble.State = BleAdapterState.On;
                _app.WaitUntil(() => _app.IsScanning, "the scan runs once Bluetooth is on");

                // Allowed, the prompt switches it on. The app asks again only once the denied prompt's
                // task has ended (it clears its flag off the main loop, read here by reflection).
                var asking = typeof(DeviceManager).GetField("bluetoothAlert", BindingFlags.Instance | BindingFlags.NonPublic);
                _app.WaitUntil(() => !(bool)asking.GetValue(DeviceManager.Instance), "the denied prompt has ended");
                _app.Ble.State = BleAdapterState.Off;
                _app.Answer("Allow", "Bluetooth");
                _app.WaitUntil(() => _app.IsScanning, "the scan runs after Allow");
            }
            finally
            {
                // Bluetooth on for the tests after this one, whatever happened here.
                _app.Ble.State = BleAdapterState.On;
            }
        }
    }
}
