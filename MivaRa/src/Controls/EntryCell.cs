using MivaRa.Effects;
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A table row with a caption and an editable value. The box shows DisplayText (or Text) while
    /// not editing and EditText (or Text) once editing starts. Text takes the typed value only when
    /// editing completes, as every change of a bound device setting is written to the device.
    /// </summary>
    public class EntryCell : LabeledCell
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(EntryCell), null, BindingMode.TwoWay, propertyChanged: OnShownTextChanged);

        public static readonly BindableProperty DisplayTextProperty =
            BindableProperty.Create(nameof(DisplayText), typeof(string), typeof(EntryCell), null, propertyChanged: OnShownTextChanged);

        public static readonly BindableProperty EditTextProperty =
            BindableProperty.Create(nameof(EditText), typeof(string), typeof(EntryCell), null);

        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(EntryCell), null);

        public static readonly BindableProperty KeyboardProperty =
            BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(EntryCell), Keyboard.Default);

        readonly Entry _entry;
        bool _editing;

        public EntryCell()
        {
            _entry = new Entry { HorizontalTextAlignment = TextAlignment.End };
            _entry.Effects.Add(new NoBorder());
            _entry.SetBinding(Entry.PlaceholderProperty, new Binding(nameof(Placeholder), source: this));
            _entry.SetBinding(InputView.KeyboardProperty, new Binding(nameof(Keyboard), source: this));
            _entry.SetBinding(VisualElement.IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));
            _entry.Focused += (sender, e) => StartEditing();
            _entry.Unfocused += (sender, e) => CancelEditing();
            _entry.Completed += (sender, e) => Commit();
            Content = _entry;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string DisplayText
        {
            get => (string)GetValue(DisplayTextProperty);
            set => SetValue(DisplayTextProperty, value);
        }

        public string EditText
        {
            get => (string)GetValue(EditTextProperty);
            set => SetValue(EditTextProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public Keyboard Keyboard
        {
            get => (Keyboard)GetValue(KeyboardProperty);
            set => SetValue(KeyboardProperty, value);
        }

        static void OnShownTextChanged(BindableObject target, object oldValue, object newValue)
        {
            ((EntryCell)target).ShowDisplayText();
        }

        /// <summary>
        /// A value arriving while the user edits does not overwrite the typing.
        /// </summary>
        void ShowDisplayText()
        {
            if (!_editing)
                _entry.Text = DisplayText ?? Text;
        }

        void StartEditing()
        {
            _editing = true;
            _entry.Text = EditText ?? Text;
        }

        /// <summary>
        /// Leaving the box without completing drops the typing.
        /// </summary>
        void CancelEditing()
        {
            if (!_editing)
                return;

            _editing = false;
            ShowDisplayText();
        }

        void Commit()
        {
            _editing = false;
            Text = _entry.Text;
            ShowDisplayText();
        }
    }
}
