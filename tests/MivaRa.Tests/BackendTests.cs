using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using FormsPlatform;
using MivaRa.Devices;
using MivaRa.Managers;
using MivaRa.Models;
using MivaRa.Views;
using PhoneHost;
using Xunit;
using Device = MivaRa.Devices.Device;

namespace MivaRa.Tests
{
    /// <summary>
    /// The app against the back end (stubs/ApiServer, seed.json): the firmware
    /// update through the firmware cell (and one the range tester cannot take), the sensor lookup
    /// and the assign wizard, the admin login.
    /// The server store lives for the whole run, so each test uses devices no other test here
    /// changes: the internal sensor for the lookup and the firmware, the scale for the moves, the
    /// counter for the new hive.
    /// </summary>
    [Collection("App")]
    public sealed class BackendTests
    {
        static readonly Guid OtaService = Guid.Parse("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0");
        static readonly Guid OtaControl = Guid.Parse("f7bf3564-fb6d-4e53-88a4-5e37e0326063");
        static readonly Guid OtaData = Guid.Parse("984227f3-34fc-4045-a5d0-2c581f81a153");

        readonly AppFixture _app;

        public BackendTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void SensorLookupFillsNameAndHive()
        {
            // The lookup runs when the scan first gives a device its address, at the app's start.
            // (Its server-error branch, SensorInfoLoaded false, is not reachable here: every
            // device of the radio got its address from a working server before any test runs.)
            _app.GoHome();
            SensorDevice known = null, unknown = null;
            _app.WaitUntil(() => (known = _app.Device("internal") as SensorDevice)?.SensorInfoLoaded == true
                && (unknown = _app.Device("unknown") as SensorDevice)?.SensorInfoLoaded == true, "both lookups answered");

            Assert.Contains("GET /sensors/C00000000002 -> 200", _app.ServerLog);
            Assert.Equal(("Brood sensor", 1, 1), _app.Run(() => (known.Title, known.ID, known.HiveID)));

            // Not known to the server (404): loaded all the same, without name, titled by its type.
            Assert.Contains("GET /sensors/C00000000008 -> 404", _app.ServerLog);
            Assert.Equal((null, null, null, "Unknown sensor (Zq)"), _app.Run(() => (unknown.Name, unknown.ID, unknown.HiveID, unknown.Title)));
        }

        [Fact]
        public void AssignWizardMovesASensorToAPickedHive()
        {
            // Leaves the scale in the other hive of demo-key, named after it, on the server and in the app.
            var scale = Open<SensorDevice>("scale");
            var (id, hive) = _app.Run(() => (scale.ID, scale.HiveID));

            // In a hive: the key of its project, then the key of the new one.
            _app.Tap("Hive");
            ScanKey("Current project key", "https://hives.example/install/demo-key");
            ScanKey("New project key", "https://hives.example/install/demo-key");

            // The new project's hives, without the one the sensor is in.
            var hives = WaitForHives();
            Assert.Equal(new[] { 1, 2 }.Where(h => h != hive), hives.Select(h => h.Id));

            _app.Tap(hives[0].Name);
            _app.Press("Assign");
            WaitForPageOf(scale);

            Assert.Contains($"POST /hives/{hives[0].Id}/sensor/{id}?currentProjectKey=demo-key [X-Api-Key: demo-key] -> 200", _app.ServerLog);
            Assert.Equal((hives[0].Name, hives[0].Id), _app.Run(() => (scale.Name, scale.HiveID)));
            Assert.Equal($"Hive:  {hives[0].Name}", _app.Row("Hive").Text);
            _app.GoHome();
        }

