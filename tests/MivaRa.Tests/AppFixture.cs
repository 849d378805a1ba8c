using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using FormsPlatform;
using HiveBluetooth;
using MivaRa.Devices;
using MivaRa.Views;
using Newtonsoft.Json.Linq;
using PhoneHost;
using Xamarin.Forms;
using Xunit;
using Xunit.Sdk;
using Device = MivaRa.Devices.Device;

// One app per test run: its tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: MivaRa.Tests.FailOnMainLoopError]

namespace MivaRa.Tests
{
    /// <summary>Every test that drives the app is in this collection and gets the one AppFixture.</summary>
    [CollectionDefinition("App")]
    public sealed class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>Fails the test during which an exception reached the main loop: on a phone it would close the app.</summary>
    public sealed class FailOnMainLoopErrorAttribute : BeforeAfterTestAttribute
    {
        public override void After(MethodInfo methodUnderTest)
        {
            var errors = AppFixture.TakeMainLoopErrors();
            if (errors.Length > 0)
                throw new AggregateException("An exception reached the main loop.", errors);
        }
    }

    /// <summary>
    /// Starts the app once per test run exactly as the phone host does (Phone.Start, with the
    /// simulated radio playing stubs/devices.json), against the back-end stand-in (stubs/ApiServer,
    /// started here on a free loopback port with its seed), with the settings kept in memory so they
    /// start at their defaults.
    ///
    /// The app's DeviceManager, Settings, AdminManager and ApiClientManager are process-wide
    /// singletons, and the radio, the devices and the server store live for the whole run: all tests
    /// share one app and one device world. A test leaves the app as it found it (GoHome at its end;
    /// settings it changed set back) or says in a comment what it leaves changed. The device pages
    /// connect while open, so go home before expecting the scan to run.
    ///
    /// The helpers run the phone host's own screen code (PhoneHost.Screen): rows are numbered and
    /// found as the host prints them.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        static readonly List<Exception> s_mainLoopErrors = new List<Exception>();

        readonly Process _server;
        readonly List<string> _serverLog = new List<string>();
        readonly Dictionary<string, Guid> _deviceIds;

        public AppFixture()
        {
            Environment.SetEnvironmentVariable("MIVARA_PREFERENCES", null);
            Platform.UnhandledException += error =>
            {
                Console.Error.WriteLine($"[main loop] unhandled: {error}");
                lock (s_mainLoopErrors)
                    s_mainLoopErrors.Add(error);
            };

            var root = RepositoryRoot();
            var port = FreePort();
            Server = $"http://127.0.0.1:{port}";
            _server = StartServer(root, port);

            var devices = File.ReadAllText(DevicesFile);
            _deviceIds = JObject.Parse(devices)["devices"].ToDictionary(d => (string)d["name"], d => (Guid)d["uuid"]);
            Ble = SimulatedBle.FromJson(devices);
            App = Phone.Start(Ble, Server);
        }

