using System;
using HiveBluetooth;
using HivePlots;
using HivePlots.Axes;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace MivaRa.Devices
{
    /* Subclass to get the diagnostic log streamed back */
    [SensorType('*', 'G')]
    internal class GatewayDevice: SensorDevice
    {
        /// <summary>
        /// Battery voltage limit for gateways, as a decimal so it compares exactly.
        /// </summary>
        static readonly decimal GatewayBatteryAlertLimit = (decimal)3.5;

        public GatewayDevice() {}

        [ConfigKey("gsm.apn.name", Legacy='a', Default="")]
        public string ApnName
        {
            get { return apnName; }
            set { if (string.Equals(apnName, value, System.StringComparison.Ordinal)) { return; } var oldValue = ApnName; apnName = value; OnPropertyChanged(nameof(ApnName), oldValue, ApnName); }
        }
        string apnName = "";

        [ConfigKey("gsm.apn.user", Legacy='b', Default="")]
        public string ApnUser
        {
            get { return apnUser; }
            set { if (string.Equals(apnUser, value, System.StringComparison.Ordinal)) { return; } var oldValue = ApnUser; apnUser = value; OnPropertyChanged(nameof(ApnUser), oldValue, ApnUser); }
        }
        string apnUser = "";

        [ConfigKey("gsm.apn.password", Legacy='c', Default="")]
        public string ApnPassword
        {
            get { return apnPassword; }
            set { if (string.Equals(apnPassword, value, System.StringComparison.Ordinal)) { return; } var oldValue = ApnPassword; apnPassword = value; OnPropertyChanged(nameof(ApnPassword), oldValue, ApnPassword); }
        }
        string apnPassword = "";

        [ConfigKey("gsm.sim.pin", Legacy='P', Default="")]
        public string SimPin
        {
            get { return simPin; }
            set { if (string.Equals(simPin, value, System.StringComparison.Ordinal)) { return; } var oldValue = SimPin; simPin = value; OnPropertyChanged(nameof(SimPinMasked), SimPinMasked); OnPropertyChanged(nameof(SimPin), oldValue, SimPin); }
        }
        string simPin = "";
        /// <summary>
        /// Shows one asterisk per PIN character, and is empty when the PIN is null. A change to
        /// SimPin also raises a change for this property.
        /// </summary>
        public string SimPinMasked { get { return new string('*', SimPin?.Length ?? 0); } }

        public ObservableCollection<ILogEntry> DiagnosticLog
        {
            get { return diagnosticLog; }
            set { if (object.Equals(DiagnosticLog, value)) { return; } var oldValue = DiagnosticLog; diagnosticLog = value; OnPropertyChanged(nameof(DiagnosticLog), oldValue, DiagnosticLog); }
        }
        ObservableCollection<ILogEntry> diagnosticLog = new ObservableCollection<ILogEntry>();

        int? _diagReference;

        /// <summary>
        /// Writes the two bytes 0x01 0x02 to the diagnostics characteristic and then subscribes to
        /// its notifications; log entries are added in the order they arrive. The base handler runs
        /// last.
        /// </summary>
        protected override async Task HandleConnectedAsync()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var chDiagnostics)) {
                await chDiagnostics.WriteWithoutResponseAsync(new byte[]{ 0x01, 0x02 });
                DiagnosticLog.Add(new TextLogEntry("Connected"));
                // _diagReference is passed by ref so every DataLogEntry shares one reference value
                // across the stream; ClearDiagnostic resets it.
                chDiagnostics.Notifications().Subscribe(d => DiagnosticLog.Add(new DataLogEntry(d, ref _diagReference)), err => DiagnosticLog.Add(new ErrorLogEntry(err)), () => DiagnosticLog.Add(new TextLogEntry("Disconnected")));
            }
            await base.HandleConnectedAsync();
        }

        # region Commands

        internal void RunDiagnostic()
        {
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var chDiagnostics)) {
                // The empty write is fire-and-forget, so its failures are not observed.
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
