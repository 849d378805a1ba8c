using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using MivaRa.Extensions;
using MivaRa.Managers;

namespace MivaRa.Controls
{
    /// <summary>
    /// Shows the firmware version of the device, the BindingContext, and asks the back end for the
    /// firmware of the device's product whenever the version or product is read. A newer firmware
    /// is installed at once when the back end marks it automatic; otherwise its version is shown
    /// beside the device's, and a tap asks to install it. Installing downloads the image and hands
    /// it to Device.UpdateFirmware; the state cell shows the progress.
    /// </summary>
    public class FirmwareCell : ViewCell
    {
        // Bound to the device, so the cell hears of a new version or product without holding on
        // to the device.
        public static readonly BindableProperty ProductProperty = BindableProperty.Create(nameof(Product), typeof(Guid), typeof(FirmwareCell), Guid.Empty, propertyChanged: OnFirmwareChanged);

        public static readonly BindableProperty VersionProperty = BindableProperty.Create(nameof(Version), typeof(Version), typeof(FirmwareCell), null, propertyChanged: OnFirmwareChanged);

        private readonly Label _available;

        private FirmwareDto _offered;
        private int _check;

        public FirmwareCell()
        {
            SetBinding(ProductProperty, new Binding(nameof(Devices.Device.Product)));
            SetBinding(VersionProperty, new Binding(nameof(Devices.Device.Version)));

            var label = new Label { Text = "lblFirmware".Translate(), FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };

            var version = new Label { HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center };
            version.SetBinding(Label.TextProperty, nameof(Devices.Device.VersionString));

            _available = new Label { IsVisible = false, VerticalOptions = LayoutOptions.Center };

            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 10),
                Children = { label, version, _available }
            };
        }

        public Guid Product
        {
            get => (Guid)GetValue(ProductProperty);
            set => SetValue(ProductProperty, value);
        }

        public Version Version
        {
            get => (Version)GetValue(VersionProperty);
            set => SetValue(VersionProperty, value);
        }

        private static void OnFirmwareChanged(BindableObject bindable, object oldValue, object newValue) => ((FirmwareCell)bindable).CheckFirmware();

        private void Offer(FirmwareDto firmware)
        {
            _offered = firmware;
            _available.Text = firmware == null ? null : string.Format("fmtFirmwareAvailable".Translate(), firmware.Version);
            _available.IsVisible = firmware != null;
        }

        private async void CheckFirmware()
        {
            // Each check gets a new number, so the answer to an older one is dropped.
            var check = ++_check;
            Offer(null);

            var device = BindingContext as Devices.Device;
            if (device?.Version == null || device.Product == Guid.Empty)
                return;

            try
            {
                var firmware = await ApiClientManager.Instance.GetAsync<FirmwareDto>($"firmware/{device.Product}", null);
                if (check != _check || firmware?.Version == null || firmware.Version <= device.Version)
                    return;

                if (firmware.Automatic)
                    await UpdateAsync(device);
                else
                    Offer(firmware);
            }
            catch (ApiClientException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // No firmware for this product.
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "Product", device.Product.ToString() },
                    { "Version", device.VersionString }
                });
                Console.WriteLine($"Error while checking the firmware: {ex}");
            }
        }

        private static async Task UpdateAsync(Devices.Device device)
        {
            var image = await ApiClientManager.Instance.GetAsync<byte[]>($"firmware/{device.Product}/image", null);
            device.UpdateFirmware(image);
        }

        protected override async void OnTapped()
        {
            base.OnTapped();

            var device = BindingContext as Devices.Device;
            var firmware = _offered;
            if (device == null || firmware == null)
                return;

            var page = Application.Current.MainPage;
            if (!await page.DisplayAlert("hdrFirmwareUpdate".Translate(), string.Format("msgFirmwareUpdate".Translate(), device.Version, firmware.Version), "btnContinue".Translate(), "btnCancel".Translate()))
                return;

            Offer(null);
            try
            {
                await UpdateAsync(device);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "Product", device.Product.ToString() },
                    { "Version", firmware.Version.ToString() }
                });
                await page.DisplayAlert("hdrError".Translate(), "msgConnectionProblem".Translate(), "btnOk".Translate());
            }
        }
    }
}
