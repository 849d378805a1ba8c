// Stand-in for the phone the app runs on: starts the app (Phone.cs) with the simulated radio
// playing the devices file, then shows the screen as text (Screen.cs) after each typed command.
// Each write the app makes to a device, each alert, share and link is printed as it happens.
//
//   dotnet run --project stubs/PhoneHost -- DEVICES.json [--server http://127.0.0.1:5080]
//
// --server sets the app's own Server setting before the app starts. The settings are kept in the
// file named by MIVARA_PREFERENCES, by default MivaRa/preferences.json in the user's local
// application data folder, so they survive a restart.
//
// Commands, one a line: show | tap N | press TEXT | enter LABEL VALUE | switch TEXT | slide VALUE |
// drag N PIXELS | save N FILE | menu TITLE | back | scan [TEXT] | bluetooth on|off | rotate | sleep |
// resume | wait SECONDS | quit
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using FormsPlatform;
using HiveBluetooth;

namespace PhoneHost
{
    static class Program
    {
        const string Commands = "show | tap N | press TEXT | enter LABEL VALUE | switch TEXT | slide VALUE | drag N PIXELS | save N FILE | menu TITLE | back | scan [TEXT] | bluetooth on|off | rotate | sleep | resume | wait SECONDS | quit";

        static int Main(string[] args)
        {
            string devices = null, server = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length)
                    server = args[++i];
                else
                    devices = args[i];
            }
            if (devices == null)
            {
                Console.Error.WriteLine("usage: PhoneHost DEVICES.json [--server URL]");
                return 2;
            }

            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MIVARA_PREFERENCES")))
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MivaRa");
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("MIVARA_PREFERENCES", Path.Combine(folder, "preferences.json"));
            }
            Console.WriteLine($"preferences: {Environment.GetEnvironmentVariable("MIVARA_PREFERENCES")}");
            Console.WriteLine($"commands: {Commands}");

            var ble = SimulatedBle.FromFile(devices);
            ble.Written += (sender, write) => Console.WriteLine($"[ble] {write}");
            Platform.AlertShown += alert => Console.WriteLine($"[alert] {alert}");
            Phone.Start(ble, server);
            Settle();
            Console.Write(Screen.Show());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (Console.IsInputRedirected)
                    Console.WriteLine($"> {line}");

                var space = line.IndexOf(' ');
                var command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (command == "quit")
                    break;
                try
                {
                    Run(command, rest, ble);
                }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException)
                {
                    Console.WriteLine($"! {e.Message}");
                }
                Settle();
                Console.Write(Screen.Show());
            }
            return 0;
        }

        static void Run(string command, string rest, SimulatedBle ble)
        {
            switch (command)
            {
                case "show":
                    break;
                case "tap":
                    Screen.Tap(int.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "press":
                    Screen.Press(rest);
                    break;
                case "enter":
                    // The longest entry name the line starts with; the rest is the value.
                    var name = Screen.EntryNames().Where(n => n != null && (rest.Equals(n, StringComparison.OrdinalIgnoreCase) || rest.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(n => n.Length).FirstOrDefault()
                        ?? throw new InvalidOperationException($"No entry named at the start of '{rest}'; entries: {string.Join(", ", Screen.EntryNames())}");
                    Screen.Enter(name, rest.Substring(name.Length).Trim());
                    break;
                case "switch":
                    Screen.Switch(rest);
                    break;
                case "slide":
                    Screen.Slide(double.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "drag":
                case "save":
                    var parts = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        throw new FormatException($"{command} N {(command == "drag" ? "PIXELS" : "FILE")}");
                    var row = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    if (command == "drag")
                        Screen.Drag(row, double.Parse(parts[1], CultureInfo.InvariantCulture));
                    else
                        Screen.Save(row, parts[1]);
                    break;
                case "menu":
                    Screen.Menu(rest);
                    break;
                case "back":
                    if (!Screen.Back())
                        Console.WriteLine("(nothing to go back to: the phone would leave the app)");
                    break;
                case "scan":
                    QrCodeScanner.Read(rest.Length > 0 ? rest : null);
                    break;
                case "bluetooth":
                    ble.State = rest == "off" ? BleAdapterState.Off : rest == "on" ? BleAdapterState.On : throw new FormatException("bluetooth on|off");
                    break;
                case "rotate":
                    Platform.Rotate();
                    break;
                case "sleep":
                    Phone.Sleep();
                    break;
                case "resume":
                    Phone.Resume();
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown command; commands: {Commands}");
            }
        }

        /// <summary>Gives the main loop a moment to finish what the command started before the screen is shown.</summary>
        static void Settle()
        {
            Platform.Invoke(() => { });
            Thread.Sleep(300);
            Platform.Invoke(() => { });
        }
    }
}
