using Xamarin.Forms;
using MivaRa.Devices;
using MivaRa.Views;

namespace MivaRa.Controls
{
    /// <summary>
    /// Shows a label and a text (the hive a sensor is assigned to). A tap starts the wizard that
    /// assigns the page's sensor, the BindingContext, to a hive.
    /// </summary>
    public class SensorHiveCell : ViewCell
    {
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(SensorHiveCell));

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SensorHiveCell));

        public SensorHiveCell()
        {
            var label = new Xamarin.Forms.Label { FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(nameof(Label), source: this));

            var text = new Xamarin.Forms.Label { HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center };
            text.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(nameof(Text), source: this));

            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 10),
                Children = { label, text }
            };
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        protected override async void OnTapped()
        {
            base.OnTapped();

            if (BindingContext is SensorDevice device)
                await new AssignSensorToHivePage().InitializeWizardAsync(device);
        }
    }
}
