/*
 * Decodes payload fields into a voltage, and into CO2, TVOC and CCS811 readings when Length is at
 * least 14; a Length over 11 selects the other voltage formula.
 */
namespace MivaRa.Devices.Data
{
    [SensorType('E', 'x')]
    public class EnviroData : SensorData
    {
        public decimal Voltage => (Length > 11 ? 2000 + Unsigned(0, 8).Scale(1500, 255) : 2500 + Unsigned(0, 8).Scale(1000, 255)).ToDecimal(3);

        public int? CO2 => Length - 8 >= 6 ? Unsigned(8, 16).NullIf(0xFDFD) : (int?)null;

        public int? TVOC => Length - 8 >= 6 ? Unsigned(24, 16).NullIf(0xFDFD) : (int?)null;

        public int? CCS811Current => Length - 8 >= 6 ? Unsigned(50, 6) : (int?)null;

        public int? CCS811ADC => Length - 8 >= 6 ? Unsigned(40, 10).NullIf(0x3FF) : (int?)null;
    }
}
