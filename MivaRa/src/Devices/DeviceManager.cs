using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks.Sources;
using MyToolkit.Collections;

using Xamarin.Forms;

namespace MivaRa.Devices
{
    /// <summary>
    /// Singleton that owns every device seen over BLE, keeps them sorted by RSSI and decides which
    /// ones get a connection; Schedule() is the single place that starts or stops scanning.
    /// </summary>
    public sealed class DeviceManager: BindableObject
    {
        public static readonly DeviceManager Instance = new DeviceManager();

        const int RSSI_TOLERANCE = 0;
        const int MAX_CONNECT = 5;

        /* Use a list instead of a dictionary so that we can sort by RSSI. */
        public ObservableCollection<Device> Devices { get; }
        
        public ObservableCollectionView<Device> DisplayedDevices { get; }
        public ObservableCollectionView<Device> InternalSensors { get; }

        private DeviceManager() {
            Devices = new ObservableCollection<Device>();
            DisplayedDevices = new ObservableCollectionView<Device>(Devices, Settings.Instance.DeviceShouldBeDisplayed);
            DisplayedDevices.Limit = Settings.Instance.DisplayedDevicesLimit;
            // Only sensors of the internal type that already have an address pass this filter;
            // anything that is not a SensorDevice is excluded.
            InternalSensors = new ObservableCollectionView<Device>(Devices, d => d is SensorDevice sd && sd.Type == SensorType.Internal && sd.HasAddress, null, false, true);
            Settings.Instance.PropertyChanged += SettingsChanged;
        }

        /// <summary>
        /// Any settings change reapplies the display limit and refreshes the filter, because the
        /// filter predicate reads settings that may have changed.
        /// </summary>
        void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            DisplayedDevices.Limit = Settings.Instance.DisplayedDevicesLimit;
            DisplayedDevices.Refresh();
        }

        bool started = false;
        bool enabled = false;
        /// <summary>
        /// The adapter subscription is made only once, even if Start is called again after Stop.
        /// </summary>
        public void Start()
        {
            enabled = true;
            if (!started) {
                started = true;
                DependencyService.Get<HiveBluetooth.IBle>().WhenAdapterChanges().Subscribe(OnAdapterChange);
            }
            if (bluetoothDisabled) {
                TryEnableBluetooth();
            }
            Schedule();
        }

        public void UpdateFocused(ISet<Device> focusedDevices)
        {
            // A copy, since unfocusing a lost device removes it from Devices.
            foreach (var dev in new List<Device>(Devices)) {
                dev.Focused = focusedDevices.Contains(dev);
            }
        }

        bool bluetoothDisabled = false;
        bool bluetoothAlert = false;
        HiveBluetooth.IBleAdapter readyAdapter = null;
        /// <summary>
        /// Losing the adapter stops scanning and clears readyAdapter, so Schedule() cannot restart
        /// a scan until an On state arrives.
        /// </summary>
        void OnAdapterChange(HiveBluetooth.IBleAdapter adapter)
        {
            switch (adapter.State) {
                case HiveBluetooth.BleAdapterState.On:
                    bluetoothDisabled = false;
                    readyAdapter = adapter;
                    Schedule();
                    break;

                case HiveBluetooth.BleAdapterState.Off:
                    bluetoothDisabled = true;
                    TryEnableBluetooth();
                    StopScanning();
                    readyAdapter = null;
                    break;
            }
        }

        public void Stop()
        {
            enabled = false;
            Schedule();
        }

        private Dictionary<Guid, Device>  devMap = new Dictionary<Guid, Device>();
        IDisposable scanner;
        /// <summary>
        /// Any previous scan is disposed first, so at most one scan subscription exists; Retry()
        /// resubscribes after scan errors.
        /// </summary>
        void StartScanning(HiveBluetooth.IBleAdapter adapter)
        {
            StopScanning();
            scanner = adapter.Scan().Retry().Subscribe(OnDeviceAdvertisement);

            // Carry over state so the timeouts work.
            foreach (var dev in devMap.Values) { dev.RestartTimer(); }
        }

        /// <summary>
        /// Device timers are stopped only when a scan was actually running.
        /// </summary>
        void StopScanning()
        {
            if (scanner != null) {
                scanner.Dispose();
                scanner = null;

                // Anything that hasn't been updated is definitely out of range now.
                foreach (var dev in devMap.Values) { dev.StopTimer(); }
            }
        }

