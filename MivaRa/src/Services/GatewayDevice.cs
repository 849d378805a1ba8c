using HiveBluetooth;
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;

namespace MivaRa.Services
{
    /// <summary>
    /// GW3 Gateway device
    /// </summary>
    internal class GatewayDevice : Device
    {
        #region Configuration Write Options

        /// <summary>
        /// Gets and sets the cellular decstination APN name
        /// </summary>
        /// <value>The APN name</value>
        public string ApnName { get; set; }
        /// <summary>
        /// Gets and sets the cellular decstination APN user name
        /// </summary>
        /// <value>The APN user name</value>
        public string ApnUser { get; set; }
        /// <summary>
        /// Gets and sets the cellular destination APN password
        /// </summary>
        /// <value>The APN password</value>
        public string ApnPassword { get; set; }
        /// <summary>
        /// Gets and sets the SIM PIN
        /// </summary>
        /// <value>The SIM PIN</value>
        public string SimPin { get; set; }
        /// <summary>
        /// Gets and sets the SIM PIN
        /// </summary>
        /// <value>The SIM PIN</value>
        public string SimPinMasked
        {
            get
            {
                // While masked, the getter returns one '*' per PIN character, so the length is
                // visible but not the digits; a null PIN gives an empty string.
                return _maskEnabled ? new string('*', SimPin?.Length ?? 0) : SimPin;
            }
            set
            {
                // Comparing against the displayed value stops a binding that echoes the asterisks
                // back from overwriting the real PIN with them.
                if (SimPinMasked == value)
                    return;

                // Any genuine edit unmasks, so the user sees what they type until the next
                // ConfigureSimPin.
                _maskEnabled = false;
                SimPin = value;
            }
        }

        #endregion Configuration Write Options

        #region Diagnistics

        /// <summary>
        /// Gets the diagnostics log
        /// </summary>
        /// <value>The diagnostics log</value>
        public ObservableCollection<IDiagnosticEntry> DiagnosticLog
        {
            get
            {
                return _diagnosticLog;
            }
            private set
            {
                if (Equals(_diagnosticLog, value))
                    return;

                _diagnosticLog = value;
            }
        }
        private ObservableCollection<IDiagnosticEntry> _diagnosticLog = new ObservableCollection<IDiagnosticEntry>();
        private bool _maskEnabled;
        private int? _diagReference;

        #endregion Diagnistics

        #region Configuration Methods

        /// <summary>
        /// Configures the APN name
        /// </summary>
        public void ConfigureApnName()
            => SetConfiguration('a', ApnName);
        /// <summary>
        /// Configures the APN user
        /// </summary>
        public void ConfigureApnUser()
            => SetConfiguration('b', ApnUser);
        /// <summary>
        /// Configures the APN password
        /// </summary>
        public void ConfigureApnPassword()
            => SetConfiguration('c', ApnPassword);
        /// <summary>
        /// Configures the SIM pin
        /// </summary>
        public void ConfigureSimPin()
        {
            // The PIN is sent before masking; masking only changes what SimPinMasked shows, not
            // SimPin itself.
            SetConfiguration('P', SimPin);

            // Hide the SIM PIN
            if (!_maskEnabled)
            {
                // The old value is captured before masking so the change notification carries the
                // plain PIN as old and the asterisks as new.
                var old = SimPinMasked;
                _maskEnabled = true;
                OnPropertyChanged(nameof(SimPinMasked), old, SimPinMasked);
            }
        }

        #endregion Configuration Methods

        #region Configuration Processing Methods

        /// <summary>
        /// Resets all configuration values to their defaults
        /// </summary>
        protected override void OnConfigReset()
        {
            base.OnConfigReset();

            // Nulls mark values not yet received; OnConfigDone turns any still missing into empty
            // strings.
            ApnName = null;
            ApnUser = null;
            ApnPassword = null;
            SimPin = null;
        }

        /// <summary>
        /// Applies the configuration value
        /// </summary>
        /// <param name="data">The configuration value</param>
        protected override void OnConfigApply(byte[] data)
        {
            base.OnConfigApply(data);

            // Byte 0 is the key character and the rest is the ASCII value, e.g. "aweb" sets
            // ApnName to "web". An empty array fails here.
            var val = Encoding.ASCII.GetString(data, 1, data.Length - 1);

            // Unknown keys are ignored so other configuration values pass through without error.
            switch ((char)data[0])
            {
                case 'P': SimPin = val; break;
                case 'a': ApnName = val; break;
                case 'b': ApnUser = val; break;
                case 'c': ApnPassword = val; break;
            }
        }

        /// <summary>
        /// Called when there are no more configuration values to be transmitted
        /// </summary>
        protected override void OnConfigDone()
        {
            base.OnConfigDone();

            // After the transfer every field is non-null, so bindings and later writes never see
            // null.
            if (ApnName == null)
                ApnName = "";

            if (ApnUser == null)
                ApnUser = "";

            if (ApnPassword == null)
                ApnPassword = "";

            if (SimPin == null)
                SimPin = "";
        }

        #endregion Configuration Processing Methods

        #region Diagnostic Processing Methods

        /// <summary>
        /// Called when the device has been interrogated.
        /// </summary>
        protected override async Task HandleConnectedAsync()
        {
            // Diagnostics
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var chDiagnostics))
            {
                // Diagnostics are set up before the log entries and subscription, so the
                // "Connected" entry precedes any streamed data.
                await chDiagnostics.WriteWithoutResponseAsync(new byte[] { 1, 2 });

                DiagnosticLog.Add(new TextDiagnosticEntry("Connected"));
                // The diagnostic reference is passed by ref so each data entry can read and update
                // the shared value across notifications.
                chDiagnostics
                    .Notifications()
                    .Subscribe(d => DiagnosticLog.Add(new DataDiagnosticEntry(d, ref _diagReference)), err => DiagnosticLog.Add(new ErrorDiagnosticEntry(err)), () => DiagnosticLog.Add(new TextDiagnosticEntry("Disconnected")));
            }

            // The base connection handling runs only after the diagnostic subscription exists.
            await base.HandleConnectedAsync();
        }

        /// <summary>
        /// Runs the diagnostic.
        /// </summary>
        internal void RunDiagnostic()
        {
            // An empty write asks the gateway to run its diagnostic; it is not awaited, so errors
            // are not observed here.
            if (TryGetCharacteristic(Guids.svcHive, Guids.chDiagnostics, out var ch))
                ch.WriteWithoutResponseAsync(new byte[0]);
        }

        /// <summary>
        /// Clears the diagnostic output.
        /// </summary>
        internal void ClearDiagnostic()
        {
            // Resetting the reference lets the next data entry start a fresh sequence after the
            // log is emptied.
            _diagReference = null;
            DiagnosticLog.Clear();
        }

        #endregion Diagnostic Processing Methods
    }
}
