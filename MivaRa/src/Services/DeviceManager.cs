/*
 * Runs the app-wide scan and decides which devices to connect. After Start subscribes to adapter
 * changes, each advertisement is classified by its manufacturer data or local name. It is then
 * mapped by BLE UUID to a Device subclass and placed in Devices, which is kept roughly ordered by
 * signal strength. Device Focused and State changes, adapter changes, Start and Stop all call
 * Schedule. Schedule starts ProcessAsync on eligible devices, pauses scanning while any device is
 * in progress and resumes it when none is.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using HiveBluetooth;
using Xamarin.Forms;

namespace MivaRa.Services
{
    public sealed class DeviceManager : BindableObject
    {
        public static readonly DeviceManager Instance = new DeviceManager();
        /// <summary>
        /// A device only moves past a neighbour whose RSSI differs from its own by more than this
        /// many units. For example, -55 does not pass -60, but -45 does.
        /// </summary>
        const int RSSI_TOLERANCE = 10;
        /// <summary>
        /// Schedule stops walking the list once this many devices count as in progress.
        /// </summary>
        const int MAX_CONNECT = 5;

        bool started;
        bool enabled;
        /// <summary>
        /// The shown code only adds entries, so a device removed from Devices is reused when it
        /// advertises again.
        /// </summary>
        readonly Dictionary<Guid, Device> devMap = new Dictionary<Guid, Device>();
        IBleAdapter readyAdapter;
        IDisposable scanner;

        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        public void Start()
        {
            // Repeated calls subscribe to adapter changes only once, but each call reschedules.
            this.enabled = true;
            if (!this.started)
            {
                this.started = true;
                var bles = DependencyService.Get<IBle>(DependencyFetchTarget.GlobalInstance);
                bles.WhenAdapterChanges().Subscribe(this.OnAdapterChange);
            }

            this.Schedule();
        }

        void OnAdapterChange(IBleAdapter adapter)
        {
            // Adapter states other than On and Off are ignored.
            switch (adapter.State)
            {
                case BleAdapterState.On:
                    this.readyAdapter = adapter;
                    this.Schedule();
                    break;

                case BleAdapterState.Off:
                    this.StopScanning();
                    this.readyAdapter = null;
                    break;
            }
        }

        public void Stop()
        {
            this.enabled = false;
            this.Schedule();
        }

        void StartScanning(IBleAdapter adapter)
        {
            this.StopScanning();
            // Retry resubscribes after a scan error so scanning carries on. Restarting the timers
            // resumes silence counting that StopScanning paused, except for Lost devices.
            this.scanner = adapter.Scan().Retry().Subscribe( this.OnDeviceAdvertisement);
            foreach (var x in this.devMap.Values)
            {
                x.RestartTimer();
            }
        }

        void StopScanning()
        {
            // Timers are stopped only when a scan was running, so devices are not marked Lost
            // while no advertisements can arrive.
            if (this.scanner != null)
            {
                this.scanner.Dispose();
                this.scanner = null;

                foreach (var x in this.devMap.Values)
                {
                    x.StopTimer();
                }
            }
        }

        void OnDeviceAdvertisement(IBleAdvertisement adv)
        {
            var ts = Environment.TickCount;
            var dev = adv.Device;
            var mfr = adv[BleAdvertisementRecord.ManufacturerSpecificData];
            var lcn = adv[BleAdvertisementRecord.CompleteLocalName];   
            // Try to lookup device in map to see if we have an instance
            this.devMap.TryGetValue(dev.Uuid, out var d);

            Device newDevice = null;
            AdvertisementData ad = null;

            // Manufacturer data takes precedence. If it is present but cannot be parsed, the
            // advertisement is dropped even when its local name matches the gateway name.
            if (mfr != null)
            {
                ad = AdvertisementData.Parse(mfr);
                if (ad == null)
                {
                    // Unknown manufacturer data.  Ignore.
                    return;
                }

                // An existing device keeps its class even if a later advertisement reports a
                // different sensor type.
                if (d == null)
                {
                    switch (ad.Type)
                    {
                        case SensorType.External:
                            newDevice = new ExternalSensorDevice();
                            break;

                        case SensorType.Internal:
                            newDevice = new InternalSensorDevice();
                            break;
                    }
                }
            }
            else if (lcn != null && Encoding.ASCII.GetString(lcn) == "Hive Gateway")
            {
                // Gateway device
                if (d == null)
                {
                    newDevice = new GatewayDevice();
                }
            }
            else
            {
                // Neither Hive Manufacturer data nor Gateway name; not a Hive device.
                return;
            }

            if (newDevice != null)
            {
                // The handler is attached once, when the device is created, because the device is
                // then reused from devMap.
                newDevice.PropertyChanged += this.Device_PropertyChanged;
                this.devMap[dev.Uuid] = d = newDevice;
            }

            if (d == null)
            {
                // Device not in map.  This can be caused by a race condition connecting/disconnecting a device
                // and scanner callback timing.
                return;
            }

            d.UpdateDevice(dev);
            d.Update(adv.Rssi, ts, ad);
            // A new device goes before the first entry whose RSSI plus the tolerance is below its
            // own. For example, with [-40, -60, -80] and a new -65, only -80 + 10 = -70 < -65
            // holds, so the list becomes [-40, -60, -65, -80].
            var idx = this.Devices.IndexOf(d);
            if (idx == -1)
            {
                idx = 0;
                while (idx < this.Devices.Count)
                {
                    if (this.Devices[idx].Rssi + RSSI_TOLERANCE < d.Rssi)
                    {
                        break;
                    }
                    idx++;
                }
                this.Devices.Insert(idx, d);
            }
            else if (idx > 0 && this.Devices[idx - 1].Rssi + RSSI_TOLERANCE < d.Rssi)
            {
                var newIndex = idx - 1;
                while (newIndex > 0 && this.Devices[newIndex - 1].Rssi + RSSI_TOLERANCE < d.Rssi)
                {
                    newIndex--;
                }

                this.Devices.Move(idx, newIndex);
            }
            else if (idx < this.Devices.Count - 1 && this.Devices[idx + 1].Rssi - RSSI_TOLERANCE > d.Rssi)
            {
                var newIndex = idx + 1;
                while (newIndex < this.Devices.Count - 1 && this.Devices[newIndex + 1].Rssi - RSSI_TOLERANCE > d.Rssi)
                {
                    newIndex++;
                }

                this.Devices.Move(idx, newIndex);
            }
        }

        void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var d = (Device)sender;
            switch (e.PropertyName)
            {
                case nameof(Device.Focused):
                case nameof(Device.State):
                    // A Lost device leaves the visible list only when unfocused; a focused one
                    // stays until it is unfocused.
                    if (d.State == DeviceState.Lost && !d.Focused)
                    {
                        this.Devices.Remove(d);
                    }

                    this.Schedule();
                    break;
            }
        }
        
        /// <summary>
        /// Walks Devices from strongest to weakest. Ready devices are always processed, New and
        /// Disconnected ones only when focused, and Failed and Lost ones are skipped. Every other
        /// state counts as in progress.
        /// </summary>
        void Schedule()
        {
            if (!this.enabled)
            {
                // DeviceManager not active
                this.StopScanning();
                return;
            }

            var connCount = 0;
            foreach (var x in this.Devices)
            {
                var process = false;
                switch (x.State)
                {
                    case DeviceState.New:
                    case DeviceState.Disconnected:
                        // Initial state is transitional to allow device to be ultimately removed.
                        process = x.Focused;
                        break;

                    case DeviceState.Ready:
                        process = true;
                        break;

                    case DeviceState.Failed:
                    case DeviceState.Lost:
                        break;

                    default:
                        connCount++;
                        break;
                }

                if (process)
                {
                    // Stop scan while connecting to the device.
                    connCount++;
                    // Scanning stays off while any device is in progress, since connCount is then
                    // above zero.
                    this.StopScanning();
                    // ProcessAsync sets Connecting before its first await, which re-enters
                    // Schedule through State. By then this device already counts as in progress.
                    x.ProcessAsync();
                }

                // Eligible devices past the limit wait for a later Schedule call.
                if (connCount >= MAX_CONNECT)
                {
                    break;
                }
            }

            // Scanning resumes only when nothing counts as in progress, the adapter is on, and no
            // scan is already running.
            if (connCount == 0 && this.scanner == null && this.readyAdapter != null)
            {
                // No devices that can still be processed, resume scanning.
                this.StartScanning(this.readyAdapter);
            }
        }
    }
}
