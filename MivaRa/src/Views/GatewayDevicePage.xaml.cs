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
            // Does nothing until the page is bound to a GatewayDevice.
            if (BindingContext is GatewayDevice gh)
            {
                gh.RunDiagnostic();
            }
        }

        void ClearDiagnosticLog(object sender, System.EventArgs e)
        {
            if (BindingContext is GatewayDevice gh)
            {
                gh.ClearDiagnostic();
            }
        }

        void SendDiagnostics(object sender, System.EventArgs e)
        {
            if (BindingContext is GatewayDevice gh)
            {
                // Sends the log as one text with one entry per line. The share task is not
                // awaited, so the handler returns while the share sheet is still open.
                Share.RequestAsync(string.Join("\n", gh.DiagnosticLog), $"HiveGateway Diagnostic Log");
            }
        }
    }
}