        public void Dispose()
        {
            try
            {
                if (!_server.HasExited)
                    _server.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            _server.Dispose();
        }

        /// <summary>The exceptions that reached the main loop since the last call.</summary>
        public static Exception[] TakeMainLoopErrors()
        {
            lock (s_mainLoopErrors)
            {
                var errors = s_mainLoopErrors.ToArray();
                s_mainLoopErrors.Clear();
                return errors;
            }
        }

        /// <summary>The devices file the radio plays, a copy of stubs/devices.json.</summary>
        public static string DevicesFile => Path.Combine(AppContext.BaseDirectory, "devices.json");

        public SimulatedBle Ble { get; }

        public App App { get; }

        /// <summary>The back end's address, as set in Settings.Server.</summary>
        public string Server { get; }

        #region Main loop

        /// <summary>Runs the action on the main loop and waits for it.</summary>
        public void Run(Action action) => Platform.Invoke(action);

        public T Run<T>(Func<T> function) => Platform.Invoke(function);

        /// <summary>Starts the asynchronous function on the main loop, so its awaits resume there.</summary>
        public Task RunAsync(Func<Task> function) => Platform.RunAsync(function);

        public Task<T> RunAsync<T>(Func<Task<T>> function) => Platform.RunAsync(function);

        /// <summary>Waits (the condition is evaluated on the main loop) and fails the test on time-out.</summary>
        public void WaitUntil(Func<bool> condition, string what, TimeSpan? timeout = null)
        {
            Assert.True(Platform.WaitUntil(condition, timeout ?? Timeout), $"Timed out waiting until {what}.\n{Screen}");
        }

        #endregion

        #region Screen and touch

        /// <summary>The screen as the phone host prints it.</summary>
        public string Screen => PhoneHost.Screen.Show();

        public Page CurrentPage => Run(() => Platform.CurrentPage);

        /// <summary>The numbered rows of the current page (Row.Number for Tap, Row.Text as printed, Row.Cell).</summary>
        public IReadOnlyList<Row> Rows => PhoneHost.Screen.Rows();

        /// <summary>The first row whose text starts with the text (a list row starts with its title, a table row with its label), or null.</summary>
        public Row Row(string start) => Rows.FirstOrDefault(r => r.Text.StartsWith(start, StringComparison.OrdinalIgnoreCase));

        /// <summary>The elements of a type on the current page, cells and list rows included.</summary>
        public IReadOnlyList<T> Find<T>() where T : Element => Run(() => Platform.Descendants(Platform.CurrentPage).OfType<T>().ToList());

        public Button Button(string text) => Find<Button>().FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));

        public void Tap(int number) => PhoneHost.Screen.Tap(number);

        /// <summary>Taps the first row whose text starts with the text.</summary>
        public void Tap(string start)
        {
            var row = Row(start);
            Assert.True(row != null, $"No row starts with '{start}'.\n{Screen}");
            Tap(row.Number);
        }

        /// <summary>Answers the waiting alert with the button, or clicks the page's button.</summary>
        public void Press(string text) => PhoneHost.Screen.Press(text);

        /// <summary>Types into the entry (an entry cell's label, else the entry's placeholder or name) and completes it.</summary>
        public void Enter(string label, string value) => PhoneHost.Screen.Enter(label, value);

        public void Switch(string text) => PhoneHost.Screen.Switch(text);

        public void Slide(double value) => PhoneHost.Screen.Slide(value);

        public void Menu(string title) => PhoneHost.Screen.Menu(title);

        public bool Back() => PhoneHost.Screen.Back();

        /// <summary>What the camera reads at the app's next (or open) QR code scan; null cancels it.</summary>
        public void Scan(string text) => QrCodeScanner.Read(text);

        /// <summary>Answers any waiting alerts, then goes to Home and pops its pages until the scan list shows.</summary>
        public void GoHome()
        {
            foreach (var alert in Platform.Alerts)
                alert.Answer(alert.Buttons.Last());
            if (QrCodeScanner.OpenMessage != null)
                Scan(null);
            Menu("Home");
            WaitUntil(() =>
            {
                if (Platform.CurrentPage is ScanPage)
                    return true;
                Application.Current.MainPage.SendBackButtonPressed();
                return false;
            }, "the scan list shows");
        }

        /// <summary>Goes home, taps the device's row in the scan list and waits until its page has connected it.</summary>
        public Device Open(string name)
        {
            GoHome();
            WaitUntil(() => Device(name) != null && Rows.Any(r => r.Cell.BindingContext == Device(name)), $"{name} is listed");
            var device = Device(name);
            Tap(Rows.First(r => r.Cell.BindingContext == device).Number);
            WaitUntil(() => device.State == DeviceState.Connected, $"{name} connects");
            return device;
        }

        /// <summary>What the action prints (the Share and Launcher stand-ins print what they get).</summary>
        public static string Output(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(original); }
            return output.ToString();
        }

        #endregion

        #region Alerts

        public IReadOnlyList<Alert> Alerts => Platform.Alerts;

        /// <summary>Waits for an alert (with this title, when given) and returns it.</summary>
        public Alert WaitForAlert(string title = null)
        {
            Alert found = null;
            WaitUntil(() => (found = Platform.Alerts.FirstOrDefault(a => title == null || a.Title == title)) != null, $"an alert {title} shows");
            return found;
        }

        /// <summary>Waits for an alert and presses its button.</summary>
        public void Answer(string button, string title = null)
        {
            var alert = WaitForAlert(title);
            Assert.True(alert.Answer(button), $"The alert {alert} has no button {button}.");
        }

        #endregion

        #region Devices and radio

        /// <summary>The app's device for a device of the devices file, by its name there ("gateway", "internal", "scale", "counter", "enviro", "heater", "rangetest", "unknown", "heater-v1"); null until scanned.</summary>
        public Device Device(string name)
        {
            var id = _deviceIds[name];
            return Run(() => DeviceManager.Instance.Devices.FirstOrDefault(d => d.BleDevice?.Uuid == id));
        }

        /// <summary>Every write the app made so far, to the named device only when given.</summary>
        public IReadOnlyList<BleWrite> Writes(string device = null) => Ble.Writes.Where(w => device == null || w.DeviceName == device).ToList();

        /// <summary>Waits until the named device got at least count writes since the start of the run, and returns all of its writes.</summary>
        public IReadOnlyList<BleWrite> WaitForWrites(string device, int count)
        {
            WaitUntil(() => Writes(device).Count >= count, $"{device} got {count} writes");
            return Writes(device);
        }

        /// <summary>True while the app's scan runs (DeviceManager's scan subscription, read by reflection).</summary>
        public bool IsScanning => Run(() => typeof(DeviceManager).GetField("scanner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DeviceManager.Instance) != null);

        #endregion

        #region Back end

        /// <summary>The requests the back end served so far, one line each ("GET /sensors/C00000000002 -> 200").</summary>
        public IReadOnlyList<string> ServerLog
        {
            get
            {
                lock (_serverLog)
                    return _serverLog.ToArray();
            }
        }

        /// <summary>The checkout's root, the folder holding MivaRa.slnx.</summary>
        public static string RepositoryRoot()
        {
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                if (File.Exists(Path.Combine(folder.FullName, "MivaRa.slnx")))
                    return folder.FullName;
            }
            throw new InvalidOperationException("The repository holding MivaRa.slnx was not found above " + AppContext.BaseDirectory);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the ApiServer built beside this test build (same configuration) with its seed, and waits until it listens.</summary>
        Process StartServer(string root, int port)
        {
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.Combine(root, "stubs", "ApiServer", "bin", configuration, "net10.0", "ApiServer.dll");
            var seed = Path.Combine(root, "stubs", "ApiServer", "seed.json");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { dll, seed, "--urls", $"http://127.0.0.1:{port}" })
                info.ArgumentList.Add(arg);

            var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                    return;
                if (e.Data.StartsWith("ApiServer listening"))
                    listening.TrySetResult(true);
                else
                    lock (_serverLog)
                        _serverLog.Add(e.Data);
            };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Console.Error.WriteLine($"[ApiServer] {e.Data}"); };
            process.Exited += (sender, e) => listening.TrySetResult(false);
            process.EnableRaisingEvents = true;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!listening.Task.Wait(TimeSpan.FromSeconds(30)) || !listening.Task.Result)
            {
                if (!process.HasExited)
                    process.Kill();
                throw new InvalidOperationException($"The ApiServer ({dll}) did not start on port {port}.");
            }
            return process;
        }

        #endregion
    }
}
