/*
 * Shows log entries as fixed-height rows, and keeps the last row in view while the user is looking
 * at the end of the list. When the last row appears, the view subscribes to the source list's
 * change events, and each change then scrolls to the last item. When that row leaves the view, it
 * unsubscribes. The autoList field holds this state: it is non-null only while subscribed.
 */
using System.Collections;
using System.Collections.Specialized;

using Xamarin.Forms;

using MivaRa.Devices;

namespace MivaRa.Views
{
    public class LogView : ListView
    {
        public LogView()
        {
            SeparatorVisibility = SeparatorVisibility.None;
            SelectionMode = ListViewSelectionMode.None;
            RowHeight = 20;

            BackgroundColor = Color.White;

            ItemAppearing += LogView_ItemAppearing;
            ItemDisappearing += LogView_ItemDisappearing;

            // This style has no key, so labels inside rows that set no style of their own are
            // truncated to one line, which fits the 20-unit rows.
            Resources.Add(new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
                    new Setter { Property = Label.FontSizeProperty, Value = 15 }
                }
            });
        }

        protected override Cell CreateDefault(object item)
        {
            // Items that are not ILogEntry, or whose CreateView returns null, fall back to the
            // default cell.
            if (item is ILogEntry entry)
            {
                View view = entry.CreateView();
                if (view != null)
                {
                    // Workaround to avoid strikethrough text by preventing cell from being used by TextCell
                    return new ViewCell
                    {
                        View = view
                    };
                }
            }
            return base.CreateDefault(item);
        }

        /// <summary>
        /// This is the list currently subscribed for auto-scroll, or null when auto-scroll is off.
        /// </summary>
        private IList autoList;

        private void LogView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // Checking for null first keeps the handler from being attached twice. For example,
            // with 10 items, index 9 appearing turns auto-scroll on.
            if (autoList == null)
            {
                IList list = ItemsSource as IList;
                if (list != null && e.ItemIndex == list.Count - 1)
                {
                    EnableAutoScroll(list);
                }
            }
        }

        private void LogView_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            // The index is compared with the current count, so with 10 items, index 9 leaving the
            // view turns auto-scroll off.
            if (autoList != null && e.ItemIndex == autoList.Count - 1)
            {
                DisableAutoScroll();
            }
        }

        private void EnableAutoScroll(IList list)
        {
            // A list without change notifications is never stored, so autoList stays null and
            // later appearances check again.
            if (list is INotifyCollectionChanged )
            {
                autoList = list;
                ((INotifyCollectionChanged)list).CollectionChanged += HandleAutoscroll;
            }
        }

        private void DisableAutoScroll()
        {
            if (autoList is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)autoList).CollectionChanged -= HandleAutoscroll;
                autoList = null;
            }
        }

        private void HandleAutoscroll(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (autoList != null)
            {
                int i = autoList.Count - 1;
                // An empty list gives i = -1, so nothing is scrolled.
                if (i >= 0)
                {
                    ScrollTo(autoList[i], ScrollToPosition.MakeVisible, true);
                }
            }
        }
    }
}
