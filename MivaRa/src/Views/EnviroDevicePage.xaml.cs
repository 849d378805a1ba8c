namespace MivaRa.Views
{
    using MivaRa.Devices;

    /// <summary>
    /// EnviroDevicePage.
    /// </summary>
    [SensorType('E', 'x')]
    public partial class EnviroDevicePage : DevicePage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnviroDevicePage"/> class.
        /// </summary>
        public EnviroDevicePage()
        {
            // Builds the settings table declared in the XAML; without it the page is empty.
            this.InitializeComponent();
        }
    }
}
