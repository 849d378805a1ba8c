using System;
using System.Linq;
using MivaRa.Devices;
using MivaRa.Views;
using Xamarin.Forms;
using Xunit;
using Device = MivaRa.Devices.Device;
using EntryCell = MivaRa.Controls.EntryCell;

namespace MivaRa.Tests
{
    /// <summary>
    /// A device page opens by a tap, connects while shown (again after its link
    /// drops) and disconnects on back; the gateway's and the enviro sensor's settings and the
    /// scale calibration reach the device as configuration writes. The app's gateway and enviro
    /// objects keep the values written here until their next connection reads the device's own
    /// configuration again.
    /// </summary>
    [Collection("App")]
    public sealed class DevicePageTests
    {
        /// <summary>The configuration characteristic of version 1 (keyed by one legacy id byte).</summary>
        static readonly Guid ConfigV1 = Guid.Parse("cb7ca5da-7182-4079-a80c-4a1d479b95a9");

        readonly AppFixture _app;

        public DevicePageTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void TapOpensThePageOfTheTypeWhichConnectsInterrogatesAndDisconnectsOnBack()
        {
            var pages = new (string Device, Type Page)[]
            {
                ("gateway", typeof(GatewayDevicePage)), ("internal", typeof(InternalSensorDevicePage)),
                ("scale", typeof(ExternalSensorDevicePage)), ("counter", typeof(CounterDevicePage)),
                ("enviro", typeof(EnviroDevicePage)), ("heater", typeof(HeaterDevicePage)),
                ("rangetest", typeof(RangeTestDevicePage)),
            };
            foreach (var (name, page) in pages)
            {
                var device = _app.Open(name);
                Assert.IsType(page, _app.CurrentPage);
                Assert.Same(device, _app.Run(() => _app.CurrentPage.BindingContext));
                if (name == "gateway")
                {
                    // Interrogated: version and product read, the configuration (v1) read and shown.
                    _app.WaitUntil(() => device.Configurable, "the gateway's configuration is read");
                    Assert.Equal(new Version(3, 1, 0, 0), device.Version);
                    Assert.Equal(Guid.Parse("93664fe8-cfd1-4df8-b7db-81699fc17262"), device.Product);
                    Assert.Equal(1, device.ConfigVersion);
                    Assert.Equal("State:  Connected", _app.Row("State").Text);
                    Assert.Equal("Firmware  3.1.0.0", _app.Row("Firmware").Text);
                    Assert.Equal("APN name: internet.example", _app.Row("APN name").Text);
                }
                Assert.True(_app.Back());
                _app.WaitUntil(() => device.State == DeviceState.Disconnected, $"{name} disconnects");
            }

            // A sensor of a type without a page opens none.
            _app.GoHome();
            _app.Tap(_app.Rows.Single(r => r.Cell.BindingContext == _app.Device("unknown")).Number);
            Assert.IsType<ScanPage>(_app.CurrentPage);
            Assert.False(_app.Device("unknown").Focused);
        }

        [Fact]
        public void ALinkDroppedAlsoDuringASettingWriteIsConnectedAgainOnceTheDeviceIsBackInRange()
        {
            var gateway = _app.Open("gateway");
            foreach (var enter in new Action[] { () => { }, () => _app.Enter("APN name", "web.example") })
            {
                _app.WaitUntil(() => gateway.Configurable && gateway.State == DeviceState.Connected, "the gateway can be configured");
                try
                {
                    // Out of range the link drops (the second time as an entry's write goes out): the
                    // page connects the gateway again, which fails until it is back.
                    _app.Run(() =>
                    {
                        _app.Ble.SetInRange(gateway.BleDevice.Uuid, false);
                        enter();
                    });
                    _app.WaitUntil(() => gateway.State == DeviceState.Failed, "the gateway cannot be connected");
                }
                finally
                {
                    _app.Ble.SetInRange(gateway.BleDevice.Uuid, true);
                }
            }
            _app.WaitUntil(() => gateway.State == DeviceState.Connected, "the gateway is connected again");
            _app.GoHome();
        }

