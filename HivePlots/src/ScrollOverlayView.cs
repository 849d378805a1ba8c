using System;

using Xamarin.Forms;

namespace HivePlots
{
    /// <summary>
    /// Scroll view whose only content is a sized placeholder. Native scrolling is turned into a
    /// visible range in data units instead of moving real content.
    /// </summary>
    class ScrollOverlayView : ScrollView
    {
        // we feed the display bounds to the scroll view
        // any scrolling is applied separately
        Rectangle _virtualBounds;
        Rectangle _displayedBounds;
        Rectangle _visibleBounds;
        Size _size;

        double _scale = 1;
        bool _follow = true;

        /// <summary>
        /// Last raw scroll position, used to compute per-event deltas.
        /// </summary>
        Point _scrollLast;
        /// <summary>
        /// Pending user drag in data units. It is laid over the displayed bounds until CommitScroll
        /// folds it in.
        /// </summary>
        Point _scrollOffset;

        /// <summary>
        /// Set while this class scrolls itself, so its own Scrolled events are not taken as user
        /// input.
        /// </summary>
        bool _updating;

        bool _userScrolling;
        int _userScrollingAt;
        bool _scrollUpdateRequired;

        bool _timerRunning;

        public ScrollOverlayView()
        {
            Content = new FakeContent(this);

            Scrolled += OnScrolled;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);

            var size = new Size(width, height);

            // Recomputes only on a real size change, because UpdateScrollView calls layout too.
            if(_size != size)
            {
                _size = size;

                UpdateVisibleBounds();
            }
        }

        void OnScrolled(object sender, ScrolledEventArgs e)
        {
            // Deltas are taken before the _updating check so _scrollLast also tracks programmatic
            // scrolls. Otherwise the next user event would include that jump.
            var scrollDeltaX = e.ScrollX - _scrollLast.X;
            var scrollDeltaY = e.ScrollY - _scrollLast.Y;

            _scrollLast.X = e.ScrollX;
            _scrollLast.Y = e.ScrollY;

            if(_updating)
            {
                // ignore events generated automatically
                return;
            }

            _userScrolling = true;
            _userScrollingAt = Environment.TickCount;

            RequireTimer();

            if(scrollDeltaX != 0 || scrollDeltaY != 0) // ignore "fake" scroll
            {
                // Divides by scale to turn pixels into data units. 30 px at scale 2 is 15 units.
                _scrollOffset.X += scrollDeltaX / _scale;
                _scrollOffset.Y += scrollDeltaY / _scale;

                UpdateVisibleBounds();
            }

            // Following resumes once the user reaches the right end of the content, decided after
            // the drag is applied so the snap to the end does not take the drag a second time.
            _follow = e.ScrollX + _size.Width >= ContentSize.Width;
        }

        void RequireTimer()
        {
            if(!_timerRunning)
            {
                _timerRunning = true;
                // Polls every 100 ms. The timer keeps running while the callback returns true.
                Device.StartTimer(TimeSpan.FromMilliseconds(100), TimerCallback);
            }
        }

        bool TimerCallback()
        {
            // Commits once more than 1 second has passed without a scroll event.
            if(_userScrolling && Environment.TickCount - _userScrollingAt > 1000)
            {
                CommitScroll();
                _timerRunning = false;
            }

            return _timerRunning;
        }

        /// <summary>
        /// Folds the pending offset into the displayed bounds, then applies any scroll view update
        /// held back during the drag.
        /// </summary>
        void CommitScroll()
        {
            if(_userScrolling)
            {
                _userScrolling = false;
                _displayedBounds.X += _scrollOffset.X;
                _displayedBounds.Y += _scrollOffset.Y;
                _scrollOffset = Point.Zero;

                UpdateVisibleBounds();

                if(_scrollUpdateRequired)
                {
                    _scrollUpdateRequired = false;
                    UpdateScrollView();
                }
            }
        }

        public Rectangle VirtualBounds
        {
            get { return _virtualBounds; }
            set
            {
                if(_virtualBounds != value)
                {
                    _virtualBounds = value;

                    UpdateVisibleBounds();
                    TryUpdateScrollView();
                }
            }
        }

        public double VirtualScale
        {
            get { return _scale; }
            set
            {
                if(_scale != value)
                {
                    _scale = value;

                    UpdateVisibleBounds();
                    TryUpdateScrollView();                    
                }
            }
        }

        public Rectangle VisibleBounds
        {
            get { return _visibleBounds; }
        }

        public event EventHandler VisibleBoundsChanged;

        void UpdateVisibleBounds()
        {
            // apply virtual scale factor and resized window
            _displayedBounds.Width = _size.Width / _scale;
            _displayedBounds.Height = _size.Height / _scale;

            if(_displayedBounds.X < _virtualBounds.X)
            {
                _displayedBounds.X = _virtualBounds.X;
            }

            if(_displayedBounds.Y < _virtualBounds.Y)
            {
                _displayedBounds.Y = _virtualBounds.Y;
            }

            // maintain position at end until user drags away
            if(_follow || _displayedBounds.Right > _virtualBounds.Right)
            {
                _displayedBounds.X = _virtualBounds.Right - _displayedBounds.Width;
            }

            // if user drags past the boundaries, start moving the displayed bounds

            var spilledOffset = 0d;

            // Spill example: a +20 offset when the displayed right is 5 short of the virtual right
            // moves 5 into the displayed bounds and leaves 15 as offset.
            if(_scrollOffset.X > 0 && _displayedBounds.Right < _virtualBounds.Right)
            {
                // past the right boundary
                spilledOffset = Math.Min(_scrollOffset.X, _virtualBounds.Right - _displayedBounds.Right);
            }

            if(_scrollOffset.X < 0 && _displayedBounds.Left > _virtualBounds.Left)
            {
                // past the left boundary
                spilledOffset = Math.Max(_scrollOffset.X, _virtualBounds.Left - _displayedBounds.Left);
            }

            if(spilledOffset != 0)
            {
                _displayedBounds.X += spilledOffset;
                _scrollOffset.X -= spilledOffset;
            }

            var newVisibleBounds = _displayedBounds.Offset(_scrollOffset.X, _scrollOffset.Y);

            if(_visibleBounds != newVisibleBounds)
            {
                _visibleBounds = newVisibleBounds;
                VisibleBoundsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        void TryUpdateScrollView()
        {
            if(_userScrolling)
            {
                // we don't want to "upset" any user scrolling going on
                _scrollUpdateRequired = true;
                return;
            }

            UpdateScrollView();
        }

        /// <summary>
        /// Re-lays out so the placeholder remeasures to the new virtual size. It then jumps,
        /// without animation, to the displayed position in pixels, and counts as updating until
        /// the scroll view has moved, since its Scrolled event may come on a later turn.
        /// </summary>
        async void UpdateScrollView()
        {
            _updating = true;

            try
            {
                LayoutChildren(0, 0, _size.Width, _size.Height);
                await ScrollToAsync(
                    (_displayedBounds.X - _virtualBounds.X) * _scale,
                    (_displayedBounds.Y - _virtualBounds.Y) * _scale, false);
            }
            finally
            {
                _updating = false;
            }
        }

        class FakeContent : View
        {
            ScrollOverlayView _owner;

            public FakeContent(ScrollOverlayView owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Scrollable size is the virtual range times scale. Width 500 at scale 2 gives 1000
            /// px.
            /// </summary>
            protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            {
                var size = _owner.VirtualBounds.Size;

                size.Width *= _owner._scale;
                size.Height *= _owner._scale;

                return new SizeRequest(size, size);
            }
        }
    }
}
