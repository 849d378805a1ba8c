using MivaRa.Effects;
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A label whose font shrinks to fit its space, and whose text turns red while Warning is set.
    /// </summary>
    public class AutoLabel : Label
    {
        public static readonly BindableProperty WarningProperty =
            BindableProperty.Create(nameof(Warning), typeof(bool), typeof(AutoLabel), false, propertyChanged: (target, oldValue, newValue) => ((AutoLabel)target).OnWarningChanged());

        public AutoLabel()
        {
            Effects.Add(new LabelSizeFontToFit());
        }

        public bool Warning
        {
            get => (bool)GetValue(WarningProperty);
            set => SetValue(WarningProperty, value);
        }

        void OnWarningChanged()
        {
            // Clearing gives back the colour of the style or the default.
            if (Warning)
                TextColor = Color.Red;
            else
                ClearValue(TextColorProperty);
        }
    }
}
