using System;
using System.Linq;
using Xunit;

namespace MivaRa.Tests
{
    /// <summary>The menu's Settings and About pages.</summary>
    [Collection("App")]
    public sealed class SettingsTests
    {
        readonly AppFixture _app;

        public SettingsTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void TypeSwitchesDisplayAllAndTheLimitChooseTheListedDevices()
        {
            var typed = new[] { "gateway", "internal", "scale", "counter", "enviro", "heater", "heater-v1" };
            try
            {
                _app.GoHome();
                _app.WaitUntil(() => _app.Rows.Count == 9, "the nine devices show");

                // Display all off keeps the type switches as they were: every typed device stays
                // listed, a device of no listed type is hidden.
                _app.Menu("Settings");
                _app.Switch("Display all");
                Assert.Equal(Switches(false, true, true, true, true, true, true), SwitchRows());
                Assert.Equal(typed, Listed());

                // Display all on lists all; a type switch turned off hides its type and turns Display all off.
                _app.Switch("Display all");
                Assert.Equal(9, Listed().Length);
                _app.Switch("Display gateways");
                Assert.Equal(Switches(false, true, true, false, true, true, true), SwitchRows());
                Assert.Equal(typed.Skip(1), Listed());

                // Display all turns every switch on; turned off, it restores the switches saved before.
                _app.Switch("Display all");
                Assert.Equal(Switches(true, true, true, true, true, true, true), SwitchRows());
                _app.Switch("Display all");
                Assert.Equal(Switches(false, true, true, false, true, true, true), SwitchRows());
                Assert.Equal(typed.Skip(1), Listed());

                // The limit lists that many, strongest first.
                _app.Enter("Displayed devices limit", "3");
                Assert.Equal(typed.Skip(1).Take(3), Listed());
            }
            finally
            {
                _app.Run(() =>
                {
                    var settings = Settings.Instance;
                    settings.DisplayInternalSensors = settings.DisplayExternalSensors = settings.DisplayGateways = true;
                    settings.DisplayCounters = settings.DisplayVarroaKillers = settings.DisplayEnviroSensors = true;
                    settings.DisplayAll = true;
                    settings.DisplayedDevicesLimit = 10;
                });
                _app.GoHome();
            }
        }

        [Fact]
        public void AboutLinksGoToTheLauncherAndTheVersionShows()
        {
            _app.Menu("About");
            var output = AppFixture.Output(() =>
            {
                _app.Tap("Visit our website");
                _app.Tap("Contact us");
            });

            Assert.Equal(new[] { "[launcher] https://apiary-sensors.example", "[launcher] mailto:contact@apiary-sensors.example" },
                output.Split(Environment.NewLine).Where(l => l.StartsWith("[launcher]")));
            var version = typeof(App).Assembly.GetName().Version;
            Assert.Contains($"-- Version {version.ToString(3)} ({Math.Max(version.Revision, 0)}) --", _app.Screen);
            _app.GoHome();
        }

        /// <summary>The Settings page's switch rows, in order.</summary>
        string[] SwitchRows() => _app.Rows.Where(r => r.Text.StartsWith("Display ")).Select(r => r.Text).ToArray();

        static string[] Switches(bool all, bool external, bool @internal, bool gateways, bool counters, bool varroaKillers, bool enviro)
        {
            var names = new[] { "all", "external sensors", "internal sensors", "gateways", "counters", "varroa killers", "environment sensors" };
            var on = new[] { all, external, @internal, gateways, counters, varroaKillers, enviro };
            return names.Select((n, i) => $"Display {n}: {(on[i] ? "on" : "off")}").ToArray();
        }

        /// <summary>The devices (by their names in the devices file) the scan list shows, in order; then back to Settings.</summary>
        string[] Listed()
        {
            _app.Menu("Home");
            var names = new[] { "gateway", "internal", "scale", "counter", "enviro", "heater", "rangetest", "unknown", "heater-v1" };
            var listed = _app.Rows.Select(r => names.First(n => _app.Device(n) == r.Cell.BindingContext)).ToArray();
            _app.Menu("Settings");
            return listed;
        }
    }
}
