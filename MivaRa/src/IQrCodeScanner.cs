using System.Threading.Tasks;

namespace MivaRa
{
    /// <summary>
    /// The phone's camera scanner, fetched from DependencyService by AssignSensorToHivePage.
    /// </summary>
    public interface IQrCodeScanner
    {
        /// <summary>
        /// Shows the message while scanning and gives the scanned text, or null when cancelled.
        /// </summary>
        Task<string> ScanAsync(string message);
    }
}
