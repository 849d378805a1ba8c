/*
 * Hive external scale sensor that sends zero-offset and gain settings to the device. The gain
 * comes from a calibration weight kept in the application's properties.
 */
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace MivaRa.Devices
{
    [SensorType('H', 'e')]
    internal class HiveExternalSensorDevice: SensorDevice
    {
        static readonly decimal DefaultCalibrationWeight = 5m;

        public decimal CalibrationWeight
        {
            // The weight is stored app-wide, so all instances share it. A missing or non-decimal
            // value reads as 5.
            get { return Application.Current.Properties.TryGetValue("CalibrationWeight", out var o) && o is decimal v ? v : DefaultCalibrationWeight; }
            set { if (decimal.Equals(CalibrationWeight, value)) { return; } var oldValue = CalibrationWeight; Application.Current.Properties["CalibrationWeight"] = value; OnPropertyChanged(nameof(CalibrationWeight), oldValue, CalibrationWeight); }
        }

        internal Task SetZeroAsync()
        {
            SetConfiguration(new ConfigKey("scale.offset", (byte)0x20), System.ReadOnlyMemory<byte>.Empty);
            return Task.CompletedTask;
        }

        internal Task SetWeightAsync()
        {
            // The weight is sent in thousandths, truncated, as two little-endian bytes. A weight
            // of 5 gives 5000, sent as 0x88, 0x13. Only the low 16 bits are sent.
            var thousandths = (uint)(CalibrationWeight * 1000);
            SetConfiguration(new ConfigKey("scale.gain", (byte)0x21), new byte[] { (byte)thousandths, (byte)(thousandths >> 8) });
            return Task.CompletedTask;
        }
    }
}
