namespace MivaRa.Models
{
    /// <summary>
    /// What the back end knows of a sensor, looked up by its address. HiveID stays null while the
    /// sensor belongs to no hive.
    /// </summary>
    public class SensorDeviceInfo
    {
        public int? ID { get; set; }

        public string Name { get; set; }

        public int? HiveID { get; set; }
    }
}
