/*
 * These tests check the heater's scan-list cell, its device page and its start page by reading row
 * texts and the writes the fixture records on the second configuration characteristic, compared as
 * hex. Every test first calls WaitForDevice until the heater is listed, then Open taps its row and
 * waits for a connected, configurable HeaterDevicePage before pressing anything. The start test
 * changes the app-wide heater cycle settings and restores them in finally. Each test returns to
 * the scan page at the end, so the next one starts there.
 */
using System.Linq;
using MivaRa.Devices;
using MivaRa.Views;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>
    /// The heater (status, start cycle with its firmware check, stop cycle, plots) and its
    /// parameters (config v2), through the scan list, HeaterDevicePage and HeaterStartPage.
    /// </summary>
    [Collection("App")]
    public sealed class HeaterTests
    {
        // The heater's second configuration characteristic and its key regulator.cycle (FNV-1a, little-endian).
        static readonly System.Guid ChConfig2 = System.Guid.Parse("e11b41bc-6a89-4cf2-828b-9e88b33994c1");
        /// <summary>
        /// Hex of the four key bytes that begin every cycle write; a stop writes only these.
        /// </summary>
        const string CycleKey = "DCBAE3C6";

        readonly AppFixture _app;

        public HeaterTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void CellAndPageShowTheStreamedStatusAndPlots()
        {
            _app.GoHome();
            var heater = WaitForDevice("heater");

            // The scan list's cell decodes the advert: set point, hive temperature, elapsed and remaining time.
            var cell = _app.Rows.Single(r => r.Cell.BindingContext == heater).Text;
            Assert.Contains("Set temperature  36.0 ℃  Hive temperature  35.2 ℃  Time elapsed  00:30:00  Time remaining  01:30:00", cell);

            // The page shows the stream's last record and plots it (output in percent).
            Open(heater);
            // The row may not exist until the stream arrives: ?. yields null, and == true turns
            // that into false so the wait keeps polling.
            _app.WaitUntil(() => _app.Row("Heater absolute temperature")?.Text.EndsWith("61.2 ℃") == true, "the streamed status shows");
            Assert.EndsWith("36.0 ℃", _app.Row("Set temperature").Text);
            Assert.EndsWith("35.2 ℃", _app.Row("Hive temperature").Text);
            Assert.EndsWith("00:30:00", _app.Row("Time elapsed").Text);
            Assert.EndsWith("01:30:00", _app.Row("Time remaining").Text);
            Assert.Equal("Regulator:  P:  1.2  I:  34.5  D:  -0.7  55.3 ℃", _app.Row("Regulator:").Text);
            Assert.EndsWith("60.1 ℃", _app.Row("Heater temperature").Text);
            var plots = _app.Rows.Select(r => r.Text).Where(t => t.StartsWith("(plot:")).ToList();
            Assert.Equal(2, plots.Count);
            // The plot rows end with their series' newest values, matching the rows above: 60.1
            // heater and 61.2 absolute temperature in the first, 35.2 hive, 36 set point and 55.3
            // regulator in the second.
            Assert.EndsWith("last 60.1 / 61.2 / 57)", plots[0]);
            Assert.EndsWith("last 35.2 / 36 / 55.3)", plots[1]);

            _app.GoHome();
        }

        [Fact]
        public void StartWritesTheCycleOverTheSecondConfigurationAndRemembersItStopWritesNoCycle()
        {
            var settings = Settings.Instance;
            // Settings.Instance is app-wide, so the start page's stored values would leak into
            // later tests without this save and the restore below.
            var (temperature, minutes) = (settings.LastHeaterCycleTemperature, settings.LastHeaterCycleDurationMinutes);
            try
            {
                _app.GoHome();
                var heater = WaitForDevice("heater");
                var sensor = (SensorDevice)WaitForDevice("internal");
                Open(heater);
                // Both buttons share one row, so its text shows which one is enabled: Stop stays
                // disabled while no cycle runs.
                Assert.Contains("[Stop cycle] (disabled)", _app.Row("[Start cycle]").Text);

                // The start page: pick the internal sensor, type the set point, slide the duration (snapped to 15 min).
                _app.Press("Start cycle");
                _app.WaitUntil(() => _app.CurrentPage is HeaterStartPage, "the start page shows");
                // The start page's button stays disabled until a sensor and a set point are given.
                Assert.Equal("[Start cycle] (disabled)", _app.Row("[Start cycle]").Text);
                _app.Tap(_app.Rows.Single(r => r.Cell.BindingContext == sensor).Number);
                _app.Enter("Tset", "37");
                _app.Slide(97);
                Assert.StartsWith("Duration:  1:30 h", _app.Row("Duration").Text);

                var before = _app.Writes("heater").Count;
                _app.Press("Start cycle");
                _app.WaitUntil(() => _app.CurrentPage is HeaterDevicePage, "the heater page shows again");

                // regulator.cycle: sensor address, 37 ℃, tolerance 1 ℃ (settings), 5400 s, over chConfig2.
                var write = _app.WaitForWrites("heater", before + 1).Last();
                Assert.Equal(ChConfig2, write.Characteristic);
                // After the key come the sensor's address bytes, 37 as a little-endian float
                // (0x42140000 gives 00001442), a 1.0 tolerance (0000803F) and 5400 s as
                // little-endian int (0x1518 gives 18150000), i.e. 90 minutes.
                Assert.Equal(CycleKey + "0200000000C0" + "00001442" + "0000803F" + "18150000", Hex(write.Data));
                Assert.Equal(37.0, settings.LastHeaterCycleTemperature);
                Assert.Equal(90, settings.LastHeaterCycleDurationMinutes);
                // Waited for, since the page shows the sensor only after the heater reports the
                // running cycle.
                _app.WaitUntil(() => _app.Row("Hive sensor")?.Text == "Hive sensor:  " + sensor.Title, "the cycle's sensor shows");
                Assert.Equal("[Start cycle] (disabled)  [Stop cycle]", _app.Row("[Start cycle]").Text);

                // Stop writes the empty cycle: the key alone.
                _app.Press("Stop cycle");
                write = _app.WaitForWrites("heater", before + 2).Last();
                Assert.Equal(ChConfig2, write.Characteristic);
                Assert.Equal(CycleKey, Hex(write.Data));
                // Start is enabled again only once the heater reports no cycle, so this waits
                // rather than asserting at once.
                _app.WaitUntil(() => _app.Row("[Start cycle]").Text == "[Start cycle]  [Stop cycle] (disabled)", "a cycle can start again");
                Assert.Equal("Hive sensor:", _app.Row("Hive sensor").Text);
            }
            finally
            {
                _app.GoHome();
                settings.LastHeaterCycleTemperature = temperature;
                settings.LastHeaterCycleDurationMinutes = minutes;
            }
        }

        [Fact]
        public void HeaterWithoutTheSecondConfigurationWarnsAndOpensNoStartPage()
        {
            _app.GoHome();
            var heater = (HiveHeaterDevice)WaitForDevice("heater-v1");
            Open(heater);
            Assert.Equal(1, heater.ConfigVersion);

            _app.Press("Start cycle");
            var alert = _app.WaitForAlert("Warning");
            Assert.Equal("Update the heater's firmware before using it.", alert.Message);
            _app.Answer("OK", "Warning");
            Assert.IsType<HeaterDevicePage>(_app.CurrentPage);
            // Opening, connecting and warning wrote nothing at all to this heater.
            Assert.Empty(_app.Writes("heater-v1"));

            _app.GoHome();
        }

        [Fact]
        public void ParameterChangeIsWrittenToTheHeater()
        {
            _app.GoHome();
            var heater = WaitForDevice("heater");
            Open(heater);
            Assert.Equal("Imax: 10", _app.Rows.First(r => r.Text.StartsWith("Imax")).Text);

            // Imax (heater.limit.i) needs no admin: its key and the float 12 over chConfig2.
            var before = _app.Writes("heater").Count;
            _app.Enter("Imax", "12");
            var write = _app.WaitForWrites("heater", before + 1).Last();
            Assert.Equal(ChConfig2, write.Characteristic);
            // 6456EBCF is the key; 00004041 is 12.0 as a little-endian float (0x41400000).
            Assert.Equal("6456EBCF" + "00004041", Hex(write.Data));
            // The write makes the heater unconfigurable until it ends; the property is checked
            // only after that.
            _app.WaitUntil(() => heater.Configurable, "the heater is configurable again");
            Assert.Equal(12f, ((HiveHeaterDevice)heater).HeaterLimitI);

            _app.GoHome();
        }

        /// <summary>
        /// Gives uppercase hex without separators, the same form as the expected strings above.
        /// </summary>
        static string Hex(byte[] data) => System.BitConverter.ToString(data).Replace("-", "");

        Device WaitForDevice(string name)
        {
            // The heater must be both known to the fixture and among the manager's displayed
            // devices, as the scan list's rows come from that list.
            _app.WaitUntil(() => _app.Device(name) != null && DeviceManager.Instance.DisplayedDevices.Contains(_app.Device(name)), $"{name} shows");
            return _app.Device(name);
        }

        /// <summary>Taps the device's row in the scan list and waits until its page has read its configuration.</summary>
        void Open(Device device)
        {
            _app.Tap(_app.Rows.Single(r => r.Cell.BindingContext == device).Number);
            // Waits for a HeaterDevicePage in particular, so a device of any other type would time
            // out here.
            _app.WaitUntil(() => _app.CurrentPage is HeaterDevicePage && device.State == DeviceState.Connected && device.Configurable, $"{device} is connected");
        }
    }
}
