/*
 * Builds a two-column grid as the cell's view. The first column is sized to fit a label bound to
 * the cell's Label property, and the second, star-sized column takes whatever view is assigned to
 * Content. The ContentProperty attribute lets XAML place a child element straight into Content.
 */
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A table row with a caption on the left and one view, its content, filling the rest.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class LabeledCell : ViewCell
    {
        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledCell), null);

        readonly Grid _grid;
        View _content;

        public LabeledCell()
        {
            var label = new Xamarin.Forms.Label { VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(nameof(Label), source: this));

            _grid = new Grid
            {
                Padding = new Thickness(15, 5),
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Children = { label }
            };
            View = _grid;
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public View Content
        {
            get => _content;
            set
            {
                // Removing the previous view first keeps the second column to a single child;
                // assigning null just empties that column.
                if (_content != null)
                    _grid.Children.Remove(_content);

                _content = value;

                // Add(view, 1, 0) places the view in column 1, row 0, beside the caption.
                if (_content != null)
                    _grid.Children.Add(_content, 1, 0);
            }
        }
    }
}
