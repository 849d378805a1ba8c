namespace MivaRa.Services
{
    /// <summary>
    /// Device representing a GW3 internal sensor station
    /// </summary>
    internal class InternalSensorDevice : SensorDevice
    {
        /// <summary>
        /// Gets the currrent frequency in Hz
        /// </summary>
        public decimal Frequency { get; private set; }
        /// <summary>
        /// Gets the current signal energy.
        /// </summary>
        /// <value>The signal energy</value>
        public decimal Energy { get; private set; }

        /// <summary>
        /// Strongly typed property update.
        /// </summary>
        /// <param name="data">The sensor data.</param>
        internal override void UpdateData(SensorData data)
        {
            // Packets of any other type are ignored, leaving the previous readings in place.
            if (data is SensorDataInternal sd)
            {
                Voltage = sd.Voltage;
                Humidity = sd.Humidity;
                Temperature = sd.Temperature;
                Frequency = sd.Frequency;
                Energy = sd.Energy;
            }
        }

        /// <summary>
        /// Raw parser.
        /// </summary>
        /// <param name="data">The sensor data.</param>
        internal override void UpdateData(byte[] data)
        {
            // Raw bytes are always parsed as an internal packet; a wrong-sized payload reads
            // missing bytes as zero.
            UpdateData(new SensorDataInternal(data));
        }
    }
}
