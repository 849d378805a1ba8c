using MivaRa.Extensions;

namespace MivaRa.Devices.Data
{
    [SensorType('*', 'G')]
    public class GatewayData : SensorData
    {
        public enum InitStatus
        {
            OK              = 0,
            PowerOnFailed   = 1,
            AutoBaudError   = 2,
            CommandError    = 3
        }

        public enum SimStatus
        {
            OK          = 0,
            NotInserted = 1,
            Locked      = 2,
            BadPin      = 3
        }

        public enum GsmStatus
        {
            OK          = 0,
            NoNetwork   = 1,
            Roaming     = 2,
            Invalid     = 3
        }

        public enum TcpStatus
        {
            OK          = 0,
            GprsError   = 1,
            TlsError    = 2,
            ConnectError= 3
        }

        
        /// <summary>
        /// Battery range mapped to 0–100 %; values outside it are handled by ToPercentage.
        /// </summary>
        private const double MaxVoltage = 4.05;
        private const double MinVoltage = 3.5;
        /// <summary>
        /// RSSI range in dBm used for the signal percentage.
        /// </summary>
        private const int MinRssi = -110;
        private const int MaxRssi = -50;

        /// <summary>
        /// Battery voltage in mV.
        /// </summary>
        public int RawVoltage => Unsigned(0, 12);

        /// <summary>
        /// Flash pressure in Pa with 10000 offset
        /// </summary>
        public int RawPressure => Signed(12, 12);
        
        /// <summary>
        /// Returns the initialization status of the gateway device's SIM800.
        /// </summary>
        public InitStatus Init => (InitStatus) Unsigned(24, 2);
        
        /// <summary>
        /// Returns the SIM status of the gateway device's SIM800.
        /// </summary>
        public SimStatus Sim => (SimStatus) Unsigned(26, 2);

        /// <summary>
        /// Gets the GSM status of the gateway device's SIM800
        /// </summary>
        public GsmStatus Gsm => (GsmStatus)Unsigned(28, 2);
        
        /// <summary>
        /// Gets the TCP status of the gateway device's SIM800
        /// </summary>
        public TcpStatus Tcp => (TcpStatus)Unsigned(30, 2);
        
        /// <summary>
        /// Mobile Country Code (MCC)
        /// </summary>
        public int RawMcc => Unsigned(32, 10);

        /// <summary>
        /// Mobile Network Code (MNC)
        /// </summary>
        public int RawMnc => Unsigned(42, 10);

        /// <summary>
        /// Indicates whether to return the mobile network code formatted with 2 or 3 digits.
        /// </summary>
        public bool RawMnc3Digits => Unsigned(52, 1) == 1;

        /// <summary>
        /// Received signal strength
        /// </summary>
        public int RawRssi => Signed(56, 8);

        /// <summary>
        /// Gets the current battery voltage.
        /// </summary>
        public decimal? Voltage => RawVoltage.NullIf(0)?.Add(1000).ToDecimal(3);

        /// <summary>
        /// Gets the battery charge percentage.
        /// </summary>
        public int? VoltagePercentage => Voltage.ToPercentage(MinVoltage, MaxVoltage);

        /// <summary>
        /// Gets the environmental pressure in hPa.
        /// </summary>
        public decimal? Pressure => RawPressure.NullIf(-(1 << 11))?.Add(10000).ToDecimal(1);

        /// <summary>
        /// Gets the mobile country code (MCC) of the SIM800L.
        /// Returns NULL if there is no mobile network (for example in AIRPLANE mode).
        /// </summary>
        public string MobileCountryCode => RawMcc != 0 ? RawMcc.ToString("D3") : null;

        /// <summary>
        /// Gets the mobile network code (MNC) of the SIM800L.
        /// </summary>
        public string MobileNetworkCode => RawMnc != 0 ? RawMnc.ToString(RawMnc3Digits ? "D3" : "D2") : null;

        /// <summary>
        /// Gets the GSM network identifier (either MCC/MNC or none if unknown).
        /// </summary>
        public string GsmNetwork
        {
            get
            {
                // Returns null unless both codes are known, even though each code alone could
                // still be formatted.
                if (RawMcc == 0 || RawMnc == 0)
                    return null;

                return MobileCountryCode + "/" + MobileNetworkCode;
            }
        }

        /// <summary>
        /// Gets the received signal strength indication.
        /// </summary>
        public int? GsmRssi => RawRssi.NullIf(0);

        /// <summary>
        /// Gets the received signal strength as percentage [0:100]
        /// </summary>
        public int? GsmRssiPercentage => GsmRssi.ToPercentage(MinRssi, MaxRssi);

        /// <summary>
        /// At or below 3.6 V a warning is shown; a missing voltage compares false, so it gives no
        /// warning.
        /// </summary>
        private const decimal VoltageLimit = 3.6M;

        public override bool VoltageWarning => Voltage <= VoltageLimit;

        /// <summary>
        /// Gets whether a warning regarding the TCP status should be displayed
        /// </summary>
        public bool TcpWarning => Tcp != TcpStatus.OK;

        /// <summary>
        /// Gets whether a warning regarding the GSM status should be displayed
        /// </summary>
        public bool GsmWarning => Gsm == GsmStatus.Invalid || Gsm == GsmStatus.NoNetwork;

        /// <summary>
        /// Gets whether a warning regarding the SIM status should be displayed
        /// </summary>
        public bool SimWarning => Sim != SimStatus.OK;

        /// <summary>
        /// Gets whether a warning regarding the PIN status should be displayed
        /// </summary>
        public bool PinWarning => Sim == SimStatus.BadPin || Sim == SimStatus.Locked;

        /// <summary>
        /// Gets whether a warning regarding the initialization status should be displayed
        /// </summary>
        public bool InitWarning => Init != InitStatus.OK;
    }
}
