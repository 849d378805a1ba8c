/*
 * Tracks one Bluetooth LE peripheral. Scan updates feed its signal strength, sensor data and a
 * seen-counter, while ProcessAsync connects, discovers services and reads version, product and
 * configuration. It then holds the link while the device is focused, or until a pending firmware
 * image has been flashed. Each property setter raises change events for its derived properties as
 * well, and OnPropertyChanged writes mapped configuration properties back while Connected,
 * otherwise waking the processing loop. SetConfiguration and GetDiagnosticsAsync act only from
 * Connected and move State away from it, so neither starts while the other holds the state.
 * Generation counters let stale timers and stale notification subscriptions stop themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reactive.Subjects;
using MivaRa.Models;
using System.Collections;
using Xamarin.Forms;
using MivaRa.Helpers;
using MivaRa.Extensions;
using MivaRa.Managers;
using MivaRa.Devices.Data;
using System.ComponentModel;
using HiveBluetooth;

namespace MivaRa.Devices
{
    /// <summary>
    /// Observable model of one device; derived properties such as StateDisplay, ConnectionRequired
    /// and RssiPercentage get their change events from the setters of the properties they read.
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        #region Ready timer

        /// <summary>
        /// One-shot promotion: returning false from the callback stops the platform timer after its
        /// single run, and a device already moved past None by other code is left alone.
        /// </summary>
        internal void StartReadyTimer()
        {
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(4), () =>
            {
                if (State == DeviceState.None)
                    State = DeviceState.Ready;
                return false;
            });
        }

        #endregion

        // Bluetooth
        #region Variables

        private IBleDevice _bleDevice;
        /// <summary>
        /// Service UUID mapped to the service and its characteristics by UUID; it is filled once
        /// per connection in ProcessAsync and read through TryGetCharacteristic.
        /// </summary>
        private Dictionary<Guid, (IBleService, IDictionary<Guid, IBleCharacteristic>)> _services;
        /// <summary>
        /// Configuration characteristic chosen by InterrogateAsync (version 2 preferred over
        /// version 1); it is cleared in ProcessAsync's finally block, which makes SetConfiguration
        /// a no-op.
        /// </summary>
        private IBleCharacteristic _chConfig;
        /// <summary>
        /// Signal for the wait in ProcessAsync: true re-checks ConnectionRequired, false leaves the
        /// loop, and an exception makes the run Failed.
        /// </summary>
        private TaskCompletionSource<bool> _tcsWake;
        /// <summary>
        /// Pending firmware image; while it is set, ConnectionRequired is true, and the upgrade
        /// branch consumes it.
        /// </summary>
        private byte[] _updateImage;
        #endregion

        #region Properties

        public IBleDevice BleDevice => _bleDevice;
        protected IBleCharacteristic ConfigurationCharacteristic => _chConfig;

        /// <summary>
        /// Returns false without throwing when discovery has not run yet, when the service is
        /// absent or when the characteristic is absent.
        /// </summary>
        public bool TryGetCharacteristic(Guid svcId, Guid charId, out IBleCharacteristic characteristic)
        {
            characteristic = null;
            return _services != null && _services.TryGetValue(svcId, out var svc) && svc.Item2.TryGetValue(charId, out characteristic);
        }
        #endregion

        #region Logic

        private const int MinRssi = -90;
        private const int MaxRssi = -30;
        private const int RssiPercentageLimit = 1;

        private const int WriteSectorSize = 2048;

        /// <summary>
        /// Frames a value for whichever configuration characteristic was found and sends it without
        /// waiting for a response; a change made while State is not Connected, including during an
        /// earlier write, is not sent.
        /// </summary>
        protected async void SetConfiguration(ConfigKey ck, ReadOnlyMemory<byte> value)
        {
            if (_chConfig == null || State != DeviceState.Connected)
                return;

            byte[] rec;

            // Version 1 framing is keyed by a single legacy byte, and a key without a legacy ID
            // cannot be sent on it.
            if (_chConfig.Uuid == Guids.chConfig)
            {
                if (ck.LegacyID is byte id)
                {
                    // Three layouts, with the value always copied to the end: id 0 with 16 bytes
                    // sends the value alone; a 15-byte value gets a zero byte and then the id (17
                    // bytes); any other length gets the id and then the value, so a 2-byte value
                    // becomes 3 bytes.
                    if (id == 0 && value.Length == 16)
                        rec = new byte[16];
                    else if (value.Length == 15)
                    {
                        rec = new byte[2 + value.Length];
                        rec[1] = id;
                    }
                    else
                    {
                        rec = new byte[1 + value.Length];
                        rec[0] = id;
                    }
                }
                else
                    return;
            }
            else if (_chConfig.Uuid == Guids.chConfig2)
            {
                // Version 2 prefixes a 4-byte little-endian key, so an ID of 0x00000102 is sent as
                // 02 01 00 00 followed by the value.
                rec = new byte[4 + value.Length];
                UInt32 sendID = ck.ID;
                rec[0] = (byte)sendID;
                rec[1] = (byte)(sendID >> 8);
                rec[2] = (byte)(sendID >> 16);
                rec[3] = (byte)(sendID >> 24);
            }
            else
                return;

            value.CopyTo(rec.AsMemory(rec.Length - value.Length, value.Length));

            // Leaving Connected here also stops the State change event from triggering another
            // configuration write.
            State = DeviceState.Configuring;
            Configurable = false;

            try
            {
                await _chConfig.WriteWithoutResponseAsync(rec);
            }
            catch (Exception ex)
            {
                // A failed write ends the processing loop, which leaves the device Failed.
                _tcsWake?.TrySetException(ex);
            }

            // Returns to Connected only when nothing else moved the state during the write, for
            // example the processing loop failing or disconnecting.
            if (State == DeviceState.Configuring)
            {
                Configurable = true;
                State = DeviceState.Connected;
            }
        }
        #endregion

        #region Public properties

        bool focused;
        public bool Focused
        {
            get => focused;
            set
            {
                if (focused == value)
                    return;

                // Reads ConnectionRequired before and after the change so that listeners see both
                // transitions, and the processing loop is woken to connect or disconnect
                // accordingly.
                var before_focused = Focused;
                var before_cr = ConnectionRequired;
                focused = value;
                var after_cr = ConnectionRequired;
                OnPropertyChanged(nameof(ConnectionRequired), before_cr, after_cr);
                var after_focused = Focused;
                OnPropertyChanged(nameof(Focused), before_focused, after_focused);
            }
        }

        DeviceState state;
        public DeviceState State
        {
            get => state;
            private set
            {
                if (state == value)
                    return;

                // StateDisplay includes the state name, so its event is raised alongside State.
                var before_state = State;
                var before_sd = StateDisplay;
                state = value;
                var after_sd = StateDisplay;
                OnPropertyChanged(nameof(StateDisplay), before_sd, after_sd);
                var after_state = State;
                OnPropertyChanged(nameof(State), before_state, after_state);
            }
        }

        int upgradeProgress;
        public int UpgradeProgress
        {
            get => upgradeProgress;
            private set
            {
                if (upgradeProgress == value)
                    return;

                // Progress appears in StateDisplay while Upgrading, so each percentage step also
                // refreshes the displayed text.
                var before_value = UpgradeProgress;
                var before_sd = StateDisplay;
                upgradeProgress = value;
                var after_sd = StateDisplay;
                OnPropertyChanged(nameof(StateDisplay), before_sd, after_sd);
                var after_value = UpgradeProgress;
                OnPropertyChanged(nameof(UpgradeProgress), before_value, after_value);
            }
        }

        /// <summary>
        /// Gives the translated state name, and while Upgrading appends the percentage, for example
        /// the Upgrading name followed by " (42%)".
        /// </summary>
        public string StateDisplay
        {
            get
            {
                var result = EnumTranslator.Translate(State);
                if (State == DeviceState.Upgrading)
                    result = $"{result} ({UpgradeProgress}%)";
                return result;
            }
        }

        private byte[] address;
        public byte[] Address
        {
            get => address;
            private set
            {
                // Arrays are compared by reference here, so assigning a new array with the same
                // bytes still counts as a change and raises the events.
                if (Equals(Address, value))
                    return;

                var before_value = Address;
                var before_hasAddress = HasAddress;
                address = value;
                var after_hasAddress = HasAddress;
                OnPropertyChanged(nameof(HasAddress), before_hasAddress, after_hasAddress);
                // The subclass hook runs after HasAddress is announced and before Address itself
                // is announced.
                OnAddressChanged();
                var after_value = Address;
                OnPropertyChanged(nameof(Address), before_value, after_value);
            }
        }
        public bool HasAddress => Address != null;

        int rssi = -129;
        public int Rssi
        {
            get => rssi;
            private set
            {
                if (rssi == value)
                    return;

                // The percentage and warning both derive from Rssi, so all three events are raised
                // from this one assignment.
                var before_value = Rssi;
                var before_percentage = RssiPercentage;
                var before_warning = RssiWarning;
                rssi = value;
                var after_percentage = RssiPercentage;
                OnPropertyChanged(nameof(RssiPercentage), before_percentage, after_percentage);
                var after_warning = RssiWarning;
                OnPropertyChanged(nameof(RssiWarning), before_warning, after_warning);
                var after_value = Rssi;
                OnPropertyChanged(nameof(Rssi), before_value, after_value);
            }
        }
        /// <summary>
        /// The reading is scaled between MinRssi and MaxRssi; RssiWarning turns on at 1 percent or
        /// below.
        /// </summary>
        public int RssiPercentage => Rssi.ToPercentage(MinRssi, MaxRssi);
        public bool RssiWarning => RssiPercentage <= RssiPercentageLimit;

        bool configurable;
        public bool Configurable
        {
            get => configurable;
            private set
            {
                if (configurable == value)
                    return;

                var before_value = Configurable;
                var before_AdminConfigurable = AdminConfigurable;
                configurable = value;
                var after_AdminConfigurable = AdminConfigurable;
                OnPropertyChanged(nameof(AdminConfigurable), before_AdminConfigurable, after_AdminConfigurable);
                OnConfigurableChanged();
                var after_value = Configurable;
                OnPropertyChanged(nameof(Configurable), before_value, after_value);
            }
        }
        /// <summary>
        /// Also depends on the admin login, which raises no event here; this property is
        /// re-announced only when Configurable changes.
        /// </summary>
        public bool AdminConfigurable => Configurable && AdminManager.Instance.IsLoggedIn;

        int configVersion;
        public int ConfigVersion
        {
            get => configVersion;
            private set
            {
                if (configVersion == value)
                    return;

                var before_value = ConfigVersion;
                configVersion = value;
                var after_value = ConfigVersion;
                OnPropertyChanged(nameof(ConfigVersion), before_value, after_value);
            }
        }


        Version version;
        public Version Version
        {
            get => version;
            private set
            {
                if (version == value)
                    return;
                var before_value = Version;
                var before_str = VersionString;
                version = value;
                var after_str = VersionString;
                OnPropertyChanged(nameof(VersionString), before_str, after_str);
                var after_value = Version;
                OnPropertyChanged(nameof(Version), before_value, after_value);
            }
        }
        /// <summary>
        /// Null until InterrogateAsync reads a valid 4-byte version.
        /// </summary>
        public string VersionString => Version?.ToString();

        private Guid productId;
        public Guid Product
        {
            get => productId;
            protected set
            {
                if (productId == value)
                    return;
                var before_value = Product;
                productId = value;
                var after_value = Product;
                OnPropertyChanged(nameof(Product), before_value, after_value);
            }
        }

        private SensorData data;
        public SensorData Data
        {
            get => data;
            protected set
            {
                if (Equals(data, value))
                    return;
                var before_value = Data;
                data = value;
                var after_value = Data;
                OnPropertyChanged(nameof(Data), before_value, after_value);
            }
        }

        int lastSeen;
        public int LastSeen
        {
            get => lastSeen;
            private set
            {
                if (lastSeen == value)
                    return;
                var before_value = LastSeen;
                lastSeen = value;
                var after_value = LastSeen;
                OnPropertyChanged(nameof(LastSeen), before_value, after_value);
            }
        }

        /// <summary>
        /// Either being focused or having a firmware image pending keeps ProcessAsync connected;
        /// this value is the loop condition there.
        /// </summary>
        public bool ConnectionRequired => Focused || _updateImage != null;

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Runs for every property change: listeners are notified, a mapped configuration property
        /// is written to the device only while Connected, and while unfocused the processing loop
        /// is woken so it can drop a connection that is no longer needed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName, object before, object after)
        {
            FirePropertyChanged(propertyName);

            // update the property on the device
            if (State == DeviceState.Connected)
                if (ConfigMap.TryGetProperty(propertyName, out var prop))
                    SetConfiguration(prop.Key, prop.Key.Serialize(this));

            if (!Focused)
                WakeProcessor();
        }

        protected virtual void OnConfigurableChanged()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Shortens UUIDs whose first 24 characters are zeros to their last 12 digits, for example
        /// a UUID ending in 0000a1b2c3d4 shows as 0000A1B2C3D4; any other UUID is shown in full.
        /// </summary>
        public override string ToString()
        {
            var id = BleDevice?.Uuid.ToString() ?? "(null)";
            if (id.StartsWith("00000000-0000-0000-0000-"))
                id = id.Substring(24).ToUpperInvariant();

            return id;
        }

        /// <summary>
        /// Swapping the underlying device keeps an already known address, so the address is taken
        /// from the hardware only the first time.
        /// </summary>
        internal void UpdateDevice(IBleDevice bleDev)
        {
            if (_bleDevice == bleDev)
                return;

            _bleDevice = bleDev;
            if (Address == null)
                Address = bleDev.HardwareAddress;
        }

        /// <summary>
        /// Called for each scan sighting. A reading of 127 leaves Rssi unchanged, while each
        /// sighting resets LastSeen and revives a Failed or Lost device to Ready. The sensor data
        /// is combined with the current value using SensorData's + operator, not replaced.
        /// </summary>
        internal void Update(int rssi, int scanTime, AdvertisementData data)
        {
            if (rssi != 127)
                Rssi = rssi;
            LastSeen = 0;
            if (State == DeviceState.Failed || State == DeviceState.Lost)
                State = DeviceState.Ready;
            if (State == DeviceState.Ready)
                RestartTimer();

            Data += data?.SensorData;
        }

        /// <summary>
        /// Bumping the generation makes any running timer callback see a mismatch on its next tick
        /// and stop.
        /// </summary>
        internal void StopTimer() => _timerGeneration++;
        internal void RestartTimer()
        {
            if (State == DeviceState.Lost)
                return;

            // Each restart starts a new 1-second timer and makes the previous timer's callback
            // stop on its next tick.
            var tm = ++_timerGeneration;
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () => Timer(tm));
        }
        /// <summary>
        /// Counts seconds since the last sighting; at the 30th tick without an Update call the
        /// device becomes Lost and the timer stops, for example Update at 0 s and silence until 30
        /// s.
        /// </summary>
        private bool Timer(int timer)
        {
            if (_timerGeneration != timer)
                return false;

            LastSeen++;
            if (LastSeen == 30)
            {
                State = DeviceState.Lost;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one full connection session. Every exit, including the early returns, passes
        /// through the finally block, which disconnects any connection still held and clears the
        /// configuration state.
        /// </summary>
        public async void ProcessAsync()
        {
            StopTimer(); // ensure we don't time out while processing

            IBleConnection connection = null;
            try
            {
                State = DeviceState.Connecting;
                connection = await BleDevice.ConnectAsync(12000);

                if (connection == null)
                {
                    State = DeviceState.Failed;
                    return; // give up
                }

                // The negotiated size bounds the firmware chunk size below.
                var connectionMaxWrite = await connection.RequestMaximumWriteAsync(240);

                State = DeviceState.Discovering;
                var services = new Dictionary<Guid, (IBleService, IDictionary<Guid, IBleCharacteristic>)>();
                var svcs = await connection.GetServicesAsync();
                // Every characteristic of every service is fetched before anything else runs, so
                // TryGetCharacteristic sees the complete set afterwards.
                foreach (var svc in svcs)
                    services[svc.Uuid] = (svc, (await svc.GetCharacteristicsAsync()).ToDictionary(ch => ch.Uuid));
                _services = services;

                if (_updateImage == null)
                {
                    State = DeviceState.Interrogating;
                    // Builds a 6-byte address from bytes 0-2 and 5-7 of the system ID and stores
                    // it on the BLE device too.
                    if (Address == null && TryGetCharacteristic(Guids.svcDevInfo, Guids.chSystemId, out var chSysId))
                    {
                        var v = await chSysId.ReadAsync();
                        Address = BleDevice.HardwareAddress = new byte[] { v[0], v[1], v[2], v[5], v[6], v[7] };
                    }

                    await InterrogateAsync();

                    // An unfocused device without a pending image skips the loop and disconnects
                    // right after interrogation.
                    if (ConnectionRequired)
                    {
                        State = DeviceState.Connected;
                        await HandleConnectedAsync();
                    }
                }

                // Loop while required to maintain connection
                while (ConnectionRequired)
                {
                    // A fresh completion source for each pass, so that a wake left over from the
                    // previous pass is not consumed again.
                    _tcsWake = new TaskCompletionSource<bool>();

                    if (_updateImage != null)
                    {
                        // Without the OTA control characteristic the image is discarded, because
                        // the upgrade cannot proceed.
                        if (!TryGetCharacteristic(Guids.svcOTA, Guids.chOTAControl, out IBleCharacteristic chCtl))
                        {
                            _updateImage = null;
                            State = DeviceState.Failed;
                            return;
                        }

                        BleDevice.InvalidateServiceCache();

                        // When the data characteristic is absent, writing 0 to control resets the
                        // device and the image stays pending, so ConnectionRequired remains true
                        // and a later run can take this branch again.
                        if (!TryGetCharacteristic(Guids.svcOTA, Guids.chOTAData, out IBleCharacteristic chData))
                        {
                            State = DeviceState.Resetting;
                            await chCtl.WriteAsync(new byte[1]);
                            return;
                        }

                        State = DeviceState.Upgrading;
                        UpgradeProgress = 0;
                        var img = _updateImage;
                        _updateImage = null; // consume it!
                        await chCtl.WriteAsync(new byte[1]); // start the OTA upgrade
                        // Flash is tracked in 2048-byte sectors, and erasedUpTo marks the end of
                        // the region written so far without waiting.
                        var erasedUpTo = WriteSectorSize;
                        var len = img.Length;
                        // Chunks are at most 160 bytes, limited by the negotiated size and rounded
                        // down to a multiple of 4; for example a limit of 182 gives 180 → 160, and
                        // 150 gives 148.
                        var maxWrite = Math.Min(160, connectionMaxWrite);
                        maxWrite = maxWrite & ~3;

                        // Ceiling division: a 1000-byte image in 160-byte chunks needs 7 chunks,
                        // the last one 40 bytes long.
                        var count = (len + maxWrite - 1) / maxWrite;
                        for (int i = 0; i < count; i++)
                        {
                            int ofs = i * maxWrite;
                            int size = Math.Min(maxWrite, len - ofs);

                            var data = img.Sub(ofs, size);

                            // A chunk reaching within 256 bytes of erasedUpTo is written with a
                            // response and advances the mark by one sector. With 160-byte chunks,
                            // chunk 11 (offset 1760, 1760+160+256 = 2176 > 2048) is the first one
                            // acknowledged, and chunk 24 is the next.
                            if (ofs + size + 256 > erasedUpTo) // within preErase sectors
                            {
                                await chData.WriteAsync(data);
                                erasedUpTo += WriteSectorSize;
                            }
                            else
                                await chData.WriteWithoutResponseAsync(data);
                            // Integer percentage after each chunk; with 3 chunks it reads 33, 66
                            // and then 100.
                            UpgradeProgress = ((i + 1) * 100) / count;
                        }

                        await chCtl.WriteAsync(new byte[] { 3 }); // indicate stop
                        await connection.DisconnectAsync();
                        connection = null;

                        // The upgrade ends the session directly in Ready, without entering
                        // Disconnected.
                        State = DeviceState.Ready;
                        return;
                    }

                    // This waits for WakeProcessor (a property change while not focused, or a new
                    // firmware image), and ConnectionRequired is then checked again, or for the
                    // configuration notifications to fail or to end: the link dropped, so the device
                    // is Disconnected and connected again while it is still required.
                    if (!await _tcsWake.Task)
                        break;
                }

                await connection.DisconnectAsync();
                connection = null;
                State = DeviceState.Disconnected;
            }
            catch (Exception ex)
            {
                // Any exception, including an interrogation timeout or a failure signalled through
                // _tcsWake, ends the session as Failed.
                State = DeviceState.Failed;
                System.Console.WriteLine("Device Processing Crashed: " + ex);
            }
            finally
            {
                Configurable = false;
                _chConfig = null;
                _tcsWake = null;
                connection?.DisconnectAsync();
            }
        }

        /// <summary>
        /// Reads optional version and product data, then subscribes to configuration notifications.
        /// The initial configuration dump ends at the first empty notification, and properties it
        /// did not mention are reset to their defaults.
        /// </summary>
        protected virtual async Task InterrogateAsync()
        {
            Version = null;
            if (TryGetCharacteristic(Guids.svcOTA, Guids.chOTAVersion, out var chVer))
            {
                var v = await chVer.ReadAsync();
                if (v != null && v.Length == 4)
                    Version = new Version(v[3], v[2], v[1], v[0]);
            }
            if (TryGetCharacteristic(Guids.svcOTA, Guids.chOTAProduct, out var chProduct))
            {
                var v = await chProduct.ReadAsync();
                if (v != null && v.Length == 16)
                    Product = new Guid(v);
            }

            // The out argument overwrites _chConfig on each attempt, so version 1 is tried only
            // when version 2 is missing.
            var v2cfg = TryGetCharacteristic(Guids.svcHive, Guids.chConfig2, out _chConfig);
            if (v2cfg || TryGetCharacteristic(Guids.svcHive, Guids.chConfig, out _chConfig))
            {
                ConfigVersion = (_chConfig.Uuid == Guids.chConfig2) ? 2 : 1;

                OnConfigReset();

                // The generation number makes notifications from a subscription made on an earlier
                // connection complete their own subject and be ignored.
                var config = ++_configGeneration;
                var initConfigRead = new Subject<bool>();
                _chConfig.Notifications().Subscribe(
                    data => {
                        if (_configGeneration != config)
                        {
                            initConfigRead.OnCompleted();
                            return;
                        }
                        if (data.Length == 0)
                        {
                            initConfigRead.OnCompleted();
                            return;
                        }

                        // A version 2 block shorter than 4 bytes keeps the key at UInt32.MaxValue
                        // and passes its data unchanged.
                        uint key = UInt32.MaxValue;
                        switch (ConfigVersion)
                        {
                            case 1:
                                // inconvenient endiannness... keyed on first byte..
                                key = data[0];
                                data = data.Sub(1);
                                break;

                            case 2:
                                if (data.Length >= 4)
                                {
                                    key = (UInt32)data[0]
                                        | ((UInt32)data[1] << 8)
                                        | ((UInt32)data[2] << 16)
                                        | ((UInt32)data[3] << 24);
                                    data = data.Sub(4);
                                }
                                break;
                        }

                        // Values read during interrogation are not written back, because State is
                        // not Connected at this point.
                        OnConfigApply(key, data);
                    },
                    error => _tcsWake?.TrySetException(error),
                    () => _tcsWake?.TrySetResult(false)
                );

                // Waits for the empty end-of-dump block; if that block does not arrive within 5
                // seconds, Timeout throws and ProcessAsync reports Failed.
                await initConfigRead.Timeout(TimeSpan.FromSeconds(5)).FirstOrDefaultAsync();

                // any properties that were not read.. reset to default
                OnConfigDone();

                // Setting this after the defaults are applied ensures listeners see a fully
                // populated configuration.
                Configurable = true;
            }
        }

        /// <summary>
        /// Has no effect when no processing loop is waiting, since _tcsWake is null outside
        /// ProcessAsync's loop.
        /// </summary>
        void WakeProcessor() => _tcsWake?.TrySetResult(true);

        /// <summary>
        /// Stores the image and wakes a waiting loop; if no session is running, the image waits for
        /// the next ProcessAsync.
        /// </summary>
        public void UpdateFirmware(byte[] image)
        {
            _updateImage = image;
            WakeProcessor();

        }

        public bool CanRetrieveDiagnostics() => State == DeviceState.Connected && TryGetCharacteristic(Guids.svcHive, Guids.chDiagnosticReport, out _);

        /// <summary>
        /// The subscription is made before the request is written so the first block is not missed.
        /// Timeout allows 5 seconds between notifications. Errors, and an end of the notifications
        /// before the empty block, are stored in the report rather than thrown, and the state
        /// returns to Connected unless the connection ended meanwhile.
        /// </summary>
        public async Task<DiagnosticReport> GetDiagnosticsAsync(byte request)
        {
            // Returns null without changing State when the characteristic is missing or the device
            // is not Connected.
            if (!TryGetCharacteristic(Guids.svcHive, Guids.chDiagnosticReport, out IBleCharacteristic ch))
                return null;

            if (State != DeviceState.Connected)
                return null;
            // Leaving Connected also blocks SetConfiguration until the download ends.
            State = DeviceState.DownloadingDiagnostics;
            try
            {
                List<byte[]> blocks = new List<byte[]>();
                var result = new DiagnosticReport();
                var done = new TaskCompletionSource<object>();
                using (ch.Notifications().Timeout(TimeSpan.FromSeconds(5)).Subscribe(
                    d =>
                    {
                        if (d.Length == 0) // end transmission
                            done.TrySetResult(null);
                        else
                            blocks.Add(d);
                    },
                    error =>
                    {
                        result.Error = error;
                        done.TrySetResult(null);
                    },
                    () =>
                    {
                        result.Error = new System.IO.EndOfStreamException();
                        done.TrySetResult(null);
                    }))
                {
                    await ch.WriteWithoutResponseAsync(new byte[] { request });
                    await done.Task;
                }
                result.Blocks = blocks.ToArray();
                return result;
            }
            finally
            {
                if (State == DeviceState.DownloadingDiagnostics)
                    State = DeviceState.Connected;
            }
        }

        #endregion

        #region Configuration management

        private ConfigMap _configMap;
        /// <summary>
        /// Built on first use from the runtime type, so a subclass gets its own map, which is then
        /// cached for this instance.
        /// </summary>
        public ConfigMap ConfigMap => _configMap ?? (_configMap = ConfigMap.Get(GetType()));

        /// <summary>
        /// Tokens compared by timer callbacks and notification handlers; incrementing one makes
        /// older callbacks stop.
        /// </summary>
        int _timerGeneration, _configGeneration;

        private HashSet<ConfigProperty> _configUnsetProperties;

        void OnConfigReset()
        {
            // Every mapped property starts out unset, and values read from the device remove the
            // properties they cover.
            _configUnsetProperties = new HashSet<ConfigProperty>(ConfigMap.Properties);
        }
        /// <summary>
        /// Keys the map does not know are ignored; a known key deserializes its data into this
        /// object and marks all of its properties as read.
        /// </summary>
        void OnConfigApply(uint key, byte[] data)
        {
            if (ConfigMap.TryGet(key, out var ck))
            {
                ck.Deserialize(this, data);
                foreach (var prop in ck.Properties)
                    _configUnsetProperties?.Remove(prop);
            }

        }
        /// <summary>
        /// Writes each attribute default through reflection, which raises the normal change events,
        /// then drops the set so later notifications do not track it.
        /// </summary>
        void OnConfigDone()
        {
            foreach (var prop in _configUnsetProperties)
                prop.Property.SetValue(this, prop.Attribute.Default);
            _configUnsetProperties = null;
        }
        #endregion

        protected virtual void OnAddressChanged()
        {
        }

        /// <summary>
        /// Subclass hook awaited once the device becomes Connected and before the wait loop begins.
        /// </summary>
        protected virtual Task HandleConnectedAsync()
        {
            return Task.CompletedTask;
        }
    }
}
