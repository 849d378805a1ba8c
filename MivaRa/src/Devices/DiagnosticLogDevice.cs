/*
 * On connection, if the hive service offers the diagnostics characteristic, writes a fixed
 * two-byte value to it, logs a Connected entry and subscribes to its notifications. Each
 * notification, error or completion is appended to DiagnosticLog. The base connection handling
 * runs afterwards in every case.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace MivaRa.Devices
{
    /* Base of the devices that get their diagnostic log streamed back */
    internal abstract class DiagnosticLogDevice: SensorDevice
    {
        public ObservableCollection<ILogEntry> DiagnosticLog
        {
            get { return diagnosticLog; }
            set { if (object.Equals(DiagnosticLog, value)) { return; } var oldValue = DiagnosticLog; diagnosticLog = value; OnPropertyChanged(nameof(DiagnosticLog), oldValue, DiagnosticLog); }
        }
        ObservableCollection<ILogEntry> diagnosticLog = new ObservableCollection<ILogEntry>();

        int? _diagReference;

        protected override async Task HandleConnectedAsync()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var chDiagnostics)) {
                await chDiagnostics.WriteWithoutResponseAsync(new byte[]{ 0x01, 0x02 });
                DiagnosticLog.Add(new TextLogEntry("Connected"));
                // _diagReference is passed by ref, so each DataLogEntry can read and update one
                // value shared across notifications; ClearDiagnostic resets it to null together
                // with the log.
                chDiagnostics.Notifications().Subscribe(d => DiagnosticLog.Add(new DataLogEntry(d, ref _diagReference)), err => DiagnosticLog.Add(new ErrorLogEntry(err)), () => DiagnosticLog.Add(new TextLogEntry("Disconnected")));
            }
            await base.HandleConnectedAsync();
        }

        # region Commands

        internal void RunDiagnostic()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var chDiagnostics)) {
                // The write is not awaited, so the command returns at once.
                _ = chDiagnostics.WriteWithoutResponseAsync(new byte[] { });
            }
        }

        internal void ClearDiagnostic()
        {
            _diagReference = null;
            DiagnosticLog.Clear();
        }
        #endregion
    }
}
