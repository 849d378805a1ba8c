/*
 * Shows app information: the page binds to itself, offering a command that passes a URL string to
 * the system launcher and a version label built from a translated caption plus the app's version
 * and build strings.
 */
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();

            OpenUrl = new Command<string>(
                (url) => {
                    Launcher.TryOpenAsync(url);
                }
            );

            // Set after OpenUrl is assigned, so bindings find the command already present.
            BindingContext = this;
        }

          private ICommand openUrl;
          public ICommand OpenUrl
          {
            get => openUrl;
            private set
            {
              // Assigning the same command again raises no change notification.
              if (Equals(openUrl, value)) return;
              openUrl = value;
              OnPropertyChanged();
            }
          }

        public string VersionSection
        {
            get { 
                  
                  // Result takes the form "<caption> <version> (<build>)".
                  return Extensions.TranslateExtension.Translate("lblAboutVersion") + " " + AppInfo.VersionString + " (" + AppInfo.BuildString + ")";
                  }
        }

    }
}
