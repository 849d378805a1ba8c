/*
 * Sets the process-wide culture from a platform-supplied culture name, builds the shell UI in a
 * forced light theme, and sends unhandled and unobserved task exceptions to AppCenter crash
 * reporting. DeviceManager.Instance is started on launch and resume and stopped on sleep, so it
 * runs only while the app is in the foreground.
 */
using MivaRa.Devices;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            // Any failure here, such as no registered platform service or an unknown culture name,
            // is swallowed and the default culture stays in place.
            try{
                var name = DependencyService.Get<IOsCulture>().GetCultureName();
                CultureInfo customCulture = CultureInfo.GetCultureInfo(name);
                // Setting the defaults rather than only the current thread makes threads created
                // later use the same culture.
                CultureInfo.DefaultThreadCurrentCulture=customCulture;
                CultureInfo.DefaultThreadCurrentUICulture=customCulture;
            }
            catch
            {
            }

            InitializeComponent();

            MainPage = new AppShell();
            Current.UserAppTheme = OSAppTheme.Light;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Crashes.TrackError(e.Exception);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Crashes.TrackError((Exception)e.ExceptionObject);
        }

        protected override void OnStart()
        {
            // Handle when your app starts
            AppCenter.Start("android={android-app-secret};" +
                "ios={ios-app-secret}",
                typeof(Analytics), typeof(Crashes));
            // AppCenter is started first so that crash tracking is already active when device work
            // begins.
            DeviceManager.Instance.Start();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            DeviceManager.Instance.Stop();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            DeviceManager.Instance.Start();
        }
    }
}
