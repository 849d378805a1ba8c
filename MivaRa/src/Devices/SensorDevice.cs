/*
 * Represents a Bluetooth sensor device of a given sensor type, created through Create, which sets
 * the type and starts the ready timer. On connection it subscribes to the stream characteristic
 * and decodes each notification through the type into Data. When an address is assigned and no
 * name is known, it fetches the name, ID and hive ID from the API. The property setters raise
 * change notifications with old and new values only when a value actually changes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using HiveBluetooth;
using MivaRa.Devices.Data;
using MivaRa.Managers;
using MivaRa.Extensions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MivaRa.Models;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;

namespace MivaRa.Devices
{
    public class SensorDevice : Device
    {
        public static SensorDevice Create<T>(SensorType type) where T : SensorDevice, new()
        {
            // The private type field is set in the initializer because the new() constraint allows
            // only a parameterless constructor; the timer starts only after the type is in place.
            var device = new T()
            {
                type = type
            };
                
            device.StartReadyTimer();
            return device;
        }

        private SensorType type;
        private int? id;
        private int? hiveID;
        private ApiKey apiKey;
        private string name;
        private bool sensorInfoLoaded;

        public SensorType Type => type;
        public int? ID
        {
            get => id;
            private set
            {
                if (ID == value)
                    return;

                var oldValue = ID;
                id = value;
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }
        public int? HiveID
        {
            get => hiveID;
            set
            {
                if (HiveID == value)
                    return;

                var oldValue = HiveID;
                hiveID = value;
                OnPropertyChanged(nameof(HiveID), oldValue, HiveID);
            }
        }

        [ConfigKey("sensor.apiKey")]
        public ApiKey ApiKey
        {
            get => apiKey;
            set
            {
                if (Equals(apiKey, value))
                    return;
                
                var oldValue = ApiKey;
                apiKey = value;
                OnPropertyChanged(nameof(ApiKey), oldValue, ApiKey);
            }
        }

        public string Name
        {
            get => name;
            set
            {
                // Names that differ only in case count as equal, so such an assignment keeps the
                // old casing and raises nothing.
                if (String.Equals(name, value, StringComparison.InvariantCultureIgnoreCase))
                    return;

                var oldName = Name;
                var oldTitle = Title;
                name = value;
                // Title is derived from Name, so its old value is captured before the assignment,
                // and both notifications follow the change.
                OnPropertyChanged(nameof(Title), oldTitle, Title);
                OnPropertyChanged(nameof(Name), oldName, Name);
            }
        }

        public string Title => !String.IsNullOrEmpty(Name) ? Name: Type.Name;

        public bool SensorInfoLoaded
        {
            get => sensorInfoLoaded;
            private set
            {
                if (sensorInfoLoaded == value)
                    return;

                var oldValue = SensorInfoLoaded;
                sensorInfoLoaded = value;
                OnPropertyChanged(nameof(SensorInfoLoaded), oldValue, SensorInfoLoaded);
            }
        }

        private void UpdateData(byte[] payload)
        {
            // A payload the type cannot decode is dropped: Data keeps its previous value and
            // OnStreamDataReceived is not called.
            var data = type.CreateData(payload);
            if (data == null)
                return;

            Data = data;
            OnStreamDataReceived(data);
        }

        protected override async Task InterrogateAsync()
        {
            await base.InterrogateAsync();

            // Falls back to the type's default product only when interrogation left Product empty.
            if (Product == Guid.Empty)
            {
                Product = Type.DefaultProduct;
            }
        }

        protected virtual void OnStreamDataReceived(SensorData data)
        {
            
        }

        protected override async Task HandleConnectedAsync()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chStream, out var chStream))
            {
                // Subscribes before the base connection handling runs; stream errors are
                // swallowed, and without the stream characteristic no data arrives.
                chStream.Notifications().Subscribe(d => { UpdateData(d); }, error => { });
            }

            await base.HandleConnectedAsync();
        }

        internal Task SetApiKeyAsync(ApiKey apiKey)
        {
            // Without the config characteristic nothing is written and ApiKey keeps its old value;
            // otherwise the property is updated before the key bytes are written.
            if (!TryGetCharacteristic(Guids.svcHive, Guids.chConfig, out var ch))
                return Task.CompletedTask;

            ApiKey = apiKey;
            return ch.WriteWithoutResponseAsync(apiKey.Key);
        }
        
        protected override async void OnAddressChanged()
        {
            base.OnAddressChanged();
            
            // retrieve the information of this sensor
            if (String.IsNullOrEmpty(Name) && HasAddress)
            {
                try
                {
                    // The request path carries the address in hex form; a null result returns
                    // early and leaves SensorInfoLoaded unchanged.
                    var info = await ApiClientManager.Instance.GetAsync<SensorDeviceInfo>("sensors/" + Address.ToHexString(true, true, null), null);
                    if(info == null)
                        return;
                    
                    Name = info.Name;
                    ID = info.ID;
                    HiveID = info.HiveID;
                    SensorInfoLoaded = true;
                }
                catch (Exception ex)
                {
                    // A NotFound response marks the info as loaded, other API status codes mark it
                    // not loaded, and non-API exceptions leave the flag as it was.
                    if(ex is ApiClientException apiEx)
                        SensorInfoLoaded = apiEx.StatusCode == HttpStatusCode.NotFound;
                    
                    // we recovered from the error (fetch info of not yet existing SensorDevice)
                    // but we still log internally if the issue occurs
                    Crashes.TrackError(ex, new Dictionary<string, string>()
                    {
                        { "SensorAddress", Address.ToHexString(true, true, null) }
                    });
                    
                    Console.WriteLine($"Error while retrieving SensorDevice info: {ex}");
                }
            }
        }
    }
}
