using System;

namespace MivaRa.Devices.Data
{
    /// <summary>
    /// The heater's status record, 153 bits little-endian, so it fits the 20 payload bytes an
    /// advert leaves. Temperatures are signed tenths of ℃, the heater terms signed hundredths of
    /// the output, times whole minutes with 0x3FF meaning no cycle runs.
    /// <code>
    /// bits      field          width
    /// 0-11      HiveSet        s12  0.1 ℃
    /// 12-23     HiveTemp       s12  0.1 ℃
    /// 24-33     Elapsed        u10  min, 0x3FF = no cycle
    /// 34-43     Remaining      u10  min, 0x3FF = no cycle
    /// 44-55     RegulatorP     s12  0.1 ℃
    /// 56-67     RegulatorI     s12  0.1 ℃
    /// 68-79     RegulatorD     s12  0.1 ℃
    /// 80-91     RegulatorOut   s12  0.1 ℃
    /// 92-103    HeaterTemp     s12  0.1 ℃
    /// 104-113   HeaterP        s10  0.01
    /// 114-123   HeaterI        s10  0.01
    /// 124-133   HeaterD        s10  0.01
    /// 134-140   HeaterOut      u7   0.01 (0-100 %)
    /// 141-152   HeaterAbsTemp  s12  0.1 ℃
    /// </code>
    /// </summary>
    [SensorType('H', 'h')]
    public class HiveHeaterData : SensorData
    {
        public decimal HiveSet => Signed(0, 12).ToDecimal(1);

        public decimal HiveTemp => Signed(12, 12).ToDecimal(1);

        public TimeSpan? Elapsed => Unsigned(24, 10).NullIf(0x3FF)?.Mul(60).ToTimeSpanFromSeconds();

        public TimeSpan? Remaining => Unsigned(34, 10).NullIf(0x3FF)?.Mul(60).ToTimeSpanFromSeconds();

        public decimal RegulatorP => Signed(44, 12).ToDecimal(1);

        public decimal RegulatorI => Signed(56, 12).ToDecimal(1);

        public decimal RegulatorD => Signed(68, 12).ToDecimal(1);

        public decimal RegulatorOut => Signed(80, 12).ToDecimal(1);

        public decimal HeaterTemp => Signed(92, 12).ToDecimal(1);

        public decimal HeaterP => Signed(104, 10).ToDecimal(2);

        public decimal HeaterI => Signed(114, 10).ToDecimal(2);

        public decimal HeaterD => Signed(124, 10).ToDecimal(2);

        public decimal HeaterOut => Unsigned(134, 7).ToDecimal(2);

        public decimal HeaterAbsTemp => Signed(141, 12).ToDecimal(1);
    }
}
