using System;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;

namespace MivaRa.Managers
{
    /// <summary>
    /// Process-wide admin login, bound by AdminLoginPage. The login lasts until the app ends.
    /// </summary>
    public class AdminManager : INotifyPropertyChanged
    {
        public static readonly AdminManager Instance = new AdminManager();

        private bool isLoggedIn;

        private AdminManager()
        {
            LoginViewModel = new LoginViewModel(this);
        }

        public LoginViewModel LoginViewModel { get; }

        public bool IsLoggedIn
        {
            get => isLoggedIn;
            private set
            {
                if (isLoggedIn == value)
                    return;

                isLoggedIn = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoggedIn)));
            }
        }

        /// <summary>
        /// Raised when the back end refuses the user name and password.
        /// </summary>
        public event Action DisplayInvalidLoginPrompt;

        public event PropertyChangedEventHandler PropertyChanged;

        internal async Task LoginAsync(string username, string password)
        {
            try
            {
                using (await ApiClientManager.Instance.PostAsync("admin/login", null, new { Username = username, Password = password }))
                {
                    IsLoggedIn = true;
                }
            }
            catch (ApiClientException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                IsLoggedIn = false;
                DisplayInvalidLoginPrompt?.Invoke();
            }
            catch (Exception ex)
            {
                // Any other failure leaves the login state as it was; it is tracked, not shown.
                Crashes.TrackError(ex);
                Console.WriteLine($"Error while logging in: {ex}");
            }
        }
    }
}
