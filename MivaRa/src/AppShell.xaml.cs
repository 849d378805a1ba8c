/*
 * Locks each top-level shell item's flyout open in landscape and uses a collapsible flyout in
 * portrait. After each navigation, it passes the set of Device objects bound to pages on the
 * navigation stack to DeviceManager.Instance.UpdateFocused.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MivaRa.Devices;
using MivaRa.Views;
using Xamarin.Essentials;
using Device = MivaRa.Devices.Device;

namespace MivaRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Null until the first size allocation, so the first call always applies a behavior, and
        /// later calls with an unchanged behavior return early.
        /// </summary>
        FlyoutBehavior? currentFlyoutBehavior;

        public AppShell()
        {
            InitializeComponent();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            SetItemsFlyoutBehavior(DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape ? FlyoutBehavior.Locked : FlyoutBehavior.Flyout);
            base.OnSizeAllocated(width, height);
        }

        protected override void OnNavigated(ShellNavigatedEventArgs args)
        {
            base.OnNavigated(args);

            // A HashSet, so a device bound to several stacked pages is passed only once.
            HashSet<Device> devicesInNavigationStack = new HashSet<Device>();
            foreach (var page in Navigation.NavigationStack)
            {
                // Null pages and pages whose binding context is not a Device are skipped.
                var device = page?.BindingContext as Device;
                if (device != null)
                {
                    devicesInNavigationStack.Add(device);
                }
            }
            DeviceManager.Instance.UpdateFocused(devicesInNavigationStack);
        }

        void SetItemsFlyoutBehavior(FlyoutBehavior behavior)
        {
            if (currentFlyoutBehavior == behavior)
                return;

            currentFlyoutBehavior = behavior;

            foreach (var item in Items)
            {
                Shell.SetFlyoutBehavior(item, behavior);
            }
        }
    }
}
