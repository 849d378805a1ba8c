/*
 * Handles the start button: if the page is bound to a HiveHeaterDevice, it starts that device and
 * closes the page by popping it from navigation.
 */
using MivaRa.Devices;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HeaterStartPage : ContentPage
    {
        public HeaterStartPage()
        {
            InitializeComponent();
        }

        void Start_Clicked(object sender, EventArgs e)
        {
            var vm = BindingContext as HiveHeaterDevice;
            // With any other or no binding context, the click does nothing and the page stays
            // open.
            if (vm != null)
            {
                vm.TriggerStart();

                // The pop is not awaited, so the handler returns before the page has closed.
                Navigation.PopAsync();
            }
        }
    }
}
