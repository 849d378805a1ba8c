// Stand-in for the phone's start of the app (the platform project that calls Forms.Init and
// LoadApplication) and for the phone services the app fetches from DependencyService: the
// Bluetooth radio (the simulated one), the Bluetooth enable prompt, the OS culture and the QR code
// camera. The host program and the tests start the app through Phone.Start, so both run it alike.
using System;
using System.Collections.Generic;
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

    /// <summary>The phone's prompt to switch Bluetooth on, accepted at once: the radio goes on.</summary>
    public sealed class BluetoothController : IBluetoothController
    {
        public Task EnableOrShowAlert()
        {
            Console.WriteLine("[bluetooth] the app asks to switch Bluetooth on: accepted");
            Phone.Ble.State = BleAdapterState.On;
            return Task.CompletedTask;
        }
    }

    /// <summary>The phone's language: the culture of this machine.</summary>
    public sealed class OsCulture : IOsCulture
    {
        public string GetCultureName() => CultureInfo.CurrentCulture.Name;
    }

    /// <summary>
    /// The camera reading QR codes. A scan waits for what the user lets the camera read (Read), or
    /// takes at once what was read beforehand; null is a cancelled scan.
    /// </summary>
    public sealed class QrCodeScanner : IQrCodeScanner
    {
        static readonly object s_gate = new object();
        static readonly Queue<string> s_read = new Queue<string>();
        static TaskCompletionSource<string> s_open;

        /// <summary>The message of the open camera, or null while it is closed.</summary>
        public static string OpenMessage { get; private set; }

        /// <summary>The text the camera reads next; null cancels the scan.</summary>
        public static void Read(string text)
        {
            TaskCompletionSource<string> open;
            lock (s_gate)
            {
                open = s_open;
                s_open = null;
                OpenMessage = null;
                if (open == null)
                    s_read.Enqueue(text);
            }
            open?.SetResult(text);
        }

        public Task<string> ScanAsync(string message)
        {
            Console.WriteLine($"[camera] {message}");
            lock (s_gate)
            {
                if (s_read.Count > 0)
                    return Task.FromResult(s_read.Dequeue());
                OpenMessage = message;
                s_open = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return s_open.Task;
            }
        }
    }
}
