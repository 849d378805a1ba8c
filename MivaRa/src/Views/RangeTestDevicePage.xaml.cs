/*
 * Xamarin.Forms page whose event handlers pass user actions to the RangeTestDevice set as its
 * BindingContext, doing nothing when the context is any other type.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using MivaRa.Devices;

namespace MivaRa.Views {
  [SensorType ('R', '5')]
  [XamlCompilation (XamlCompilationOptions.Compile)]
  public partial class RangeTestDevicePage : DevicePage {
    public RangeTestDevicePage () {
      InitializeComponent ();
    }

    void RunTest (object sender, EventArgs e) {
      if (BindingContext is RangeTestDevice device)
        device.RunTest ();
    }

    void ClearLog (object sender, EventArgs e) {
      if (BindingContext is RangeTestDevice device)
        device.ClearLog ();
    }

    /// <summary>
    /// Joins the log entries with newlines into one text and hands it to the platform share sheet,
    /// titled "Range Test Log".
    /// </summary>
    void SendLog (object sender, EventArgs e) {
      if (BindingContext is RangeTestDevice device)
        Share.RequestAsync (string.Join ("\n", device.Log), "Range Test Log");
    }
  }
}
