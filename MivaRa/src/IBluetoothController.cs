using System.Threading.Tasks;

namespace MivaRa
{
    /// <summary>
    /// Fetched from DependencyService by DeviceManager when the Bluetooth adapter is off.
    /// </summary>
    public interface IBluetoothController
    {
        /// <summary>
        /// Switches Bluetooth on, or tells the user to; the task ends when that is done.
        /// </summary>
        Task EnableOrShowAlert();
    }
}
