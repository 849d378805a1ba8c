using HiveBluetooth;
using MivaRa.Extensions;

namespace MivaRa.Devices.Data
{
    /// <summary>
    /// An internal sensor data packet.
    /// </summary>
    [SensorType('H', 'i')]
    public class SensorDataInternal : SensorData
    {
        /// <summary>
        /// Battery percentage at or below which a warning is shown.
        /// </summary>
        private const int VoltagePercentageLimit = 10;

        /// <summary>
        /// Gets the voltage.
        /// </summary>
        /// <value>The voltage in volts.</value>
        public decimal Voltage
        {
            get
            {
                // Packets longer than 11 bytes use a 2000 to 3500 mV scale instead of 2500 to
                // 3500; byte 4 of 255 gives 3500 either way.
                return (Length > 11 ? 2000 + this[4] * 1500 / 255 : 2500 + this[4] * 1000 / 255).ToDecimal(3);
            }
        }

        /// <summary>
        /// Gets the battery charge percentage over the voltage scale of this packet length.
        /// </summary>
        /// <value>The battery charge in %.</value>
        public int VoltagePercentage
        {
            get
            {
                return Voltage.ToPercentage(Length > 11 ? 2.0 : 2.5, 3.5);
            }
        }

        /// <summary>
        /// Gets whether the battery is low.
        /// </summary>
        /// <value><c>true</c> at or below the battery percentage limit.</value>
        public override bool VoltageWarning
        {
            get
            {
                return VoltagePercentage <= VoltagePercentageLimit;
            }
        }

        /// <summary>
        /// Gets the humidity.
        /// </summary>
        /// <value>The humidity in %RH.</value>
        public decimal Humidity
        {
            get
            {
                return (this[5] * 1000 / 255).ToDecimal(1);
            }
        }

        /// <summary>
        /// Gets the temperature.
        /// </summary>
        /// <value>The temperature in degrees C.</value>
        public decimal Temperature
        {
            get
            {
                return (((this[6] | (this[7] & 0xF) << 8)) << 20 >> 20).ToDecimal(1);
            }
        }

        /// <summary>
        /// Gets the frquency.
        /// </summary>
        /// <value>The frquency in Hz.</value>
        public decimal Frequency
        {
            get
            {
                // A 14-bit frequency from the high nibble of byte 7, byte 8 and the low two bits
                // of byte 9, shown in tenths.
                return (this[7] >> 4 | this[8] << 4 | (this[9] & 3) << 12).ToDecimal(1);
            }
        }

        /// <summary>
        /// Gets the energy.
        /// </summary>
        /// <value>The energy.</value>
        public int Energy
        {
            get
            {
                // The upper six bits of byte 9 are the low part of energy, so byte 9 is shared
                // with Frequency.
                return this[9] >> 2 | this[10] << 6;
            }
        }

        /// <summary>
        /// Gets the FFT peak.
        /// </summary>
        /// <value>The FFT peak.</value>
        public int Peak
        {
            get
            {
                return this[11];
            }
        }

        /// <summary>
        /// Gets the raw FFT data.
        /// </summary>
        /// <value>The FFT.</value>
        public byte[] FFT
        {
            get
            {
                // Bytes 12 to 19 hold the FFT bins; shorter packets depend on Sub's handling of a
                // short array.
                return Sub(12, 8);
            }
        }

        /// <summary>
        /// Provide readable data.
        /// </summary>
        public override string ToString()
            => $"INT: t={Time} V={Voltage} H={Humidity} T={Temperature} f={Frequency} e={Energy} FFT={Peak}x{FFT.ToHexString(true)}";
    }
}
