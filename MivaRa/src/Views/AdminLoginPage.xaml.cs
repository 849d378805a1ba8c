/*
 * Shows a translated error alert whenever the shared admin manager reports an invalid login
 * attempt.
 */
using MivaRa.Extensions;
using MivaRa.Managers;
using Xamarin.Forms;

namespace MivaRa.Views
{
    public partial class AdminLoginPage : ContentPage
    {
        public AdminLoginPage()
        {
            InitializeComponent();
            // Each constructed page adds its own handler to the singleton's event.
            AdminManager.Instance.DisplayInvalidLoginPrompt += () =>
             {
                DisplayAlert("hdrError".Translate(), "lblBadLoginText".Translate(), "Ok");
            };
        }
    }
}
