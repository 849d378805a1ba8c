/*
 * Picks the list cell for each device. Gateway devices get the gateway cell. Sensor devices get
 * their sensor type's template, or the unknown-sensor cell if the type has none. Anything else
 * gets the unknown-sensor cell.
 */
using MivaRa.Views;
using Xamarin.Forms;

namespace MivaRa.Devices
{
    internal class DeviceTemplateSelector: DataTemplateSelector
    {
        /// <summary>
        /// Both templates are static, so every selector instance shares them.
        /// </summary>
        static DataTemplate gatewayTemplate = new DataTemplate(() => new ViewCell { View = new GatewayCell() });
        static DataTemplate unknownTemplate = new DataTemplate(() => new ViewCell { View = new UnknownSensorCell() });

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is GatewayDevice) { return gatewayTemplate; }
            if (item is SensorDevice sd)
            {
                return sd.Type.DataTemplate ?? unknownTemplate;
            }
            return unknownTemplate;
        }
    }
}
