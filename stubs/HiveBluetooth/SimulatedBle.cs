// Stand-in for HiveBluetooth, the maker's Bluetooth LE library, and for the phone's radio and the
// devices around it: a simulated radio read from a devices file (JSON). It knows no device: it only
// plays back what the file says and keeps every write, so a run shows what the app sent.
//
// Devices file (hex may hold spaces, ':' or '-'; "" is the empty notification):
// {"devices":[{
//   "name":"gateway",                                   // for the write records; default the uuid
//   "uuid":"00000000-0000-0000-0000-0000000000c1",
//   "address":"0100000000C0",                           // 6 bytes, or left out (null)
//   "rssi":-50, "connectable":true, "maxWrite":185,    // defaults -60, true, 185
//   "advert":{"manufacturerData":"FFFF2A47", "localName":null, "completeLocalName":null},
//   "services":[{"uuid":"...", "characteristics":[{"uuid":"...",
//     "read":"0100",                                   // value of every read; default empty
//     "onSubscribe":["0102",""],                       // sent in order to every new subscriber
//     "repeat":1,                                      // times onSubscribe is sent over; default 1
//     "onWrite":["01"]                                 // sent to the subscribers after each write
//   }]}]}]}
//
// Adverts are sent once a second while a scan runs (the first at once), only while the adapter is
// On. Every callback into the caller (adverts, notifications, completions) is posted to the
// SynchronizationContext current when the call or subscription was made, or runs at once on the
// caller's thread when there is none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace HiveBluetooth
{
    /// <summary>One write the app made, as the radio sent it.</summary>
    public sealed class BleWrite
    {
        public DateTime Time { get; internal set; }
        public string DeviceName { get; internal set; }
        public Guid Device { get; internal set; }
        public Guid Service { get; internal set; }
        public Guid Characteristic { get; internal set; }
        public byte[] Data { get; internal set; }
        public bool WithResponse { get; internal set; }

        public override string ToString() =>
            $"{Time:HH:mm:ss.fff} write {DeviceName} {Service}/{Characteristic} [{Data.Length}]{(Data.Length > 0 ? " " + SimulatedBle.ToHex(Data) : "")}{(WithResponse ? "" : " (no response)")}";
    }

    /// <summary>The phone's Bluetooth: one adapter, the devices of the file around it.</summary>
    public sealed class SimulatedBle : IBle, IBleAdapter
    {
        readonly List<SimDevice> _devices;
        readonly List<BleWrite> _writes = new List<BleWrite>();
        readonly HashSet<Guid> _outOfRange = new HashSet<Guid>();
        readonly List<(IObserver<IBleAdapter> Observer, SynchronizationContext Context)> _adapterObservers = new List<(IObserver<IBleAdapter>, SynchronizationContext)>();
        BleAdapterState _state = BleAdapterState.On;

        SimulatedBle(string json)
        {
            var file = JsonConvert.DeserializeObject<DevicesFile>(json) ?? new DevicesFile();
            _devices = (file.Devices ?? new List<DeviceEntry>()).Select(d => new SimDevice(this, d)).ToList();
        }

        public static SimulatedBle FromFile(string path) => new SimulatedBle(File.ReadAllText(path));

        public static SimulatedBle FromJson(string json) => new SimulatedBle(json);

        /// <summary>Every write so far, oldest first.</summary>
        public IReadOnlyList<BleWrite> Writes { get { lock (_writes) { return _writes.ToArray(); } } }

        /// <summary>Raised on the writer's thread for each write, as it is made.</summary>
        public event EventHandler<BleWrite> Written;

        /// <summary>A device out of range sends no adverts and takes no connection until it is back in range; its open connections drop.</summary>
        public void SetInRange(Guid uuid, bool inRange)
        {
            lock (_outOfRange) { if (inRange) { _outOfRange.Remove(uuid); } else { _outOfRange.Add(uuid); } }
            if (inRange) { return; }
            var connections = _devices.Single(d => d.Uuid == uuid).Connections;
            Connection[] open;
            lock (connections) { open = connections.ToArray(); }
            foreach (var connection in open) { connection.DisconnectAsync(); }
        }

        bool InRange(Guid uuid) { lock (_outOfRange) { return !_outOfRange.Contains(uuid); } }

        /// <summary>The device sends this manufacturer data (hex) from its next advert on; null goes back to the file's advert.</summary>
        public void SetAdvert(Guid uuid, string manufacturerData)
        {
            var device = _devices.Single(d => d.Uuid == uuid);
            device.Advert = new Advertisement(device, device.Entry.Rssi, manufacturerData == null ? device.Entry.Advert ?? new AdvertEntry() : new AdvertEntry { ManufacturerData = manufacturerData });
        }

        /// <summary>Switching it (the phone's Bluetooth on or off) sends the adapter to every WhenAdapterChanges subscriber.</summary>
        public BleAdapterState State
        {
            get { return _state; }
            set
            {
                if (_state == value) { return; }
                _state = value;
                (IObserver<IBleAdapter>, SynchronizationContext)[] observers;
                lock (_adapterObservers) { observers = _adapterObservers.ToArray(); }
                foreach (var (observer, context) in observers) {
                    Deliver(context, () => observer.OnNext(this));
                }
            }
        }

        public IObservable<IBleAdapter> WhenAdapterChanges() => Observable.Create<IBleAdapter>(observer =>
        {
            var entry = (observer, SynchronizationContext.Current);
            lock (_adapterObservers) { _adapterObservers.Add(entry); }
            Deliver(entry.Item2, () => observer.OnNext(this));
            return Disposable.Create(() => { lock (_adapterObservers) { _adapterObservers.Remove(entry); } });
        });

        public IObservable<IBleAdvertisement> Scan() => Observable.Create<IBleAdvertisement>(observer =>
        {
            var context = SynchronizationContext.Current;
            var stopped = false;
            void Send()
            {
                if (stopped || _state != BleAdapterState.On) { return; }
                foreach (var device in _devices) {
                    if (stopped) { return; }
                    lock (_outOfRange) { if (_outOfRange.Contains(device.Uuid)) { continue; } }
                    observer.OnNext(device.Advert);
                }
            }
            Deliver(context, Send);
            var timer = new Timer(_ => Deliver(context, Send), null, 1000, 1000);
            return Disposable.Create(() => { stopped = true; timer.Dispose(); });
        });

        internal void Record(BleWrite write)
        {
            write.Time = DateTime.Now;
            lock (_writes) { _writes.Add(write); }
            Written?.Invoke(this, write);
        }

        internal static void Deliver(SynchronizationContext context, Action action)
        {
            if (context == null) {
                action();
            } else {
                context.Post(_ => action(), null);
            }
        }

        /// <summary>A task that completes (or fails) on the caller's context, or at once without one.</summary>
        internal static Task<T> Complete<T>(Func<T> result)
        {
            var tcs = new TaskCompletionSource<T>();
            Deliver(SynchronizationContext.Current, () =>
            {
                try { tcs.SetResult(result()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        internal static byte[] FromHex(string hex)
        {
            if (hex == null) { return null; }
            var digits = new string(hex.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray());
            var bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        internal static string ToHex(byte[] data) => BitConverter.ToString(data).Replace("-", "");

        #region Devices file

        sealed class DevicesFile
        {
            public List<DeviceEntry> Devices { get; set; }
        }

        internal sealed class DeviceEntry
        {
            public string Name { get; set; }
            public Guid Uuid { get; set; }
            public string Address { get; set; }
            public int Rssi { get; set; } = -60;
            public bool Connectable { get; set; } = true;
            public int MaxWrite { get; set; } = 185;
            public AdvertEntry Advert { get; set; }
            public List<ServiceEntry> Services { get; set; }
        }

        internal sealed class AdvertEntry
        {
            public string ManufacturerData { get; set; }
            public string LocalName { get; set; }
            public string CompleteLocalName { get; set; }
        }

        internal sealed class ServiceEntry
        {
            public Guid Uuid { get; set; }
            public List<CharacteristicEntry> Characteristics { get; set; }
        }

        internal sealed class CharacteristicEntry
        {
            public Guid Uuid { get; set; }
            public string Read { get; set; }
            public List<string> OnSubscribe { get; set; }
            public int Repeat { get; set; } = 1;
            public List<string> OnWrite { get; set; }
        }

        #endregion

        #region Device, advert, connection, services

        sealed class SimDevice : IBleDevice
        {
            public SimDevice(SimulatedBle ble, DeviceEntry entry)
            {
                Ble = ble;
                Entry = entry;
                Name = entry.Name ?? entry.Uuid.ToString();
                HardwareAddress = FromHex(entry.Address);
                Advert = new Advertisement(this, entry.Rssi, entry.Advert ?? new AdvertEntry());
            }

            public SimulatedBle Ble { get; }
            public DeviceEntry Entry { get; }
            public string Name { get; }
            public Advertisement Advert { get; set; }

            /// <summary>The connections made to it and not closed yet.</summary>
            public readonly List<Connection> Connections = new List<Connection>();

            public Guid Uuid => Entry.Uuid;

            public byte[] HardwareAddress { get; set; }

            public Task<IBleConnection> ConnectAsync(int timeoutMilliseconds) =>
                Complete(() => Entry.Connectable && Ble.InRange(Uuid) ? new Connection(this) : (IBleConnection)null);

            public void InvalidateServiceCache() { }
        }

        sealed class Advertisement : IBleAdvertisement
        {
            readonly Dictionary<BleAdvertisementRecord, byte[]> _records = new Dictionary<BleAdvertisementRecord, byte[]>();

            public Advertisement(IBleDevice device, int rssi, AdvertEntry entry)
            {
                Device = device;
                Rssi = rssi;
                if (entry.ManufacturerData != null) { _records[BleAdvertisementRecord.ManufacturerSpecificData] = FromHex(entry.ManufacturerData); }
                if (entry.LocalName != null) { _records[BleAdvertisementRecord.LocalName] = Encoding.UTF8.GetBytes(entry.LocalName); }
                if (entry.CompleteLocalName != null) { _records[BleAdvertisementRecord.CompleteLocalName] = Encoding.UTF8.GetBytes(entry.CompleteLocalName); }
            }

            public IBleDevice Device { get; }

            public int Rssi { get; }

            public byte[] this[BleAdvertisementRecord record] => _records.TryGetValue(record, out var data) ? (byte[])data.Clone() : null;
        }

        sealed class Connection : IBleConnection
        {
            readonly SimDevice _device;
            List<IBleService> _services;

            public Connection(SimDevice device)
            {
                _device = device;
                lock (device.Connections) { device.Connections.Add(this); }
            }

            /// <summary>Every notification subscription made on this connection and still open.</summary>
            public readonly List<(IObserver<byte[]> Observer, SynchronizationContext Context, Characteristic Characteristic)> Subscribers = new List<(IObserver<byte[]>, SynchronizationContext, Characteristic)>();

            public bool Closed { get; private set; }

            public Task<int> RequestMaximumWriteAsync(int size) => Complete(() => Math.Min(size, _device.Entry.MaxWrite));

            public Task<IEnumerable<IBleService>> GetServicesAsync() => Complete(() =>
            {
                if (_services == null) {
                    _services = (_device.Entry.Services ?? new List<ServiceEntry>()).Select(s => (IBleService)new Service(this, _device, s)).ToList();
                }
                return (IEnumerable<IBleService>)_services;
            });

            public Task DisconnectAsync()
            {
                (IObserver<byte[]>, SynchronizationContext, Characteristic)[] subscribers;
                lock (_device.Connections) { _device.Connections.Remove(this); }
                lock (Subscribers) {
                    Closed = true;
                    subscribers = Subscribers.ToArray();
                    Subscribers.Clear();
                }
                var done = Complete(() => true);
                foreach (var (observer, context, _) in subscribers) {
                    Deliver(context, observer.OnCompleted);
                }
                return done;
            }
        }

        sealed class Service : IBleService
        {
            readonly List<IBleCharacteristic> _characteristics;

            public Service(Connection connection, SimDevice device, ServiceEntry entry)
            {
                Uuid = entry.Uuid;
                _characteristics = (entry.Characteristics ?? new List<CharacteristicEntry>()).Select(c => (IBleCharacteristic)new Characteristic(connection, device, Uuid, c)).ToList();
            }

            public Guid Uuid { get; }

            public Task<IEnumerable<IBleCharacteristic>> GetCharacteristicsAsync() => Complete(() => (IEnumerable<IBleCharacteristic>)_characteristics);
        }

        sealed class Characteristic : IBleCharacteristic
        {
            readonly Connection _connection;
            readonly SimDevice _device;
            readonly Guid _service;
            readonly CharacteristicEntry _entry;

            public Characteristic(Connection connection, SimDevice device, Guid service, CharacteristicEntry entry)
            {
                _connection = connection;
                _device = device;
                _service = service;
                _entry = entry;
            }

            public Guid Uuid => _entry.Uuid;

            public Task<byte[]> ReadAsync() => Complete(() =>
            {
                CheckOpen();
                return FromHex(_entry.Read) ?? new byte[0];
            });

            public Task WriteAsync(byte[] data) => Write(data, true);

            public Task WriteWithoutResponseAsync(byte[] data) => Write(data, false);

            Task Write(byte[] data, bool withResponse)
            {
                if (_connection.Closed) {
                    return Complete<bool>(() => { CheckOpen(); return true; });
                }
                _device.Ble.Record(new BleWrite {
                    DeviceName = _device.Name, Device = _device.Uuid, Service = _service, Characteristic = Uuid,
                    Data = (byte[])data.Clone(), WithResponse = withResponse
                });
                var done = Complete(() => true);
                // The replies follow the write's completion, as from a device.
                Notify(null, _entry.OnWrite);
                return done;
            }

            public IObservable<byte[]> Notifications() => Observable.Create<byte[]>(observer =>
            {
                var entry = (observer, SynchronizationContext.Current, this);
                lock (_connection.Subscribers) {
                    if (_connection.Closed) {
                        Deliver(entry.Item2, observer.OnCompleted);
                        return Disposable.Empty;
                    }
                    _connection.Subscribers.Add(entry);
                }
                Notify(entry, _entry.OnSubscribe == null ? null : Enumerable.Repeat(_entry.OnSubscribe, _entry.Repeat).SelectMany(n => n).ToList());
                return Disposable.Create(() => { lock (_connection.Subscribers) { _connection.Subscribers.Remove(entry); } });
            });

            /// <summary>Sends the notifications in order to one subscriber, or to every subscriber of this characteristic when it is null.</summary>
            void Notify((IObserver<byte[]> Observer, SynchronizationContext Context, Characteristic Characteristic)? only, List<string> notifications)
            {
                if (notifications == null || notifications.Count == 0) { return; }
                (IObserver<byte[]>, SynchronizationContext, Characteristic)[] subscribers;
                lock (_connection.Subscribers) {
                    subscribers = only.HasValue ? new[] { only.Value } : _connection.Subscribers.Where(s => s.Characteristic == this).ToArray();
                }
                foreach (var subscriber in subscribers) {
                    var (observer, context, _) = subscriber;
                    Deliver(context, () =>
                    {
                        foreach (var hex in notifications) {
                            // Stop once the subscription is disposed or the connection closed.
                            lock (_connection.Subscribers) { if (!_connection.Subscribers.Contains(subscriber)) { return; } }
                            observer.OnNext(FromHex(hex));
                        }
                    });
                }
            }

            void CheckOpen()
            {
                if (_connection.Closed) { throw new InvalidOperationException("Not connected"); }
            }
        }

        #endregion
    }
}
