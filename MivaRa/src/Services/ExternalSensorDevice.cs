/*
 * Adds external-sensor behavior on top of SensorDevice. Parsed readings from advertisements or raw
 * bytes are copied into Voltage, Humidity, Temperature, Pressure and Weight, each raising its own
 * change. A calibration weight is stored in the application's property bag under one key, so every
 * instance reads and writes the same value. An editable text form of it is parsed back on edit
 * completion. SetZeroAsync and SetWeightAsync write commands to the configuration characteristic
 * and do nothing when the device has none.
 */
using HiveBluetooth;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

namespace MivaRa.Services
{
    internal class ExternalSensorDevice : SensorDevice
    {
        /// <summary>
        /// Used whenever no decimal is stored under the CalibrationWeight key.
        /// </summary>
        static readonly decimal DefaultCalibrationWeight = 5M;

        decimal pressure;
        decimal weight;
        string calibrationWeightText;

        public ExternalSensorDevice()
        {
            this.FormatCalibrationWeightText();
        }

        #region Bindable Properties

        public decimal Pressure
        {
            get
            {
                return this.pressure;
            }
            private set
            {
                if (this.pressure == value)
                {
                    return;
                }

                var before = this.Pressure;
                this.pressure = value;
                var after = this.Pressure;
                this.OnPropertyChanged(nameof(Pressure), before, after);
            }
        }

        public decimal Weight
        {
            get
            {
                return weight;
            }
            private set
            {
                if (this.weight == value)
                {
                    return;
                }

                var before = this.Weight;
                this.weight = value;
                var after = this.Weight;
                this.OnPropertyChanged(nameof(Weight), before, after);
            }
        }

        public decimal CalibrationWeight
        {
            get
            {
                // A stored value that is not a decimal also falls back to the default.
                return Application.Current.Properties.TryGetValue(nameof(CalibrationWeight), out var o) && o is decimal w
                    ? w
                    : DefaultCalibrationWeight;
            }
            set
            {
                if (this.CalibrationWeight == value)
                {
                    return;
                }

                var before = this.CalibrationWeight;
                // Read back after writing, so the change reports the value actually stored.
                Application.Current.Properties[nameof(CalibrationWeight)] = value;
                var after = this.CalibrationWeight;
                this.OnPropertyChanged(nameof(CalibrationWeight), before, after);
            }
        }

        public string CalibrationWeightText
        {
            get
            {
                return this.calibrationWeightText;
            }
            set
            {
                // Compares ordinally, so "5 kg" and "5 KG" count as different texts.
                if (string.Equals(this.calibrationWeightText, value))
                {
                    return;
                }

                var before = this.CalibrationWeightText;
                this.calibrationWeightText = value;
                var after = this.CalibrationWeightText;
                this.OnPropertyChanged(nameof(CalibrationWeightText), before, after);
            }
        }

        internal void CalibrationWeightEditingComplete()
        {
            // Accepts a comma as decimal separator and the unit left in place. Invalid text keeps the
            // old value, and the text is reformatted either way.
            if (decimal.TryParse(this.CalibrationWeightText.Replace("kg", string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w))
            {
                this.CalibrationWeight = w;
            }

            this.FormatCalibrationWeightText();
        }

        void FormatCalibrationWeightText()
        {
            // Display text includes the unit, which parsing it back skips.
            this.CalibrationWeightText = $"{this.CalibrationWeight} kg";
        }

        #endregion

        internal override void UpdateData(SensorData data)
        {
            // Readings of any other sensor type are ignored.
            if (data is SensorDataExternal edat)
            {
                this.Voltage = edat.Voltage;
                this.Humidity = edat.Humidity;
                this.Temperature = edat.Temperature;
                this.Pressure = edat.Pressure;
                this.Weight = edat.Weight;
            }
        }

        internal override void UpdateData(byte[] data)
        {
            // Lets raw payload bytes follow the same path as parsed advertisement readings.
            this.UpdateData(new SensorDataExternal(data));
        }

        internal Task SetZeroAsync()
        {
            // Sends the single command byte 0x20 as a write with response.
            return this.TryGetCharacteristic(Guids.svcHive, Guids.chConfig, out var c)
                ? c.WriteAsync(new byte[] { 0x20 })
                : Task.CompletedTask;
        }

        internal Task SetWeightAsync()
        {
            if (!this.TryGetCharacteristic(Guids.svcHive, Guids.chConfig, out var c))
            {
                return Task.CompletedTask;
            }

            // Sends the weight in thousandths as a little-endian 16-bit value after the command
            // byte 0x21; the fraction below a thousandth is truncated. For example, 5 kg gives
            // 5000 = 0x1388, sent as {0x21, 0x88, 0x13}. Only the low 16 bits are sent.
            var w = (uint)(this.CalibrationWeight * 1000);
            return c.WriteWithoutResponseAsync(new byte[] { 0x21, (byte)w, (byte)(w >> 8) });
        }
    }
}
