/*
 * Puts a right-aligned, vertically centred label in the captioned row as its content and binds
 * that label's text to the cell's own Text property.
 */
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A table row showing a caption and a read-only value.
    /// </summary>
    public class DisplayCell : LabeledCell
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(DisplayCell), null);

        public DisplayCell()
        {
            var text = new Xamarin.Forms.Label { VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End };
            // The binding's source is the cell itself, not its BindingContext, so a page binds or
            // sets Text on the cell and the inner label follows.
            text.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(nameof(Text), source: this));
            Content = text;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}
