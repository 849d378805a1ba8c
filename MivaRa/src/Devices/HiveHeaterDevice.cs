/*
 * Models the hive heater: floating-point heater and regulator settings, each tied to a config key,
 * plus a regulator cycle kept as a CycleDef and packed by its own serializer. Streamed
 * HiveHeaterData readings become PlotSample values in one shared buffer. Two plot sources draw
 * from that buffer, one for the heater and one for the regulator, with three series each.
 * CanStart, CanStop and CanTriggerStart derive from Configurable, the current cycle and the chosen
 * future sensor, and are raised again whenever one of those changes. TriggerStart builds a cycle
 * from the Future* values and stores them as the next defaults.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using HivePlots;
using MivaRa.Devices.Data;

namespace MivaRa.Devices
{
    [SensorType('H', 'h')]
    public class HiveHeaterDevice : SensorDevice
    {
        /// <summary>
        /// A regulator cycle: the heater holds the hive sensor at SetPoint within Tolerance for
        /// Duration. A parameterless one has no sensor and means no cycle.
        /// </summary>
        [ConfigSerializer(typeof(ConfigSerializer))]
        public class CycleDef : IEquatable<CycleDef>
        {
            /// <summary>
            /// Leaves Sensor null, which CycleRunning, the serializer and SensorName all read as no
            /// cycle.
            /// </summary>
            public CycleDef() { }

            /// <summary>
            /// The sensor array is stored as given, not copied, so the caller must not change it
            /// afterwards.
            /// </summary>
            public CycleDef(byte[] sensor, float setPoint, float tolerance, TimeSpan duration)
            {
                Sensor = sensor;
                SetPoint = setPoint;
                Tolerance = tolerance;
                Duration = duration;
            }

            /// <summary>
            /// The hive sensor's address.
            /// </summary>
            public byte[] Sensor { get; }

            public float SetPoint { get; }

            public float Tolerance { get; }

            public TimeSpan Duration { get; }

            /// <summary>
            /// The title of the sensor among the devices the app knows, else its address; null
            /// without a cycle.
            /// </summary>
            public string SensorName => Sensor == null ? null : DeviceManager.Instance.Devices.OfType<SensorDevice>().FirstOrDefault(d => d.Address.ArrayEquals(Sensor))?.Title ?? Sensor.ToHexString(true, true, null);

            public bool Equals(CycleDef other)
            {
                if (other == null)
                    return false;

                // The floats are compared with ==, so a cycle whose set point or tolerance is NaN
                // never equals another cycle, not even an identical one.
                return Sensor.ArrayEquals(other.Sensor) && SetPoint == other.SetPoint && Tolerance == other.Tolerance && Duration == other.Duration;
            }

            public override bool Equals(object obj) => Equals(obj as CycleDef);

            /// <summary>
            /// XOR of the parts' hashes, so equal cycles (same address contents) hash alike; a null
            /// sensor contributes 0.
            /// </summary>
            public override int GetHashCode() => (Sensor?.GetArrayHashCode() ?? 0) ^ SetPoint.GetHashCode() ^ Tolerance.GetHashCode() ^ Duration.GetHashCode();

            /// <summary>
            /// A cycle is 18 bytes: the 6-byte sensor address, the set point and the tolerance as
            /// floats, and the duration as a 32-bit count of seconds, in machine byte order like
            /// the other values. No cycle takes zero bytes, and anything shorter than a cycle reads
            /// back as no cycle.
            /// </summary>
            class ConfigSerializer : IConfigSerializer
            {
                const int AddressLength = 6;
                /// <summary>
                /// Six address bytes plus three 4-byte values (set point, tolerance, seconds) give
                /// 18.
                /// </summary>
                const int Size = AddressLength + 12;

                public int SerializedSize(object value)
                {
                    // The null-conditional covers a null value as well as a parameterless cycle;
                    // both give 0 bytes.
                    return ((CycleDef)value)?.Sensor == null ? 0 : Size;
                }

                public void Serialize(object value, Span<byte> buffer)
                {
                    var cycle = (CycleDef)value;
                    if (cycle?.Sensor == null)
                        return;

                    var setPoint = cycle.SetPoint;
                    var tolerance = cycle.Tolerance;
                    // The cast drops fractions, so a duration of 90.7 seconds is written as 90.
                    var seconds = (uint)cycle.Duration.TotalSeconds;
                    // Only the first six address bytes are copied; AsSpan throws if the address is
                    // shorter than six.
                    cycle.Sensor.AsSpan(0, AddressLength).CopyTo(buffer);
                    // Set point at offset 6, tolerance at 10 and seconds at 14, each 4 bytes.
                    MemoryMarshal.Write(buffer.Slice(AddressLength), ref setPoint);
                    MemoryMarshal.Write(buffer.Slice(AddressLength + 4), ref tolerance);
                    MemoryMarshal.Write(buffer.Slice(AddressLength + 8), ref seconds);
                }

                public object Deserialize(ReadOnlySpan<byte> value)
                {
                    // Longer input is accepted; bytes past the 18th are ignored.
                    if (value.Length < Size)
                        return new CycleDef();

                    // ToArray copies the address out, so the cycle does not depend on the span's
                    // buffer.
                    return new CycleDef(value.Slice(0, AddressLength).ToArray(),
                        MemoryMarshal.Read<float>(value.Slice(AddressLength)),
                        MemoryMarshal.Read<float>(value.Slice(AddressLength + 4)),
                        TimeSpan.FromSeconds(MemoryMarshal.Read<uint>(value.Slice(AddressLength + 8))));
                }
            }
        }

        /// <summary>
        /// One streamed reading, as the plots draw it.
        /// </summary>
        readonly struct PlotSample
        {
            public readonly float hiveSet, hiveTemp, regulatorOut, heaterTemp, heaterAbsTemp, heaterOut;

            public PlotSample(HiveHeaterData data)
            {
                this.hiveSet = (float)data.HiveSet;
                this.hiveTemp = (float)data.HiveTemp;
                this.regulatorOut = (float)data.RegulatorOut;
                this.heaterTemp = (float)data.HeaterTemp;
                this.heaterAbsTemp = (float)data.HeaterAbsTemp;
                // In percent, so the output shares the scale of the temperatures.
                this.heaterOut = (float)data.HeaterOut * 100;
            }

            public float HiveSet { get { return hiveSet; } }
            public float HiveTemp { get { return hiveTemp; } }
            public float RegulatorOut { get { return regulatorOut; } }
            public float HeaterTemp { get { return heaterTemp; } }
            public float HeaterAbsTemp { get { return heaterAbsTemp; } }
            public float HeaterOut { get { return heaterOut; } }
        }

        /// <summary>
        /// Both plot sources read this one buffer, so each reading is stored once and shows on both
        /// plots.
        /// </summary>
        readonly Devices.PlotData.PlotData<PlotSample> _plotData = new Devices.PlotData.PlotData<PlotSample>(30000);

        public HiveHeaterDevice()
        {
            HeaterPlot = _plotData.GetSource(
                _plotData.GetSeries(s => s.HeaterTemp, Color.Red),
                _plotData.GetSeries(s => s.HeaterAbsTemp, Color.Orange),
                _plotData.GetSeries(s => s.HeaterOut, Color.Blue));
            RegulatorPlot = _plotData.GetSource(
                _plotData.GetSeries(s => s.HiveTemp, Color.Red),
                _plotData.GetSeries(s => s.HiveSet, Color.Green),
                _plotData.GetSeries(s => s.RegulatorOut, Color.Blue));
        }

        public IPlotSource HeaterPlot { get; }

        public IPlotSource RegulatorPlot { get; }

        #region Heater parameters

        /// <summary>
        /// Each setting stores the value and raises OnPropertyChanged with the old and new value
        /// only on a real change; every default of 0f matches its field's initial value.
        /// </summary>
        [ConfigKey("heater.gain.p", Default = 0f)]
        public float HeaterGainP
        {
            get { return heaterGainP; }
            set { if (heaterGainP == value) { return; } var oldValue = HeaterGainP; heaterGainP = value; OnPropertyChanged(nameof(HeaterGainP), oldValue, HeaterGainP); }
        }
        float heaterGainP = 0;

        [ConfigKey("heater.gain.i", Default = 0f)]
        public float HeaterGainI
        {
            get { return heaterGainI; }
            set { if (heaterGainI == value) { return; } var oldValue = HeaterGainI; heaterGainI = value; OnPropertyChanged(nameof(HeaterGainI), oldValue, HeaterGainI); }
        }
        float heaterGainI = 0;

        [ConfigKey("heater.gain.d", Default = 0f)]
        public float HeaterGainD
        {
            get { return heaterGainD; }
            set { if (heaterGainD == value) { return; } var oldValue = HeaterGainD; heaterGainD = value; OnPropertyChanged(nameof(HeaterGainD), oldValue, HeaterGainD); }
        }
        float heaterGainD = 0;

        [ConfigKey("heater.limit.i", Default = 0f)]
        public float HeaterLimitI
        {
            get { return heaterLimitI; }
            set { if (heaterLimitI == value) { return; } var oldValue = HeaterLimitI; heaterLimitI = value; OnPropertyChanged(nameof(HeaterLimitI), oldValue, HeaterLimitI); }
        }
        float heaterLimitI = 0;

        /// <summary>
        /// In ℃.
        /// </summary>
        [ConfigKey("heater.temp.limit", Default = 0f)]
        public float HeaterTempLimit
        {
            get { return heaterTempLimit; }
            set { if (heaterTempLimit == value) { return; } var oldValue = HeaterTempLimit; heaterTempLimit = value; OnPropertyChanged(nameof(HeaterTempLimit), oldValue, HeaterTempLimit); }
        }
        float heaterTempLimit = 0;

        /// <summary>
        /// In ℃.
        /// </summary>
        [ConfigKey("heater.temp.cooldown", Default = 0f)]
        public float HeaterCoolDown
        {
            get { return heaterCoolDown; }
            set { if (heaterCoolDown == value) { return; } var oldValue = HeaterCoolDown; heaterCoolDown = value; OnPropertyChanged(nameof(HeaterCoolDown), oldValue, HeaterCoolDown); }
        }
        float heaterCoolDown = 0;

        /// <summary>
        /// A fraction of full power, so 0.5 is 50 %.
        /// </summary>
        [ConfigKey("heater.power.limit", Default = 0f)]
        public float HeaterPowerLimit
        {
            get { return heaterPowerLimit; }
            set { if (heaterPowerLimit == value) { return; } var oldValue = HeaterPowerLimit; heaterPowerLimit = value; OnPropertyChanged(nameof(HeaterPowerLimit), oldValue, HeaterPowerLimit); }
        }
        float heaterPowerLimit = 0;

        #endregion

        #region Regulator parameters

        [ConfigKey("regulator.gain.p", Default = 0f)]
        public float RegulatorGainP
        {
            get { return regulatorGainP; }
            set { if (regulatorGainP == value) { return; } var oldValue = RegulatorGainP; regulatorGainP = value; OnPropertyChanged(nameof(RegulatorGainP), oldValue, RegulatorGainP); }
        }
        float regulatorGainP = 0;

        [ConfigKey("regulator.gain.i", Default = 0f)]
        public float RegulatorGainI
        {
            get { return regulatorGainI; }
            set { if (regulatorGainI == value) { return; } var oldValue = RegulatorGainI; regulatorGainI = value; OnPropertyChanged(nameof(RegulatorGainI), oldValue, RegulatorGainI); }
        }
        float regulatorGainI = 0;

        [ConfigKey("regulator.gain.d", Default = 0f)]
        public float RegulatorGainD
        {
            get { return regulatorGainD; }
            set { if (regulatorGainD == value) { return; } var oldValue = RegulatorGainD; regulatorGainD = value; OnPropertyChanged(nameof(RegulatorGainD), oldValue, RegulatorGainD); }
        }
        float regulatorGainD = 0;

        [ConfigKey("regulator.limit.i", Default = 0f)]
        public float RegulatorLimitI
        {
            get { return regulatorLimitI; }
            set { if (regulatorLimitI == value) { return; } var oldValue = RegulatorLimitI; regulatorLimitI = value; OnPropertyChanged(nameof(RegulatorLimitI), oldValue, RegulatorLimitI); }
        }
        float regulatorLimitI = 0;

        /// <summary>
        /// Null when the heater sent no cycle, which counts as no cycle like a parameterless one.
        /// </summary>
        [ConfigKey("regulator.cycle")]
        public CycleDef RegulatorCycle
        {
            get { return regulatorCycle; }
            set
            {
                // Equals(object, object) ends in CycleDef.Equals, so writing an equal cycle again
                // raises nothing.
                if (Equals(regulatorCycle, value)) { return; }
                var oldValue = RegulatorCycle;
                // The flags are read before the assignment so each event carries its true old
                // value; reading them afterwards would give the new value twice.
                var oldCanStart = CanStart;
                var oldCanStop = CanStop;
                var oldCanTriggerStart = CanTriggerStart;
                regulatorCycle = value;
                OnPropertyChanged(nameof(CanStart), oldCanStart, CanStart);
                OnPropertyChanged(nameof(CanStop), oldCanStop, CanStop);
                OnPropertyChanged(nameof(CanTriggerStart), oldCanTriggerStart, CanTriggerStart);
                OnPropertyChanged(nameof(RegulatorCycle), oldValue, RegulatorCycle);
            }
        }
        /// <summary>
        /// Starts as a parameterless cycle rather than null, so CycleRunning is false until the
        /// heater reports a cycle.
        /// </summary>
        CycleDef regulatorCycle = new CycleDef();

        #endregion

        #region Cycle

        /// <summary>
        /// Keys without a legacy ID are written only over the second configuration
        /// characteristic, so a heater that has only the first cannot be sent a cycle.
        /// </summary>
        public bool IsFirmwareVersionValid => ConfigVersion >= 2;

        /// <summary>
        /// Both null and a parameterless cycle count as not running.
        /// </summary>
        bool CycleRunning => RegulatorCycle?.Sensor != null;

        /// <summary>
        /// CanStart and CanStop are never both true, and both are false while not Configurable.
        /// </summary>
        public bool CanStart => Configurable && !CycleRunning;

        public bool CanStop => Configurable && CycleRunning;

        /// <summary>
        /// Example: configurable with no cycle but no sensor picked gives CanStart true and
        /// CanTriggerStart false.
        /// </summary>
        public bool CanTriggerStart => CanStart && FutureCycleSensor != null;

        public Device FutureCycleSensor
        {
            get { return futureCycleSensor; }
            set
            {
                // FutureCycleSensor feeds CanTriggerStart, so that flag's old value is captured
                // before the assignment as well.
                if (Equals(futureCycleSensor, value)) { return; }
                var oldValue = FutureCycleSensor;
                var oldCanTriggerStart = CanTriggerStart;
                futureCycleSensor = value;
                OnPropertyChanged(nameof(CanTriggerStart), oldCanTriggerStart, CanTriggerStart);
                OnPropertyChanged(nameof(FutureCycleSensor), oldValue, FutureCycleSensor);
            }
        }
        Device futureCycleSensor;

        /// <summary>
        /// In ℃.
        /// </summary>
        public double FutureCycleSetPoint
        {
            get { return futureCycleSetPoint; }
            set { if (futureCycleSetPoint == value) { return; } var oldValue = FutureCycleSetPoint; futureCycleSetPoint = value; OnPropertyChanged(nameof(FutureCycleSetPoint), oldValue, FutureCycleSetPoint); }
        }
        /// <summary>
        /// Starts from the last triggered cycle's set point held in Settings, which TriggerStart
        /// updates.
        /// </summary>
        double futureCycleSetPoint = Settings.Instance.LastHeaterCycleTemperature;

        public TimeSpan FutureCycleDuration
        {
            get { return futureCycleDuration; }
            set { if (futureCycleDuration == value) { return; } var oldValue = FutureCycleDuration; futureCycleDuration = value; OnPropertyChanged(nameof(FutureCycleDuration), oldValue, FutureCycleDuration); }
        }
        TimeSpan futureCycleDuration = TimeSpan.FromMinutes(Settings.Instance.LastHeaterCycleDurationMinutes);

        /// <summary>
        /// Setting the cycle writes it to the heater. The set point and duration are kept as the
        /// next cycle's defaults; the tolerance always comes from the settings.
        /// </summary>
        public void TriggerStart()
        {
            Settings.Instance.LastHeaterCycleTemperature = FutureCycleSetPoint;
            // Stored as whole minutes, so a duration of 90.5 minutes comes back as 90 minutes next
            // time.
            Settings.Instance.LastHeaterCycleDurationMinutes = (int)FutureCycleDuration.TotalMinutes;
            // FutureCycleSensor must be set, as CanTriggerStart requires; the RegulatorCycle
            // setter then raises the changes of all three flags, because a cycle with a sensor now
            // counts as running.
            RegulatorCycle = new CycleDef(FutureCycleSensor.Address, (float)FutureCycleSetPoint, (float)Settings.Instance.LastHeaterCycleTolerance, FutureCycleDuration);
        }

        /// <summary>
        /// Configurable feeds all three flags, so they are raised again whenever it changes.
        /// </summary>
        protected override void OnConfigurableChanged()
        {
            base.OnConfigurableChanged();
            FirePropertyChanged(nameof(CanStart));
            FirePropertyChanged(nameof(CanStop));
            FirePropertyChanged(nameof(CanTriggerStart));
        }

        #endregion

        protected override void OnStreamDataReceived(SensorData data)
        {
            // Base handling runs first; only HiveHeaterData readings reach the plots, and other
            // data types are ignored here.
            base.OnStreamDataReceived(data);

            if (data is HiveHeaterData heaterData)
                _plotData.AddSample(new PlotSample(heaterData));
        }
    }
}
