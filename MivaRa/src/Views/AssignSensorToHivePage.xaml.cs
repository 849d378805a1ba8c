/*
 * Walks the user through moving a sensor device to a hive in a project that is identified by
 * scanned QR codes. InitializeWizardAsync pushes the page and then asks for scans: first the
 * current project's key, only if the device already has a hive, then the new project's key. It
 * then lists the new project's hives, leaving out the device's current one. If a scan or the hive
 * request fails, the page pops itself. AssignClicked uses the keys that the scan callbacks stored
 * in fields to create or pick a hive, post the assignment, update the device and close the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MivaRa.Devices;
using MivaRa.Managers;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using MivaRa.Extensions;
using MivaRa.Models;

namespace MivaRa.Views
{
    public partial class AssignSensorToHivePage : ContentPage
    {
        /// <summary>
        /// Resolved once in the constructor; a null result from ScanAsync is read as a cancelled or
        /// failed scan.
        /// </summary>
        private readonly IQrCodeScanner _scanner;
        /// <summary>
        /// Only set when the device already has a HiveID; otherwise it stays null until
        /// AssignClicked puts it into the query string.
        /// </summary>
        private string _currentProjectApiKey;
        private string _newProjectApiKey;
        private SensorDevice _device;

        public AssignSensorToHivePage()
        {
            InitializeComponent();

            _scanner = DependencyService.Get<IQrCodeScanner>();
        }

        public async Task InitializeWizardAsync(SensorDevice device)
        {
            // The page is pushed before any scan, so the PopAsync below can remove it again when
            // initialization fails.
            await Application.Current.MainPage.Navigation.PushAsync(this);

            _device = device;

            if (await TryInitializeHiveListAsync())
            {
                return;
            }

            await Navigation.PopAsync();
        }

        private async Task<bool> TryInitializeHiveListAsync()
        {
            if (_device.HiveID != null)
            {
                if (!await TryScanApiKeyAsync(StringExtensions.Translate("msgScanCurrentProjectKey"),
                    StringExtensions.Translate("lblCurrentProjectKey"),
                    result => _currentProjectApiKey = result))
                {
                    return false;
                }
            }

            if (!await TryScanApiKeyAsync(StringExtensions.Translate("msgScanNewProjectKey"),
                StringExtensions.Translate("lblNewProjectKey"),
                result => _newProjectApiKey = result))
            {
                return false;
            }

            try
            {
                // The hive list comes from the new project's key. SingleOrDefault throws if two
                // hives share the current ID, and that exception lands in the catch below.
                var result = (await ApiClientManager.Instance.GetAsync<HiveDto[]>("hives", _newProjectApiKey)).ToList();
                var currentHive = result.SingleOrDefault(h => h.Id == _device.HiveID);

                if (currentHive != null)
                {
                    // The device's current hive is removed so it cannot be picked as the target
                    // again.
                    result.Remove(currentHive);
                }

                LvHives.ItemsSource = result;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    {"DeviceId", _device.ID?.ToString()},
                    {"DeviceAddress", _device.Address.ToHexString()},
                    {"DeviceType", _device.Type.ToString()}
                });

                await DisplayAlert(StringExtensions.Translate("hdrError"), StringExtensions.Translate("msgConnectionProblem"), "Ok");

                return false;
            }

            return true;
        }

        private async void AssignClicked(object sender, EventArgs e)
        {
            HiveDto newHive = null;

            try
            {
                // A typed name wins over a list selection: a new hive is created in the new
                // project even if a row is selected.
                if (!string.IsNullOrWhiteSpace(NewHiveName.Text))
                {
                    var newHiveName = NewHiveName.Text.Trim();

                    newHive = await ApiClientManager.Instance.PostAsync<HiveDto>("hives", _newProjectApiKey, new { Name = newHiveName });
                }
                else
                {
                    newHive = (HiveDto) LvHives.SelectedItem;
                }

                if (newHive == null)
                {
                    await DisplayAlert(StringExtensions.Translate("hdrError"), StringExtensions.Translate("lblSelectHiveOrTypeName"), "Ok");

                    return;
                }

                string path;
                object data = null;

                // A device with a server ID is moved by that ID, passing the current project key
                // for authorization. A device without one is registered from its MAC address,
                // class and type, sent in the body.
                if (_device.ID.HasValue)
                {
                    path = $"hives/{newHive.Id}/sensor/{_device.ID}?currentProjectKey={_currentProjectApiKey}";
                }
                else
                {
                    path = $"hives/{newHive.Id}/sensor";
                    data = new {MacAddress = _device.Address.ToHexString(true, true, null), SensorClassID = _device.Type.Class, SensorTypeID = _device.Type.Type };
                }

                // The device fields change only after the post returns. A failed post throws first
                // and leaves the device untouched.
                using (await ApiClientManager.Instance.PostAsync(path, _newProjectApiKey, data))
                {
                    _device.HiveID = newHive.Id;
                    _device.Name = newHive.Name;

                    await Navigation.PopAsync();
                }
            }
            catch (ApiClientException ex)
            {
                // A 404 or 401 is taken as a wrong project key, and the wizard closes. Other API
                // errors are logged and leave the page open for another try.
                if (ex.StatusCode == HttpStatusCode.NotFound || ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await DisplayAlert(StringExtensions.Translate("hdrError"), StringExtensions.Translate("msgBadProjectKey"), "Ok");

                    await Navigation.PopAsync();
                }
                else
                {
                    Crashes.TrackError(ex, new Dictionary<string, string>
                    {
                        {"NewHiveName", newHive?.Name},
                        {"DeviceId", _device.ID?.ToString()},
                        {"DeviceAddress", _device.Address.ToHexString()},
                        {"DeviceType", _device.Type.ToString()}
                    });

                    await DisplayAlert(StringExtensions.Translate("hdrError"), StringExtensions.Translate("msgConnectionProblem"), "Ok");
                }
            }
        }

        private async Task<bool> TryScanApiKeyAsync(string popupMessage, string scannerMessage, Action<string> apiKeyCallback)
        {
            var mainPage = Application.Current.MainPage;

            await mainPage.DisplayAlert(StringExtensions.Translate("hdrScan"), popupMessage, "Ok");

            var result = await _scanner.ScanAsync(scannerMessage);

            if (result == null)
            {
                return false;
            }

            // Scanned codes must contain "/install/"; anything else is rejected as a bad key.
            if (!result.Contains("/install/"))
            {
                await mainPage.DisplayAlert(StringExtensions.Translate("hdrError"), StringExtensions.Translate("msgBadApiKey"), "Ok");

                return false;
            }

            // The key is whatever follows the last "/install/", which is 9 characters long: for
            // "a/install/b/install/XYZ" the key is "XYZ".
            var apiKey = result.Substring(result.LastIndexOf("/install/", StringComparison.Ordinal) + 9);

            apiKeyCallback(apiKey);

            return true;
        }
    }
}
