using System.Collections.Generic;
using HiveBluetooth;
using MivaRa.Extensions;

namespace MivaRa.Devices.Data
{
    /// <summary>
    /// Sensor data base class.
    /// </summary>
    public class SensorData
    {
        private byte[] payload;

        /// <summary>
        /// Builds the data class T over the payload; SensorType makes one factory of this per
        /// [SensorType] data class.
        /// </summary>
        public static SensorData Create<T>(byte[] payload) where T : SensorData, new()
        {
            return new T()
            {
                payload = payload
            };
        }

        /// <summary>
        /// A new reading replaces the old one; no reading keeps the old one.
        /// </summary>
        public static SensorData operator +(SensorData data, SensorData update)
            => update ?? data;

        /// <summary>
        /// Provide readable data.
        /// </summary>
        public override string ToString()
            => $"{GetType()}: {payload.ToHexString(true)}";

        /// <summary>
        /// Test if two objects are the same.
        /// </summary>
        public override bool Equals(object obj)
            => obj is SensorData sd && sd.GetType() == GetType() && payload.ArrayEquals(sd.payload);

        /// <summary>
        /// Provide a reasonable hashcode implementation.
        /// </summary>
        public override int GetHashCode()
            => payload.GetArrayHashCode();

        /// <summary>
        /// Array accessor for during subclass dependency breakdown.
        /// </summary>
        /// <param name="index">Index.</param>
        public byte this[int index]
        {
            get
            {
                // Reading past the end yields 0 instead of throwing, so short packets decode with
                // zero fields.
                if (index >= payload.Length)
                    return 0;

                return payload[index];
            }
        }

        /// <summary>
        /// Get a sub-array
        /// </summary>
        /// <param name="start">Start.</param>
        /// <param name="length">Length.</param>
        public byte[] Sub(int start, int length)
        {
            return payload.Sub(start, length);
        }

        /// <summary>
        /// An unsigned bit field of the little-endian payload: bit n is bit n % 8 of byte n / 8, so
        /// Unsigned(4, 8) takes the high nibble of byte 0 and the low nibble of byte 1.
        /// </summary>
        /// <param name="bitOffset">First bit.</param>
        /// <param name="bitCount">Number of bits.</param>
        public int Unsigned(int bitOffset, int bitCount)
        {
            var value = 0;
            for (var bit = bitOffset + bitCount - 1; bit >= bitOffset; bit--)
                value = (value << 1) | ((this[bit >> 3] >> (bit & 7)) & 1);

            return value;
        }

        /// <summary>
        /// A signed bit field: its top bit is the sign, so Signed(0, 12) of 0xFFF gives -1.
        /// </summary>
        /// <param name="bitOffset">First bit.</param>
        /// <param name="bitCount">Number of bits.</param>
        public int Signed(int bitOffset, int bitCount)
        {
            return Unsigned(bitOffset, bitCount) << (32 - bitCount) >> (32 - bitCount);
        }

        /// <summary>
        /// The packet length.
        /// </summary>
        /// <value>The length.</value>
        public int Length
        {
            get
            {
                return payload.Length;
            }
        }

        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <value>The time.</value>
        public int Time
        {
            get
            {
                // Little-endian 32-bit time from bytes 0 to 3; bytes 00 01 00 00 give 256.
                return this[0] | (this[1] << 8) | (this[2] << 16) | (this[3] << 24);
            }
        }

        /// <summary>
        /// Gets whether the battery voltage is low; data without a voltage warning gives false.
        /// </summary>
        public virtual bool VoltageWarning => false;

        /// <summary>
        /// The texts of the active warnings: one for each bool property named ...Warning that is
        /// true, translated with the key "warn" plus the name without "Warning", e.g. warnVoltage.
        /// </summary>
        public Warnings WarningsList
        {
            get
            {
                var warnings = new Warnings();
                foreach (var p in GetType().GetProperties())
                {
                    if (p.PropertyType == typeof(bool) && p.Name.EndsWith("Warning") && (bool)p.GetValue(this))
                        warnings.Add(("warn" + p.Name.Substring(0, p.Name.Length - "Warning".Length)).Translate());
                }

                return warnings;
            }
        }

        /// <summary>
        /// Warning texts; Any tells whether there is at least one.
        /// </summary>
        public class Warnings : List<string>
        {
            public bool Any => Count > 0;
        }
    }
}
