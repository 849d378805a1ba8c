using HiveBluetooth;

namespace MivaRa.Devices.Data
{
    /// <summary>
    /// Sensor data base class.
    /// </summary>
    public class SensorData
    {
        private byte[] payload;

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorData"/> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public SensorData(byte[] payload)
        {
            this.payload = payload;
        }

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
    }
}