        [Fact]
        public void AssignWizardRegistersASensorToANewlyNamedHive()
        {
            // Leaves a new hive "Hive West" in other-key, with the counter registered to it and named after it.
            var counter = Open<SensorDevice>("counter");
            Assert.Null(_app.Run(() => counter.HiveID));

            // In no hive: only the key of the new project is asked for.
            _app.Tap("Hive");
            ScanKey("New project key", "https://hives.example/install/other-key");
            var hives = WaitForHives();
            Assert.Contains(hives, h => h.Name == "Hive East");

            // A typed name wins over a picked hive: that hive is created, then the sensor registered to it.
            _app.Tap("Hive East");
            _app.Enter("NewHiveName", " Hive West ");
            _app.Press("Assign");
            WaitForPageOf(counter);

            var hive = _app.Run(() => counter.HiveID);
            Assert.DoesNotContain(hives, h => h.Id == hive);
            Assert.Equal("Hive West", _app.Run(() => counter.Name));
            var log = _app.ServerLog;
            Assert.Contains($"  hive {hive} \"Hive West\" created", log);
            Assert.Contains("POST /hives [X-Api-Key: other-key] -> 201", log);
            Assert.Contains(log, l => l.EndsWith($", Hc) registered to hive {hive}"));
            Assert.Contains($"POST /hives/{hive}/sensor [X-Api-Key: other-key] -> 200", log);

            // The lookup the app made at its start, not found then, finds the registered sensor now.
            var lookup = "sensors/" + _app.Run(() => counter.Address.ToHexString(true, true, null));
            Assert.Contains($"GET /{lookup} -> 404", log);
            var info = _app.RunAsync(() => ApiClientManager.Instance.GetAsync<SensorDeviceInfo>(lookup, null)).Result;
            Assert.Equal(("Hive West", hive), (info.Name, info.HiveID));
            _app.GoHome();
        }

        [Fact]
        public void AssignWizardClosesOnAWrongKey()
        {
            var scale = Open<SensorDevice>("scale");
            var before = _app.Run(() => (scale.Name, scale.HiveID));

            // A code without a project key: its alert, and the page closes.
            _app.Tap("Hive");
            ScanKey("Current project key", "https://hives.example/demo-key");
            Assert.Equal("The scanned code holds no project key.", _app.WaitForAlert("Error").Message);
            _app.Answer("Ok", "Error");
            WaitForPageOf(scale);

            // The key of a project the sensor is not in: the server refuses the move, its alert, and the page closes.
            _app.Tap("Hive");
            ScanKey("Current project key", "https://hives.example/install/other-key");
            ScanKey("New project key", "https://hives.example/install/demo-key");
            _app.Tap(WaitForHives()[0].Name);
            _app.Press("Assign");
            Assert.Equal("The project key is not valid.", _app.WaitForAlert("Error").Message);
            _app.Answer("Ok", "Error");
            WaitForPageOf(scale);

            Assert.Contains(_app.ServerLog, l => l.EndsWith("?currentProjectKey=other-key [X-Api-Key: demo-key] -> 401"));
            Assert.Equal(before, _app.Run(() => (scale.Name, scale.HiveID)));
            _app.GoHome();
        }

        [Fact]
        public void AdminLoginUnlocksHeaterParametersAndABadOneAlerts()
        {
            // The login is process-wide and has no logout; a refused login logs out, as the test ends.
            void BadLogin()
            {
                Login("admin", "wrong");
                Assert.Equal("Wrong user name or password.", _app.WaitForAlert("Error").Message);
                _app.Answer("Ok", "Error");
                Assert.False(_app.Run(() => AdminManager.Instance.IsLoggedIn));
                Assert.DoesNotContain("Logged in", _app.Screen);
            }

            // Whatever ran before: a bad login alerts, and the admin-only parameters stay locked.
            BadLogin();
            Assert.False(HeaterAdminEntryEnabled());

            Login("admin", "beehive");
            _app.WaitUntil(() => AdminManager.Instance.IsLoggedIn, "the admin is logged in");
            Assert.Contains("Logged in", _app.Screen);
            Assert.Empty(_app.Alerts);
            Assert.True(HeaterAdminEntryEnabled());

            // A bad login after a good one alerts too.
            BadLogin();
            _app.GoHome();
        }

        [Fact]
        public void FirmwareUpdateFromTheFirmwareCellReachesTheDevice()
        {
            // The simulated sensor keeps reporting 1.0.0.0, so the server's 2.0.0.0 is offered again afterwards.
            var sensor = Open<Device>("internal");
            _app.WaitUntil(() => _app.Row("Firmware")?.Text.EndsWith("(2.0.0.0 available)") == true, "the firmware cell offers 2.0.0.0");

            var start = _app.Writes("internal").Count;
            WaitForStates(sensor, () =>
            {
                _app.Tap("Firmware");
                _app.Answer("Continue", "Firmware update");
            }, DeviceState.Upgrading, DeviceState.Ready, "the device is Ready after upgrading");

            // Control 0, the image in order on the data characteristic, control 3.
            var ota = _app.Writes("internal").Skip(start).Where(w => w.Service == OtaService).ToList();
            Assert.Equal((OtaControl, 0), (ota[0].Characteristic, ota[0].Data.Single()));
            Assert.Equal((OtaControl, 3), (ota[^1].Characteristic, ota[^1].Data.Single()));
            var data = ota.Skip(1).SkipLast(1).ToList();
            Assert.All(data, w => Assert.Equal(OtaData, w.Characteristic));
            Assert.Equal(File.ReadAllBytes(ImageFile()), data.SelectMany(w => w.Data));

            // 160-byte chunks; one acknowledged write per 2048-byte sector, 256 bytes ahead of it.
            Assert.Equal(new[] { 11, 24 }, data.Select((w, i) => w.WithResponse ? i : -1).Where(i => i >= 0));
            _app.GoHome();
        }

