/*
 * Keeps a set of the cells the list has set up, adding each cell as it is set up and dropping it
 * when unhooked. Whenever SelectedItem changes, it walks each tracked ViewCell's element tree and
 * sets the attached IsSelected on every element to whether that cell's BindingContext equals the
 * selected item. A cell set up later is marked as soon as it arrives.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace MivaRa.Controls
{
    /// <summary>
    /// A list that marks every view of the selected item's row with the attached IsSelected, so a
    /// style trigger can highlight it.
    /// </summary>
    public class SelectionListView : ListView
    {
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.CreateAttached("IsSelected", typeof(bool), typeof(SelectionListView), false);

        public static bool GetIsSelected(BindableObject view) => (bool)view.GetValue(IsSelectedProperty);

        public static void SetIsSelected(BindableObject view, bool value) => view.SetValue(IsSelectedProperty, value);

        /// <summary>
        /// Holds only the cells between SetupContent and UnhookContent, so cells the list has
        /// released are not updated on later selection changes.
        /// </summary>
        readonly HashSet<Cell> _cells = new HashSet<Cell>();

        protected override void SetupContent(Cell content, int index)
        {
            base.SetupContent(content, index);
            _cells.Add(content);
            UpdateSelection(content);
        }

        protected override void UnhookContent(Cell content)
        {
            base.UnhookContent(content);
            _cells.Remove(content);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SelectedItemProperty.PropertyName)
            {
                foreach (var cell in _cells)
                    UpdateSelection(cell);
            }
        }

        void UpdateSelection(Cell cell)
        {
            if (cell is ViewCell viewCell && viewCell.View != null)
                Mark(viewCell.View, viewCell.BindingContext != null && Equals(viewCell.BindingContext, SelectedItem));
        }

        static void Mark(Element element, bool selected)
        {
            SetIsSelected(element, selected);
            // Recurses through LogicalChildren so nested layouts and their children get the flag
            // too, not only the root view.
            foreach (var child in ((IElementController)element).LogicalChildren)
                Mark(child, selected);
        }
    }
}