        [Fact]
        public void GatewayApnAndSimPinEntriesWriteTheirLegacyKeys()
        {
            var gateway = _app.Open("gateway");
            var before = ConfigWrites("gateway").Length;

            // Typing and leaving the entry without completing it changes nothing.
            _app.WaitUntil(() => gateway.Configurable, "the gateway can be configured");
            var user = (Entry)_app.Find<EntryCell>().Single(c => c.Label == "APN user").Content;
            _app.Run(() =>
            {
                user.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                user.Text = "nobody";
                user.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            });
            Assert.Equal("APN user: bee", _app.Row("APN user").Text);

            EnterWhenConfigurable(gateway, "APN name", "web.example");
            EnterWhenConfigurable(gateway, "SIM PIN", "4321");
            _app.WaitUntil(() => ConfigWrites("gateway").Length == before + 2, "the two settings are written");

            Assert.Equal(new[] { "61" + Hex("web.example"), "50" + Hex("4321") }, ConfigWrites("gateway").Skip(before));
            Assert.Equal("SIM PIN: ****", _app.Row("SIM PIN").Text);
            _app.GoHome();
        }

        [Fact]
        public void EnviroIntervalTakesOnlyANumberOfItsTypeAndWritesIt()
        {
            var enviro = _app.Open("enviro");
            _app.WaitUntil(() => enviro.Configurable, "the enviro sensor's configuration is read");
            var before = ConfigWrites("enviro").Length;

            // 1.5 is no int: the interval keeps the 300 s the device reported, and nothing is written.
            _app.Enter("CO2 interval", "1.5");
            Assert.Equal(300, _app.Run(() => ((EnviroDevice)enviro).Co2Interval));
            Assert.Equal(before, ConfigWrites("enviro").Length);
            EnterWhenConfigurable(enviro, "CO2 interval", "600");
            _app.WaitUntil(() => ConfigWrites("enviro").Length == before + 1, "the interval is written");

            Assert.Equal("6F58020000", ConfigWrites("enviro").Last());
            _app.GoHome();
        }

        [Fact]
        public void ScaleCalibrationConfirmsThenSetsZeroAndTheCalibrationWeight()
        {
            var scale = _app.Open("scale");
            _app.WaitUntil(() => scale.Configurable, "the scale can be configured");
            var before = ConfigWrites("scale").Length;
            try
            {
                // Cancelled, the calibration buttons stay locked; confirmed, they unlock.
                _app.Press("Calibrate");
                _app.Answer("Cancel", "Calibration");
                Assert.False(_app.Run(() => _app.Button("Set zero").IsEnabled || _app.Button("Set weight").IsEnabled));
                _app.Press("Calibrate");
                _app.Answer("Continue", "Calibration");
                Assert.True(_app.Run(() => _app.Button("Set zero").IsEnabled && _app.Button("Set weight").IsEnabled));

                _app.Press("Set zero");
                _app.WaitUntil(() => scale.Configurable, "the zero is written");
                // The calibration weight takes numbers only, as the decimal it is.
                _app.Enter("Calibration weight", "abc");
                Assert.Equal("Calibration weight: 5 kg", _app.Row("Calibration weight").Text);
                _app.Enter("Calibration weight", "3");
                Assert.Equal("Calibration weight: 3 kg", _app.Row("Calibration weight").Text);
                _app.Press("Set weight");
                _app.WaitUntil(() => ConfigWrites("scale").Length == before + 2, "zero and weight are written");

                // Set zero: key 0x20 alone; set weight: key 0x21 and 3000 g little-endian.
                Assert.Equal(new[] { "20", "21B80B" }, ConfigWrites("scale").Skip(before));
            }
            finally
            {
                _app.Run(() => Application.Current.Properties.Remove("CalibrationWeight"));
                _app.GoHome();
            }
        }

        /// <summary>A setting write takes the device out of Connected for a moment (and locks the entries).</summary>
        void EnterWhenConfigurable(Device device, string label, string value)
        {
            _app.WaitUntil(() => device.Configurable && device.State == DeviceState.Connected, $"{label} can be entered");
            _app.Enter(label, value);
        }

        string[] ConfigWrites(string device) => _app.Writes(device).Where(w => w.Characteristic == ConfigV1).Select(w => Convert.ToHexString(w.Data)).ToArray();

        static string Hex(string text) => Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(text));
    }
}
