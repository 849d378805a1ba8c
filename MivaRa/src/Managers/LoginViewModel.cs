using System.Windows.Input;
using Xamarin.Forms;

namespace MivaRa.Managers
{
    /// <summary>
    /// The entries and the submit button of AdminLoginPage.
    /// </summary>
    public class LoginViewModel
    {
        internal LoginViewModel(AdminManager manager)
        {
            SubmitCommand = new Command(async () => await manager.LoginAsync(Username, Password));
        }

        public string Username { get; set; }

        public string Password { get; set; }

        public ICommand SubmitCommand { get; }
    }
}
