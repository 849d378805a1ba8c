/*
 * Checks the scan list by driving the running app through the shared fixture and comparing each
 * row's text and bound device. Each test first goes to Home, then waits for devices to be listed
 * before reading anything. Three tests change the simulated Bluetooth by taking a device out of
 * range or replacing its advert. They undo that change in a finally block and then wait for the
 * list to show the device as usual again, because every test in the "App" collection shares the
 * same app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivaRa.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>The scan list: one cell per device type with its decoded advert data, a device lost after 30 s without adverts, and kept while its page shows (the RSSI order is StartTests').</summary>
    [Collection("App")]
    public sealed class ScanListTests
    {
        /// <summary>
        /// Shared across the "App" collection, so any state a test changes on it stays visible to
        /// the tests that run after it.
        /// </summary>
        readonly AppFixture _app;

        public ScanListTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void EachDeviceShowsInTheCellOfItsTypeWithItsAdvertData()
        {
            _app.GoHome();
            // Each entry gives a device name, the cell type its row must use, and a piece of text
            // the row must contain.
            var cells = new (string Device, Type Cell, string Shows)[]
            {
                ("gateway", typeof(GatewayCell), "Voltage  72 %  Voltage  3.900 V  Pressure  1013.2 hPa  GSM signal  65 %  Network  228/01"),
                ("internal", typeof(InternalSensorCell), "Battery  3.176 V  Humidity  60.0 %  Temperature  34.5 ℃  Frequency  250.0 Hz  Energy  1000"),
                ("scale", typeof(ExternalSensorCell), "Humidity  54.9 %  Temperature  18.5 ℃  Pressure  1013.2 hPa  Weight  42.50 kg"),
                ("counter", typeof(CounterCell), "Signal  50 %"),
                ("enviro", typeof(EnviroDeviceCell), "Battery  3.200 V  CO2  650 ppm  TVOC  120 ppb  CCS811 current  20 μA  CCS811 ADC  512"),
                ("heater", typeof(HeaterCell), "Set temperature  36.0 ℃  Hive temperature  35.2 ℃  Time elapsed  00:30:00"),
                ("rangetest", typeof(UnknownSensorCell), "Range tester"),
                ("unknown", typeof(UnknownSensorCell), "Unknown sensor (Zq)"),
            };
            // The range tester and the unknown sensor send no data of a kind the app decodes.
            _app.WaitUntil(() => cells.Take(6).All(c => _app.Device(c.Device)?.Data != null), "every device sent its advert data");

            // Each device is looked up by its bound context, so Single fails if a device has no
            // row or has two rows.
            foreach (var (device, cell, shows) in cells)
            {
                var row = _app.Rows.Single(r => r.Cell.BindingContext == _app.Device(device));
                Assert.IsType(cell, ((ViewCell)row.Cell).View);
                Assert.Contains(shows, row.Text);
                // "(!)" marks a state that is not OK, as the warnings test shows, so none of these
                // default adverts may carry one.
                Assert.DoesNotContain("(!)", row.Text);
            }
            // The gateway's states through EnumTranslator; it reports no warnings, so the row ends with its address.
            var gateway = _app.Rows.Single(r => r.Cell.BindingContext == _app.Device("gateway"));
            Assert.Contains("Modem  OK  SIM  OK  GSM  OK  TCP  OK", gateway.Text);
            Assert.EndsWith("Address  0100000000C0", gateway.Text);
        }

        [Fact]
        public void DeviceWithoutAdvertFor30SecondsIsLostAndComesBackWithTheNextOne()
        {
            _app.GoHome();
            var device = _app.Device("unknown");
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed");
            try
            {
                // Taking the device out of range stops its adverts, which starts the 30-second
                // count toward Lost.
                _app.Ble.SetInRange(device.BleDevice.Uuid, false);
                // The 45-second timeout leaves room beyond the 30-second threshold for the scan's
                // own timing.
                _app.WaitUntil(() => device.State == MivaRa.Devices.DeviceState.Lost, "the device is lost", TimeSpan.FromSeconds(45));
                // LastSeen reads exactly 30 at the moment the state turns Lost.
                Assert.Equal(30, device.LastSeen);
                Assert.DoesNotContain(_app.Rows, r => r.Cell.BindingContext == device);
            }
            finally
            {
                // This is in the finally block so that later tests still find the device in range,
                // even if an assert above fails.
                _app.Ble.SetInRange(device.BleDevice.Uuid, true);
            }
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed again");
            Assert.NotEqual(MivaRa.Devices.DeviceState.Lost, device.State);
        }

        [Fact]
        public void DeviceLostWhileItsPageShowsIsListedUntilBack()
        {
            _app.GoHome();
            var device = _app.Device("rangetest");
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed");
            try
            {
                // Out of range, its page cannot connect it, and without adverts it is lost.
                _app.Ble.SetInRange(device.BleDevice.Uuid, false);
                // Tapping the row opens the device's page, which keeps the device in the manager
                // while that page is shown.
                _app.Tap(_app.Rows.First(r => r.Cell.BindingContext == device).Number);
                _app.WaitUntil(() => device.State == MivaRa.Devices.DeviceState.Lost, "the device is lost", TimeSpan.FromSeconds(45));
                // The device is Lost but still held in the manager's device list, because its page
                // is open.
                Assert.Contains(device, _app.Run(() => MivaRa.Devices.DeviceManager.Instance.Devices.ToList()));

                // Back unfocuses it and the list drops it. The Shell catches what fails on the way
                // and only logs it as a warning, so the Forms log is read.
                var shellWarnings = new List<string>();
                // Keeps only messages logged under the "Shell" category, since that is where the
                // Shell logs failures it catches.
                var log = new DelegateLogListener((category, message) => { if (category == "Shell") shellWarnings.Add(message); });
                Log.Listeners.Add(log);
                try
                {
                    Assert.True(_app.Back());
                    _app.WaitUntil(() => _app.CurrentPage is ScanPage, "the scan list shows");
                }
                finally
                {
                    // Removed in finally so the listener does not keep collecting messages in
                    // later tests.
                    Log.Listeners.Remove(log);
                }
                Assert.Empty(shellWarnings);
                Assert.DoesNotContain(_app.Rows, r => r.Cell.BindingContext == device);
            }
            finally
            {
                _app.Ble.SetInRange(device.BleDevice.Uuid, true);
            }
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed again");
        }

        [Fact]
        public void GatewayCellShowsNoBatteryWithoutVoltageAndListsItsWarnings()
        {
            _app.GoHome();
            var gateway = _app.Device("gateway");
            // This local function looks the row up again on every call, so each read sees the
            // row's current text.
            string Row() => _app.Rows.Single(r => r.Cell.BindingContext == gateway).Text;
            try
            {
                // The gateway advertises no voltage (0 mV), SIM not inserted and a GPRS error.
                _app.Ble.SetAdvert(gateway.BleDevice.Uuid, "FF FF 2A 47 05 00 00 40 08 44 E4 04 00 B9");
                _app.WaitUntil(() => Row().Contains("Not inserted"), "the gateway shows its new advert");
                var text = Row();
                Assert.Contains("Voltage  -  Voltage  -  Pressure  1013.2 hPa", text);
                Assert.Contains("Modem  OK  SIM (!)  Not inserted (!)  GSM  OK  TCP (!)  GPRS error (!)", text);
                // The warnings row, after the address.
                var warnings = text.Substring(text.IndexOf("Address  0100000000C0  ", StringComparison.Ordinal) + 23).Split('\n');
                // Sorting with an ordinal comparison makes the check independent of the order the
                // warnings are shown in.
                Assert.Equal(new[] { "No connection to the server", "SIM card problem" }, warnings.OrderBy(w => w, StringComparer.Ordinal));
            }
            finally
            {
                _app.Ble.SetAdvert(gateway.BleDevice.Uuid, null);
            }
            _app.WaitUntil(() => Row().EndsWith("Address  0100000000C0"), "the gateway shows its own advert again");
        }
    }
}
