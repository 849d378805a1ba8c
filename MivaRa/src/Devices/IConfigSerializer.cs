using System;

namespace MivaRa.Devices
{
    /// <summary>
    /// Turns a config property's value into the bytes of its key's payload and back.
    /// </summary>
    public interface IConfigSerializer
    {
        int SerializedSize(object value);

        void Serialize(object value, Span<byte> buffer);

        object Deserialize(ReadOnlySpan<byte> value);
    }
}
