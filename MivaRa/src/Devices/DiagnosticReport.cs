using System;

namespace MivaRa.Devices
{
    /// <summary>
    /// The blocks a device sent for a diagnostic report request, in order; Error is set when the
    /// transfer failed or timed out.
    /// </summary>
    public class DiagnosticReport
    {
        public byte[][] Blocks { get; set; }

        public Exception Error { get; set; }
    }
}
