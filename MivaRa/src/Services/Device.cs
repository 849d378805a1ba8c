/*
 * Models one BLE device from discovery through connection. Advertisements feed Update, which
 * refreshes Rssi, resets LastSeen and restarts a one-second timer that marks the device Lost after
 * 30 silent seconds. A one-shot constructor timer moves a New device to Ready after 5 seconds.
 * ProcessAsync connects, builds the characteristic map that TryGetCharacteristic reads, and runs
 * InterrogateAsync. While Focused, it stays connected until a property change after focus loss
 * completes _tcsDone. Every setter goes through OnPropertyChanged, which listeners use to
 * reschedule. Subclasses hook in through UpdateData, the OnConfig methods and
 * HandleConnectedAsync.
 */
using HiveBluetooth;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MivaRa.Services
{
    public class Device : INotifyPropertyChanged
    {
        IBleDevice _bleDevice;
        /// <summary>
        /// Holds each service UUID with its characteristics keyed by UUID. It stays null until
        /// ProcessAsync first finishes discovery.
        /// </summary>
        Dictionary<Guid, (IBleService service, IDictionary<Guid, IBleCharacteristic> chars)> _services;

        IBleCharacteristic _chConfig;
        /// <summary>
        /// Non-null only while ProcessAsync waits for focus to be lost. Setting a result or an
        /// exception on it ends that wait.
        /// </summary>
        TaskCompletionSource<bool> _tcsDone;
        bool focused;
        DeviceState state;
        int rssi;
        Version version;
        decimal voltage;
        int lastSeen;
        /// <summary>
        /// Bumped by StopTimer and RestartTimer. A running timer callback that finds a different
        /// value stops itself.
        /// </summary>
        int _timerGeneration;
        /// <summary>
        /// Bumped on each interrogation, so notification handlers subscribed during an earlier
        /// connection stop applying data.
        /// </summary>
        int _configGeneration;

        public Device()
        {
            // The callback returns false, so it runs once. After 5 seconds a device still New
            // becomes Ready, and that State change notifies listeners. Devices already in another
            // state are left alone.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (this.State == DeviceState.New)
                {
                    this.State = DeviceState.Ready;
                }

                return false;
            });
        }

        public IBleDevice BleDevice
        {
            get
            {
                return this._bleDevice;
            }
        }

        protected IBleCharacteristic ConfigurationCharacteristic
        {
            get
            {
                return this._chConfig;
            }
        }

        /// <summary>
        /// Attempt to retreive a GATT characteristic.
        /// </summary>
        /// <param name="svcId">Service UUID.</param>
        /// <param name="charId">Characteristic UUID.</param>
        /// <param name="characteristic">Receives characteristic</param>
        /// <returns><c>true</c> if characteristic was retrieved, otherwise <c>false</c>.</returns>
        public bool TryGetCharacteristic(Guid svcId, Guid charId, out IBleCharacteristic characteristic)
        {
            // Clears the out value first, so it is null on every false path, including when
            // discovery has not run yet.
            characteristic = null;
            return this._services != null
                && this._services.TryGetValue(svcId, out var s)
                && s.chars.TryGetValue(charId, out characteristic);
        }

        protected void SetConfiguration(char type, string value)
        {
            // Non-ASCII characters are encoded as '?'.
            this.SetConfiguration(type, Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// async void: a failed write ends ProcessAsync's wait, which leaves the device Failed.
        /// Nothing is sent when no configuration characteristic was found.
        /// </summary>
        protected async void SetConfiguration(char type, byte[] value)
        {
            // Copied to a local because the finally block of ProcessAsync can null the field while
            // this write is pending.
            var ch = this._chConfig;
            if (ch != null)
            {
                // The frame is the type character as one byte, then the value. For example, 'A'
                // with {1, 2} gives {0x41, 1, 2}.
                var d = new byte[1 + value.Length];
                d[0] = (byte)type;
                value.CopyTo(d, 1);
                try
                {
                    await ch.WriteWithoutResponseAsync(d);
                }
                catch (Exception error)
                {
                    // When ProcessAsync is not waiting, _tcsDone is null and the error is dropped.
                    this._tcsDone?.TrySetException(error);
                }
            }
        }

        #region Properties

        public bool Focused
        {
            get
            {
                return this.focused;
            }
            set
            {
                // Setting an equal value returns early, so it raises no notification and does not
                // release a pending _tcsDone.
                if (this.focused == value)
                {
                    return;
                }

                // The before and after values go to OnPropertyChanged for overrides; the base
                // implementation ignores them.
                var before = this.Focused;
                this.focused = value;
                var after = this.Focused;
                this.OnPropertyChanged(nameof(Focused), before, after);
            }
        }

        public DeviceState State
        {
            get
            {
                return this.state;
            }
            private set
            {
                if (this.state == value)
                {
                    return;
                }

                var before = this.State;
                this.state = value;
                var after = this.State;
                this.OnPropertyChanged(nameof(State), before, after);
            }
        }

        public int Rssi
        {
            get
            {
                return this.rssi;
            }
            private set
            {
                if (this.rssi == value)
                {
                    return;
                }

                var before = this.Rssi;
                this.rssi = value;
                var after = this.Rssi;
                this.OnPropertyChanged(nameof(Rssi), before, after);
            }
        }

        public Version Version
        {
            get
            {
                return this.version;
            }
            private set
            {
                // System.Version's == compares values, so an equal version read again raises
                // nothing.
                if (this.version == value)
                {
                    return;
                }

                var bvs = this.VersionString;
                var bv = this.Version;
                this.version = value;
                var avs = this.VersionString;
                var av = this.Version;
                // VersionString is derived from Version, so both notifications are raised.
                this.OnPropertyChanged(nameof(VersionString), bvs, avs);
                this.OnPropertyChanged(nameof(Version), bv, av);
            }
        }

        public string VersionString
        {
            get
            {
                return this.Version?.ToString();
            }
        }

        public decimal Voltage
        {
            get
            {
                return this.voltage;
            }
            protected set
            {
                if (this.voltage == value)
                {
                    return;
                }

                var before = this.Voltage;
                this.voltage = value;
                var after = this.Voltage;
                this.OnPropertyChanged(nameof(Voltage), before, after);
            }
        }

        public int LastSeen
        {
            get
            {
                return this.lastSeen;
            }
            private set
            {
                if (this.lastSeen == value)
                {
                    return;
                }

                var before = this.LastSeen;
                this.lastSeen = value;
                var after = this.LastSeen;
                this.OnPropertyChanged(nameof(LastSeen), before, after);
            }
        }

        #endregion // Properties

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every change raised while the device is unfocused completes _tcsDone with true. The
        /// focus wait in ProcessAsync therefore ends at the first change after focus is lost,
        /// normally the Focused change itself.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName, object before, object after)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (!this.Focused && this._tcsDone != null)
            {
                this._tcsDone?.TrySetResult(true);
            }
        }

        public override string ToString()
        {
            // When the UUID starts with the all-zero prefix, only its last 12 hex digits are kept,
            // in upper case.
            var n = this.BleDevice?.Uuid.ToString() ?? "(null)";
            if (n.StartsWith("00000000-0000-0000-0000-"))
            {
                n = n.Substring(24).ToUpperInvariant();
            }

            return n;
        }

        internal void UpdateDevice(IBleDevice bleDev)
        {
            // Compares references, so only a different device instance replaces the stored one.
            if (this._bleDevice == bleDev)
            {
                return;
            }

            this._bleDevice = bleDev;
        }

        internal void Update(int rssi, int scanTime, AdvertisementData data)
        {
            this.Rssi = rssi;
            this.LastSeen = 0;
            // A new advertisement revives a Failed or Lost device to Ready. That State change lets
            // the manager schedule it again.
            if (this.State == DeviceState.Failed || this.State == DeviceState.Lost)
            {
                this.State = DeviceState.Ready;
            }

            // Only Ready devices restart the silence timer, so a device being connected or
            // interrogated is never marked Lost. Ready must be set first, because RestartTimer
            // does nothing for Lost.
            if (this.State == DeviceState.Ready)
            {
                this.RestartTimer();
            }

            var sd = data?.SensorData;
            if (sd != null)
            {
                this.UpdateData(sd);
            }
        }

        internal virtual void UpdateData(SensorData data)
        {
        }

        internal virtual void UpdateData(byte[] data)
        {
        }

        internal void StopTimer()
        {
            this._timerGeneration++;
        }

        internal void RestartTimer()
        {
            // Lost devices get no timer until an advertisement first sets them back to Ready.
            if (this.State != DeviceState.Lost)
            {
                // Each timer captures its generation; only the callback matching the current
                // _timerGeneration keeps counting.
                var t = ++this._timerGeneration;
                // Xamarin.Forms repeats the callback every second for as long as it returns true.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    return this.Timer(t);
                });
            }
        }

        bool Timer(int timer)
        {
            if (this._timerGeneration != timer)
            {
                // Timer was reset (probably associated with new scan).
                return false;
            }

            // LastSeen counts the seconds since the last advertisement. For example, after a last
            // advertisement at t=0, ticks 1 to 29 keep counting, and tick 30 sets Lost and stops
            // the timer.
            if (++this.LastSeen == 30)
            {
                this.State = DeviceState.Lost;
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Started by the manager's scheduler. It sets Connecting before its first await, so that
        /// change is raised synchronously to the caller. Exceptions from any step end in Failed,
        /// and the finally block clears the configuration characteristic and starts a disconnect
        /// without awaiting it.
        /// </summary>
        public async void ProcessAsync()
        {
            // Stops the silence timer so the device cannot be marked Lost during the connection.
            this.StopTimer();
            IBleConnection connection = null;
            try
            {
                this.State = DeviceState.Connecting;
                connection = await this.BleDevice.ConnectAsync(10000);
                if (connection == null)
                {
                    this.State = DeviceState.Failed;
                    return;
                }
                this.State = DeviceState.Discovering;
                // The map is filled completely before it is assigned, so TryGetCharacteristic
                // never sees it half built. ToDictionary throws on a duplicate characteristic UUID
                // within a service, which ends in Failed.
                var services = new Dictionary<Guid, (IBleService service, IDictionary<Guid, IBleCharacteristic> chars)>();
                foreach (var svc in await connection.GetServicesAsync())
                {
                    var chars = await svc.GetCharacteristicsAsync();
                    services[svc.Uuid] = (service: svc, chars: chars.ToDictionary(ch => ch.Uuid));
                }

                this._services = services;

                this.State = DeviceState.Interrogating;
                await this.InterrogateAsync();

                // Unfocused devices disconnect right after interrogation and end as Disconnected,
                // which the scheduler only processes again when they are focused.
                if (this.Focused)
                {
                    this.State = DeviceState.Connected;
                    await this.HandleConnectedAsync();

                    // Checked again because focus can be lost during HandleConnectedAsync.
                    if (this.Focused)
                    {
                        // Device has focus, wait until focus is lost.
                        this._tcsDone = new TaskCompletionSource<bool>();
                        // A result ends the wait normally. An exception set by a failed write or a
                        // notification error makes this await throw, so the device ends Failed.
                        await this._tcsDone.Task;
                        this._tcsDone = null;
                    }
                }

                this.State = DeviceState.Disconnected;
            }
            catch (Exception error)
            {
                this.State = DeviceState.Failed;
                Console.WriteLine("Device Processing Crashed: " + error);
            }
            finally
            {
                this._chConfig = null;
                connection?.DisconnectAsync();
            }
        }

        /// <summary>
        /// Interrogate device to retrieve basic device profile.
        /// </summary>
        protected virtual async Task InterrogateAsync()
        {
            // Get firmware version (if supported)
            this.Version = null;
            if (this.TryGetCharacteristic(Guids.svcOTA, Guids.chOTAVersion, out var ver))
            {
                var v = await ver.ReadAsync();
                if (v != null && v.Length == 4)
                {
                    // The four bytes are read in reverse order; for example, {4, 3, 2, 1} becomes
                    // 1.2.3.4.
                    this.Version = new Version(v[3], v[2], v[1], v[0]);
                }
            }

            // Subscribe to configuration notifications (if supported)
            if (this.TryGetCharacteristic(Guids.svcHive, Guids.chConfig, out this._chConfig))
            {
                // Transition to configuration mode.
                this.OnConfigReset();
                // The handler below captures this generation and ignores notifications once a
                // newer interrogation has started.
                var config = ++this._configGeneration;

                // Read current configuration
                var initConfigRead = new Subject<bool>();
                // Each non-empty notification is passed to OnConfigApply. An empty one, or one
                // from a stale generation, completes initConfigRead. An error on the notification
                // stream faults the focus wait, and completion of the stream ends it with false.
                this._chConfig.Notifications().Subscribe(data =>
                {
                    if (this._configGeneration != config)
                    {
                        initConfigRead.OnCompleted();
                    }
                    else if (data.Length == 0)
                    {
                        // Empty configuration, indicates no configuration value.
                        initConfigRead.OnCompleted();
                    }
                    else
                    {
                        this.OnConfigApply(data);
                    }
                },
                error => this._tcsDone?.TrySetException(error),
                () => this._tcsDone?.TrySetResult(false));

                // The subject never emits a value, so this finishes with false when the subject
                // completes. A Subject keeps its completion, so an early empty notification still
                // releases it. With no empty notification within 5 seconds, Timeout throws and
                // ProcessAsync ends in Failed.
                await initConfigRead.Timeout(TimeSpan.FromSeconds(5)).FirstOrDefaultAsync();

                // Configuration step is done.
                this.OnConfigDone();
            }
        }

        protected virtual void OnConfigReset()
        {
        }

        protected virtual void OnConfigApply(byte[] data)
        {
        }

        protected virtual void OnConfigDone()
        {
        }

        protected virtual Task HandleConnectedAsync()
        {
            // With the default, Connected moves straight on to waiting for focus loss.
            return Task.CompletedTask;
        }
    }
}
