/*
 * Defines a Xamarin.Forms content view whose layout comes entirely from its paired XAML file.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using HivePlots;
using System.Timers;
using System.Reactive.Linq;
using MivaRa.Devices;

namespace MivaRa.Views
{
    [SensorType('E', 'x')] //Enviro
    public partial class EnviroDeviceCell : ContentView
    {
        public EnviroDeviceCell()
        {
            // Builds the XAML-declared children, so any named elements stay null until this call
            // runs.
            InitializeComponent();
        }
    }
}
