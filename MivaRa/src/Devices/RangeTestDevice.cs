using System.Collections.ObjectModel;

namespace MivaRa.Devices
{
    /// <summary>
    /// Range tester: its log is the diagnostic log streamed back once connected.
    /// </summary>
    [SensorType('R', '5')]
    internal class RangeTestDevice: DiagnosticLogDevice
    {
        public ObservableCollection<ILogEntry> Log { get { return DiagnosticLog; } }

        internal void RunTest()
        {
            RunDiagnostic();
        }

        internal void ClearLog()
        {
            ClearDiagnostic();
        }
    }
}
