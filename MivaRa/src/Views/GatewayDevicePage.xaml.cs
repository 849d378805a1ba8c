/*
 * Page code-behind whose button handlers pass diagnostic actions to the GatewayDevice set as the
 * page's BindingContext.
 */
using MivaRa.Devices;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GatewayDevicePage : DevicePage
    {
        public GatewayDevicePage()
        {
            InitializeComponent();
        }

        void RunDiagnostic(object sender, System.EventArgs e)
        {
            // When BindingContext is null or not a GatewayDevice, the pattern match fails and the
            // click does nothing, as in the other handlers.
            if (BindingContext is GatewayDevice gateway)
            {
                gateway.RunDiagnostic();
            }
        }

        void ClearDiagnosticLog(object sender, System.EventArgs e)
        {
            if (BindingContext is GatewayDevice gateway)
            {
                gateway.ClearDiagnostic();
            }
        }

        void SendDiagnostics(object sender, System.EventArgs e)
        {
            if (BindingContext is GatewayDevice gateway)
            {
                // Joins the log entries one per line and opens the platform share sheet; the
                // returned task is not awaited.
                Share.RequestAsync(string.Join("\n", gateway.DiagnosticLog), $"HiveGateway Diagnostic Log");
            }
        }
    }
}
