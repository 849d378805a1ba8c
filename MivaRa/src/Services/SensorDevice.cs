using HiveBluetooth;
using System;
using System.Threading.Tasks;

namespace MivaRa.Services
{
    /// <summary>
    /// Base class for all sensing devices
    /// </summary>
    internal class SensorDevice : Device
    {
        /// <summary>
        /// Gets the temperature.
        /// </summary>
        public decimal Temperature { get; protected set; }
        /// <summary>
        /// Gets the humidity.
        /// </summary>
        public decimal Humidity { get; protected set; }

        /// <summary>
        /// Called when the device is connected
        /// </summary>
        /// <returns></returns>
        protected override async Task HandleConnectedAsync()
        {
            // Sensing
            if (TryGetCharacteristic(Guids.svcHive, Guids.chStream, out var chStream))
            {
                // Every stream notification is decoded into readings through the subclass's raw
                // parser.
                chStream
                    .Notifications()
                    .Subscribe(d => UpdateData(d));
            }

            // The stream subscription is made before the base connection handling runs.
            await base.HandleConnectedAsync();
        }
    }
}
