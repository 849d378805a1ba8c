/*
 * Associates sensor type 'H','c' with a data class that adds no fields.
 */
namespace MivaRa.Devices.Data
{
    [SensorType('H', 'c')]
    public class HiveCounterData : SensorData
    {
    }
}
