// Stand-in for the phone's start of the app (the platform project that calls Forms.Init and
// LoadApplication) and for the phone services the app fetches from DependencyService: the
// Bluetooth radio (the simulated one), the Bluetooth enable prompt, the OS culture and the QR code
// camera. The host program and the tests start the app through Phone.Start, so both run it alike.
using System;
using System.Globalization;
using System.Threading.Tasks;
using FormsPlatform;
using HiveBluetooth;
using MivaRa;
using Xamarin.Forms;

namespace PhoneHost
{
    public static class Phone
    {
        /// <summary>The radio the app scans with.</summary>
        public static SimulatedBle Ble { get; private set; }

        /// <summary>The running app.</summary>
        public static App App { get; private set; }

        /// <summary>
        /// Sets up the Forms platform, registers the phone services, then on the main loop sets the
        /// server (when given) in the app's own Settings, creates the App and sends it the start.
        /// Once per process: the app's managers are process-wide singletons.
        /// </summary>
        public static App Start(SimulatedBle ble, string server = null)
        {
            if (App != null)
                throw new InvalidOperationException("The app has started already.");

            Platform.Init();
            Ble = ble;
            DependencyService.RegisterSingleton<IBle>(ble);
            DependencyService.RegisterSingleton<IBluetoothController>(new BluetoothController());
            DependencyService.RegisterSingleton<IOsCulture>(new OsCulture());
            DependencyService.RegisterSingleton<IQrCodeScanner>(new QrCodeScanner());

            App = Platform.Invoke(() =>
            {
                if (server != null)
                    Settings.Instance.Server = server;
                var app = new App();
                app.SendStart();
                return app;
            });
            return App;
        }

        public static void Sleep() => Platform.Invoke(() => App.SendSleep());

        public static void Resume() => Platform.Invoke(() => App.SendResume());
    }

    /// <summary>The phone's prompt to switch Bluetooth on, shown as an alert: Allow switches the radio on, Deny leaves it off.</summary>
    public sealed class BluetoothController : IBluetoothController
    {
        public async Task EnableOrShowAlert()
        {
            if (await Platform.Prompt("Bluetooth", "The app asks to switch Bluetooth on.", "Allow", "Deny") == "Allow")
                Phone.Ble.State = BleAdapterState.On;
        }
    }

    /// <summary>The phone's language: the culture of this machine.</summary>
    public sealed class OsCulture : IOsCulture
    {
        public string GetCultureName() => CultureInfo.CurrentCulture.Name;
    }

    /// <summary>
    /// The camera reading QR codes. A scan waits for what the user lets the open camera read (Read);
    /// null is a cancelled scan.
    /// </summary>
    public sealed class QrCodeScanner : IQrCodeScanner
    {
        static readonly object s_gate = new object();
        static TaskCompletionSource<string> s_open;

        /// <summary>The message of the open camera, or null while it is closed.</summary>
        public static string OpenMessage { get; private set; }

        /// <summary>The text the open camera reads; null cancels the scan. Refused while no camera is open.</summary>
        public static void Read(string text)
        {
            TaskCompletionSource<string> open;
            lock (s_gate)
            {
                open = s_open ?? throw new InvalidOperationException("No camera is open.");
                s_open = null;
                OpenMessage = null;
            }
            open.SetResult(text);
        }

        public Task<string> ScanAsync(string message)
        {
            Console.WriteLine($"[camera] {message}");
            lock (s_gate)
            {
                OpenMessage = message;
                s_open = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return s_open.Task;
            }
        }
    }
}
