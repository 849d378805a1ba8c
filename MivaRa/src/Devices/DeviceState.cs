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
        /// <summary>
        /// The same value as New: the state a new device starts in.
        /// </summary>
        None = New,
        Ready,
        Connecting,
        Discovering,
        Interrogating,
        Connected,
        Disconnected,
        Failed,
        Lost,
        Configuring,
        Upgrading,
        Resetting,
        DownloadingDiagnostics
    }
}
