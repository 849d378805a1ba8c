namespace MivaRa.Services
{
    /// <summary>
    /// Sensor type.
    /// </summary>
    public enum SensorType : byte
    {
        /// <summary>
        /// The values are the ASCII codes of 'i' and 'e'.
        /// </summary>
        Internal = 0x69,
        External = 0x65
    }
}
