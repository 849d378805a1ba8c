namespace MivaRa.Devices
{
    /// <summary>
    /// Device state enumeration.
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// Order matters if states are compared by value; New is the default.
        /// </summary>
        New,
        Ready,
        Connecting,
        Discovering,
        Interrogating,
        Connected,
        Disconnected,
        Failed,
        Lost
    }
}
