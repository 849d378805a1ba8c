/*
 * Gateway device holding GSM settings: APN name, user and password, and the SIM PIN. Each is bound
 * by a ConfigKey attribute to a configuration key and a legacy key. The setters compare strings
 * ordinally, so values that differ only in case count as changes, and an equal value raises no
 * notification. SimPinMasked is not stored but derived from SimPin on every read.
 */
using System;
using HiveBluetooth;
using HivePlots;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace MivaRa.Devices
{
    /* Subclass to get the diagnostic log streamed back */
    [SensorType('*', 'G')]
    internal class GatewayDevice: DiagnosticLogDevice
    {
        static readonly decimal GatewayBatteryAlertLimit = 3.5m;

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
            // The old masked text is read before the field changes, so the SimPinMasked
            // notification carries correct old and new values. It is raised before the SimPin
            // notification.
            set { if (string.Equals(simPin, value, System.StringComparison.Ordinal)) { return; } var oldValue = SimPin; var oldMasked = SimPinMasked; simPin = value; OnPropertyChanged(nameof(SimPinMasked), oldMasked, SimPinMasked); OnPropertyChanged(nameof(SimPin), oldValue, SimPin); }
        }
        string simPin = "";
        /// <summary>
        /// Gives one asterisk per PIN character, so a four-digit PIN shows as four asterisks. A
        /// null PIN gives no asterisks.
        /// </summary>
        public string SimPinMasked { get { return new string('*', SimPin?.Length ?? 0); } }
    }
}
