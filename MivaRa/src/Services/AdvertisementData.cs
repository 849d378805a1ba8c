/*
 * Parses the manufacturer-specific data of a scan advertisement into a sensor type, an age and a
 * payload, and turns the payload into typed sensor readings. Parse returns null for anything that
 * lacks the expected header, and callers use that to skip foreign advertisements.
 */
using System;

namespace MivaRa.Services
{
    public class AdvertisementData
    {
        SensorType type;
        ushort age;
        byte[] payload;

        public AdvertisementData(SensorType type, ushort age, byte[] payload)
        {
            this.type = type;
            this.age = age;
            this.payload = payload;
        }

        /// <summary>
        /// Accepted layout: bytes 0 and 1 are both 0xFF, byte 2 is 0x48, byte 3 is the Internal or
        /// External sensor type, bytes 4 and 5 are a little-endian age, and the payload starts at
        /// byte 6. A 6-byte record yields an empty payload.
        /// </summary>
        public static AdvertisementData Parse(byte[] data)
        {
            if (data == null || data.Length < 6)
            {
                return null;
            }

            if (data[0] != 0xFF || data[1] != 0xFF)
            {
                return null;
            }

            if (data[2] != 0x48)
            {
                return null;
            }

            if (data[3] != (byte)SensorType.Internal && data[3] != (byte)SensorType.External)
            {
                return null;
            }

            byte[] payload = new byte[data.Length - 6];
            Array.Copy(data, 6, payload, 0, payload.Length);

            // Age example: bytes 4 and 5 of 0x2C 0x01 give 0x012C = 300.
            return new AdvertisementData((SensorType)data[3], (ushort)(data[4] | (data[5] << 8)), payload);
        }

        public SensorType Type
        {
            get
            {
                return this.type;
            }
        }

        public ushort Age
        {
            get
            {
                return this.age;
            }
        }

        public bool IsKey
        {
            get
            {
                // An age of 0xFFFF marks the payload as a key rather than sensor readings, and
                // ToString then prints it as hex.
                return this.age == 0xFFFF;
            }
        }

        public byte[] Payload
        {
            get
            {
                return this.payload;
            }
        }

        public SensorData SensorData
        {
            get
            {
                // Each read builds a new reading object from the payload, and types other than the
                // two sensor kinds give null.
                switch(this.type)
                {
                    case SensorType.External:
                        return new SensorDataExternal(this.payload);
                    case SensorType.Internal:
                        return new SensorDataInternal(this.payload);
                    default:
                        return null;
                }
            }
        }

        public override string ToString()
        {
            return this.IsKey
                ? $"{this.Type}: key = {this.Payload.ToHexString(true, false)}"
                : $"{this.Type}: {this.SensorData}";
        }
    }
}
