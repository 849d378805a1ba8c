using HiveBluetooth;
using MivaRa.Extensions;

namespace MivaRa.Devices.Data
{
    /// <summary>
    /// An external sensor data packet.
    /// </summary>
    [SensorType('H', 'e')]
    public class SensorDataExternal : SensorData
    {
        /// <summary>
        /// Battery voltage in V at the bottom of the voltage scale, mapped to 0 %.
        /// </summary>
        private const double MinVoltage = 2.5;

        /// <summary>
        /// Battery voltage in V at the top of the voltage scale, mapped to 100 %.
        /// </summary>
        private const double MaxVoltage = 4.5;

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
                // Byte 4 spans 2500 to 4500 mV in integer steps, e.g. 255 gives 4500 and 3
                // decimals shows 4.500 V.
                return (2500 + this[4] * 2000 / 255).ToDecimal(3);
            }
        }

        /// <summary>
        /// Gets the battery charge percentage.
        /// </summary>
        /// <value>The battery charge in %.</value>
        public int VoltagePercentage
        {
            get
            {
                return Voltage.ToPercentage(MinVoltage, MaxVoltage);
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
                // Byte 5 maps 0 to 255 onto 0 to 1000 tenths, so 255 shows 100.0 %RH.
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
                // A 12-bit value from byte 6 and the low nibble of byte 7; the shifts by 20
                // sign-extend it, so 0xFFF reads as -1, i.e. -0.1 °C.
                return (((this[6] | (this[7] & 0xF) << 8)) << 20 >> 20).ToDecimal(1);
            }
        }

        /// <summary>
        /// Gets the pressure.
        /// </summary>
        /// <value>The pressure in Pa.</value>
        public decimal Pressure
        {
            get
            {
                // The 12-bit signed value from the high nibble of byte 7 and byte 8 is an offset
                // from 10000; 0 shows 1000.0.
                return (10000 + (((this[7] >> 4) | this[8] << 4) << 20 >> 20)).ToDecimal(1);
            }
        }

        /// <summary>
        /// Gets the weight of the active column.
        /// </summary>
        /// <value>The weight in g.</value>
        public decimal Weight
        {
            get
            {
                // Casting to short makes bytes 9 and 10 a signed 16-bit value; 0xFFFF shows -0.01.
                return IntExtensions.ToDecimal((short)(this[9] | (this[10] << 8)), 2);
            }
        }

        /// <summary>
        /// Gets whether the scale needs to be set to zero.
        /// </summary>
        /// <value><c>true</c> for a negative weight.</value>
        public bool WeightWarning
        {
            get
            {
                return Weight < 0;
            }
        }

        /// <summary>
        /// Gets the raw scale value.
        /// </summary>
        /// <value>The raw scale value.</value>
        public int RawWeight
        {
            get
            {
                // The 24-bit value from bytes 11 to 13 is sign-extended by shifting up and back by
                // 8; 0xFFFFFF gives -1.
                return (((((this[11] | this[12] << 8) | this[13] << 16)) << 8) >> 8);
            }
        }

        /// <summary>
        /// Provide readable data.
        /// </summary>
        public override string ToString()
            => $"EXT: t={Time} V={Voltage} H={Humidity} T={Temperature} P={Pressure} W={Weight} w={RawWeight}";
    }
}
