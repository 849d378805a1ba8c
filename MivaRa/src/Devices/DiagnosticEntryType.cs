namespace MivaRa.Devices
{
    /// <summary>
    /// Diagnostic entry type.
    /// </summary>
    internal enum DiagnosticEntryType
    {
        /// <summary>
        /// None is the default value, 0.
        /// </summary>
        None,
        TxText,
        RxText,
        TxData,
        RxData
    }
}
