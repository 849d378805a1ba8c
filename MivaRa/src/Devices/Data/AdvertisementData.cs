/*
 * Parses a raw advertisement frame into sensor type, age and payload, then decodes the payload
 * through the sensor type unless the age marks a key frame. Parse returns null for a missing
 * frame, one under six bytes, or one without the leading 0xFF 0xFF marker.
 */
using System;
using MivaRa.Extensions;

namespace MivaRa.Devices.Data
{
    public class AdvertisementData
    {
        private SensorType type;
        private ushort age;
        private byte[] payload;

        public AdvertisementData(SensorType type, ushort age, byte[] payload)
        {
            this.type = type;
            this.age = age;
            this.payload = payload;
        }

        public static AdvertisementData Parse(byte[] data)
        {
            if (data == null || data.Length < 6)
                return null;

            if (data[0] != 0xFF || data[1] != 0xFF)
                return null;

            byte[] payload = new byte[data.Length - 6];
            Array.Copy(data, 6, payload, 0, payload.Length);

            // Bytes 2 and 3 form the type and the age is little-endian, so bytes 0x34, 0x12 give
            // 0x1234 = 4660; a six-byte frame yields an empty payload.
            return new AdvertisementData(new SensorType(data[2], data[3]), (ushort) (data[4] | (data[5] << 8)), payload);
        }
        
        public SensorType Type => type;
        public ushort Age => age;
        public bool IsKey => age == 0xFFFF;
        public byte[] Payload => payload;
        public SensorData SensorData => IsKey ? null : type.CreateData(payload);

        public override string ToString()
        {
            return IsKey ? $"{Type}: key = {Payload.ToHexString(true, false, null)}" : $"{Type}: {SensorData}";
        }
    }
}