        [Fact]
        public void FirmwareUpdateOfADeviceWithoutOtaControlFailsAndItsPageConnectsItAgain()
        {
            // The range tester's firmware takes no update over the air.
            var tester = _app.Open("rangetest");
            var start = _app.Writes("rangetest").Count;
            WaitForStates(tester, () => _app.Run(() => tester.UpdateFirmware(new byte[16])),
                DeviceState.Failed, DeviceState.Connected, "the update fails and the tester connects again");
            Assert.DoesNotContain(_app.Writes("rangetest").Skip(start), w => w.Service == OtaService);
            _app.GoHome();
        }

        /// <summary>
        /// Does the action and waits until the device has gone through the first state and later the
        /// second. The states are read at StateDisplay's change, raised before State's: the
        /// DeviceManager hears State and may move the device on at once (a Ready device on a page
        /// connects again).
        /// </summary>
        void WaitForStates(Device device, Action action, DeviceState first, DeviceState then, string what)
        {
            var states = new List<DeviceState>();
            PropertyChangedEventHandler record = (sender, e) =>
            {
                if (e.PropertyName == nameof(Device.StateDisplay))
                    states.Add(device.State);
            };
            _app.Run(() => device.PropertyChanged += record);
            try
            {
                action();
                _app.WaitUntil(() => states.SkipWhile(s => s != first).Contains(then), what);
            }
            finally
            {
                _app.Run(() => device.PropertyChanged -= record);
            }
        }

        /// <summary>Goes home, taps the device's row in the scan list and waits for its page and, for a sensor, its lookup.</summary>
        T Open<T>(string name) where T : Device
        {
            _app.GoHome();
            Device device = null;
            _app.WaitUntil(() => (device = _app.Device(name)) != null && _app.Rows.Any(r => r.Cell.BindingContext == device), $"{name} shows");
            _app.Tap(_app.Rows.First(r => r.Cell.BindingContext == device).Number);
            WaitForPageOf(device);
            _app.WaitUntil(() => !(device is SensorDevice sensor) || sensor.SensorInfoLoaded, $"{name} was looked up");
            return (T)device;
        }

        void WaitForPageOf(Device device) =>
            _app.WaitUntil(() => Platform.CurrentPage is DevicePage page && page.BindingContext == device, $"the page of {device} shows");

        /// <summary>Answers the wizard's scan prompt, waits for the camera with this message and lets it read the code.</summary>
        void ScanKey(string camera, string code)
        {
            _app.Answer("Ok", "Scan");
            _app.WaitUntil(() => QrCodeScanner.OpenMessage == camera, $"the camera opens for the {camera}");
            _app.Scan(code);
        }

        /// <summary>The hives the wizard lists, as its rows.</summary>
        List<HiveDto> WaitForHives()
        {
            List<HiveDto> hives = null;
            _app.WaitUntil(() => Platform.CurrentPage is AssignSensorToHivePage
                && (hives = _app.Rows.Select(r => r.Cell.BindingContext).OfType<HiveDto>().ToList()).Count > 0, "the wizard lists the hives");
            return hives;
        }

        void Login(string username, string password)
        {
            _app.GoHome();
            _app.Menu("Admin login");
            _app.Enter("Username", username);
            _app.Enter("Password", password);
            _app.Press("Log in");
        }

        /// <summary>Opens the heater page until it is configurable, and tells whether its admin-only gain P is enabled.</summary>
        bool HeaterAdminEntryEnabled()
        {
            Open<Device>("heater");
            _app.WaitUntil(() => _app.Row("Imax:")?.Cell.IsEnabled == true, "the heater is configurable");
            var enabled = _app.Row("P:").Cell.IsEnabled;
            _app.GoHome();
            return enabled;
        }

        static string ImageFile() => Path.Combine(AppFixture.RepositoryRoot(), "stubs", "ApiServer", "internal-sensor-2.0.0.0.bin");
    }
}
