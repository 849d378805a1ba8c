using System;
using System.Linq;
using MivaRa.Controls;
using MivaRa.Devices.Data;
using MivaRa.Views;
using Xamarin.Forms;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>Job 2, the scan list: one cell per device type with its decoded advert data, a device lost after 30 s without adverts (the RSSI order is StartTests').</summary>
    [Collection("App")]
    public sealed class ScanListTests
    {
        readonly AppFixture _app;

        public ScanListTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void EachDeviceShowsInTheCellOfItsTypeWithItsAdvertData()
        {
            _app.GoHome();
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

            foreach (var (device, cell, shows) in cells)
            {
                var row = _app.Rows.Single(r => r.Cell.BindingContext == _app.Device(device));
                Assert.IsType(cell, ((ViewCell)row.Cell).View);
                Assert.Contains(shows, row.Text);
                Assert.DoesNotContain("(!)", row.Text);
            }
            // The gateway's states through EnumTranslator; it reports no warnings, so no warnings row.
            var gateway = _app.Rows.Single(r => r.Cell.BindingContext == _app.Device("gateway"));
            Assert.Contains("Modem  OK  SIM  OK  GSM  OK  TCP  OK", gateway.Text);
            var warnings = _app.Run(() => WarningsLabel(((ViewCell)gateway.Cell).View));
            Assert.Equal(0, _app.Run(() => Grid.GetRow(warnings)));
            Assert.True(string.IsNullOrEmpty(_app.Run(() => warnings.Text)));
        }

        [Fact]
        public void DeviceWithoutAdvertFor30SecondsIsLostAndComesBackWithTheNextOne()
        {
            _app.GoHome();
            var device = _app.Device("unknown");
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed");
            try
            {
                _app.Ble.SetInRange(device.BleDevice.Uuid, false);
                _app.WaitUntil(() => device.State == MivaRa.Devices.DeviceState.Lost, "the device is lost", TimeSpan.FromSeconds(45));
                Assert.Equal(30, device.LastSeen);
                Assert.DoesNotContain(_app.Rows, r => r.Cell.BindingContext == device);
            }
            finally
            {
                _app.Ble.SetInRange(device.BleDevice.Uuid, true);
            }
            _app.WaitUntil(() => _app.Rows.Any(r => r.Cell.BindingContext == device), "the device is listed again");
            Assert.NotEqual(MivaRa.Devices.DeviceState.Lost, device.State);
        }

        [Fact]
        public void GatewayCellShowsNoBatteryWithoutVoltageAndListsItsWarnings()
        {
            // The gateway's advert payload with no voltage (0 mV), SIM not inserted and a GPRS error.
            var data = SensorData.Create<GatewayData>(new byte[] { 0x00, 0x40, 0x08, 0x44, 0xE4, 0x04, 0x00, 0xB9 });
            var (text, row, warnings) = _app.Run(() =>
            {
                var cell = new GatewayCell { BindingContext = new { Data = data } };
                var label = WarningsLabel(cell);
                var grid = (Grid)label.Parent;
                var shown = string.Join("  ", grid.Children.OfType<AutoLabel>().Select(l => l.Text + (l.Warning ? " (!)" : "")).Where(t => !string.IsNullOrEmpty(t)));
                return (shown, Grid.GetRow(label), label.Text);
            });

            Assert.Contains("Voltage  -  Voltage  -  Pressure  1013.2 hPa", text);
            Assert.Contains("Modem  OK  SIM (!)  Not inserted (!)  GSM  OK  TCP (!)  GPRS error (!)", text);
            Assert.Equal(10, row);
            Assert.Equal(new[] { "No connection to the server", "SIM card problem" }, warnings.Split('\n').OrderBy(w => w, StringComparer.Ordinal));
        }

        /// <summary>The cell's last row: the red label listing the warnings.</summary>
        static Label WarningsLabel(View cell) => ((Grid)((StackLayout)((ContentView)cell).Content).Children[0]).Children.OfType<Label>().Single(l => !(l is AutoLabel));
    }
}