        /// <summary>
        /// Adverts carrying manufacturer data that fails to parse are dropped, and adverts with
        /// neither manufacturer data nor a name are ignored. A device is created only from the
        /// first usable advert for its UUID.
        /// </summary>
        void OnDeviceAdvertisement(HiveBluetooth.IBleAdvertisement adv)
        {
            int timestamp = Environment.TickCount;
            var hwDev = adv.Device;

            byte[] data = adv[HiveBluetooth.BleAdvertisementRecord.ManufacturerSpecificData];   // Manufacturer Specific
            byte[] nameBytes = adv[HiveBluetooth.BleAdvertisementRecord.LocalName];
            var name = nameBytes == null ? null : Encoding.ASCII.GetString(nameBytes);

            /* Handle all the cases where the advertising data is incoherent. */

            // Is this device already known to us?
            devMap.TryGetValue(hwDev.Uuid, out var device);

            // ADV manufacturer data
            Data.AdvertisementData advData = null;
            // When an advert carries manufacturer data, the type is taken from that data and the
            // local name is not used.
            Device newDevice = null;
            if (data != null) {
                advData = Data.AdvertisementData.Parse(data);
                if (advData == null) { return; }

                if (device == null) {
                    newDevice = advData.Type.CreateDevice();
                }

            // ADV name
            } else if (name != null) {
                if (device == null) {
                    var st = SensorType.FromLocalName(name);
                    newDevice = st.HasValue ? st.Value.CreateDevice() : null;
                }
            } else {
                // Ignore any advert that didn't have a format we could parse.
                return;
            }

            // Create the new device and assign
            if (newDevice != null) {
                newDevice.PropertyChanged += Device_PropertyChanged;
                devMap[hwDev.Uuid] = device = newDevice;
            }

            // A name that maps to no sensor type leaves device null, so the advert is dropped.
            if (device == null) { return; }

            // Give the data to the device.
            device.UpdateDevice(hwDev);
            device.Update(adv.Rssi, timestamp, advData);

            // Maintain the Devices list.
            int i = Devices.IndexOf(device);
            // Devices stays sorted by descending RSSI. A new device goes before the first entry
            // that is weaker, and after equal ones. For example, with RSSIs -40, -60, -60, a new
            // device at -60 is inserted at index 3.
            if (i == -1) {
                // New device.
                for (i = 0; i < Devices.Count; i++) {
                    if (Devices[i].Rssi < device.Rssi) { break; }
                }
                Devices.Insert(i, device);
            } else if (i > 0 && Devices[i - 1].Rssi < device.Rssi) {
                // Should move closer to start.
                int newI = i - 1;
                // An updated device shifts only past neighbours it now beats strictly, so equal
                // RSSIs keep their order and no full re-sort is needed.
                while (newI > 0 && Devices[newI - 1].Rssi < device.Rssi) { newI--; }
                Devices.Move(i, newI);
            } else if (i < Devices.Count - 1 && Devices[i+1].Rssi > device.Rssi) {
                // Should move towards the end.
                int newI = i+1;
                while (newI < Devices.Count - 1 && Devices[newI + 1].Rssi > device.Rssi) { newI++; }
                Devices.Move(i, newI);
            }
        }

        /// <summary>
        /// bluetoothAlert lets only one enable prompt be shown at a time; it is cleared when the
        /// prompt task finishes, whatever the result.
        /// </summary>
        void TryEnableBluetooth()
        {
            if (bluetoothDisabled && !bluetoothAlert) {
                bluetoothAlert = true;
                var bc = DependencyService.Get<IBluetoothController>();
                bc.EnableOrShowAlert().ContinueWith(_ => bluetoothAlert = false);
            }
        }

        void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (Device)sender;
            switch (e.PropertyName) {
                case nameof(Device.Focused):
                case nameof(Device.State):
                    // A lost device is dropped from the list only when nothing still needs a
                    // connection to it. It stays in devMap, so a later advert reuses the same
                    // object.
                    if (device.State == DeviceState.Lost && !device.ConnectionRequired) {
                        // Remove it from the list.
                        Devices.Remove(device);
                    }
                    Schedule();
                    break;
            }
        }

        /// <summary>
        /// Runs after every state or focus change. Each device that is counted uses one of
        /// MAX_CONNECT slots; a scan restarts only when no slot is used and an adapter is on.
        /// </summary>
        void Schedule()
        {
            if (!enabled) {
                StopScanning();
                return;
            }

            /* Only allow MAX_CONNECT new processing connections at once. */
            int connCount = 0;

            foreach (var device in Devices) {
                bool busy = false;
                switch (device.State) {
                    case DeviceState.Ready:
                        // Ready devices that the display filter hides take no slot.
                        if (!DisplayedDevices.Contains(device)) { continue;}   // ignore for now in the list, but
                        break;                                                  // make ready for display
                    case DeviceState.New:
                    case DeviceState.Disconnected:
                        // Don't process if we don't need to, i.e. no connection needed and not focused.
                        if (!device.ConnectionRequired) { continue; }
                        break;
                    case DeviceState.Resetting:
                        // A resetting device holds a slot but is reprocessed only while it still
                        // needs a connection.
                        busy = !device.ConnectionRequired;
                        break;

                    // Nothing to do
                    case DeviceState.Failed:
                    case DeviceState.Lost:
                        continue;

                    case DeviceState.Upgrading:
                    case DeviceState.DownloadingDiagnostics:
                    default:
                        // Count it, but don't change anything else about it.
                        busy = true;
                        break;
                }

                connCount++;
                if (!busy) {
                    // We can process this device
                    /* Stop scanning and start actual task. */
                    StopScanning();

                    // Scanning is stopped before processing starts, so a scan never runs while a
                    // device is being processed.
                    device.ProcessAsync();
                }

                if (connCount >= MAX_CONNECT) { break; }
            }
            // If we still aren't connected to anything, scan.
            if (connCount == 0 && scanner == null && readyAdapter != null) {
                StartScanning(readyAdapter);
            }
        }
    }
}
