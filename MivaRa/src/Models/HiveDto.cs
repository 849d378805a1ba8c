namespace MivaRa.Models
{
    /// <summary>
    /// A hive of a project, as the back end lists and creates it.
    /// </summary>
    public class HiveDto
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
