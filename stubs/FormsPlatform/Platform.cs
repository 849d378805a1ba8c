// Stand-in for the phone's part of Xamarin.Forms (Forms.Init, the UI thread and the screen of a
// phone; no renderer is rebuilt): one main-loop thread for main-thread calls, timers and awaits;
// what the screen shows counts as platform-enabled (the main page, the current page, whatever is
// added to the running Application's tree) and pages shown whole get the screen's size, the views
// of a table's cells its width and their height; a shown ScrollView moves where it is asked to, a
// turn of the main loop later; the screen can be turned; alerts and action sheets wait in a list
// until answered.
// Tests and the phone host call Init first, then run their Forms code through Invoke/RunAsync.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public static class Platform
    {
        static readonly object _gate = new object();
        static readonly object _subscriber = new object();
        static readonly List<Alert> _alerts = new List<Alert>();
        static MainLoop _loop;
        static Application _application;
        static Page _shownPage;

        /// <summary>Raised (on the thread that showed it, mostly the main loop) when an alert or action sheet shows.</summary>
        public static event Action<Alert> AlertShown;

        /// <summary>Raised on the main loop when a callback run there throws; without a handler the error goes to stderr.</summary>
        public static event Action<Exception> UnhandledException;

        /// <summary>
        /// Sets up the platform once; later calls do nothing. Call it before touching any Forms type
        /// (creating an Application, a page, a view or a binding).
        /// </summary>
        public static void Init()
        {
            lock (_gate)
            {
                if (_loop != null)
                    return;

                var loop = new MainLoop();
                Device.Info = new PhoneDeviceInfo();
                Device.PlatformServices = new PlatformServices(loop);
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlags(new string[0]);
                DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();

                MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName, (page, args) =>
                    Show(new Alert(page, args.Title, args.Message, new[] { args.Accept, args.Cancel }, button => args.SetResult(button == args.Accept))));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName, (page, args) =>
                    Show(new Alert(page, args.Title, null, args.Buttons.Concat(new[] { args.Destruction, args.Cancel }), args.SetResult)));

                _loop = loop;
            }
        }

        /// <summary>True on the main loop's thread.</summary>
        public static bool IsMainThread => _loop != null && _loop.IsCurrentThread;

        /// <summary>Runs the action on the main loop and waits for it; its exception is thrown here.</summary>
        public static void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>Runs the function on the main loop and waits for its result; its exception is thrown here.</summary>
        public static T Invoke<T>(Func<T> function)
        {
            Init();
            if (IsMainThread)
                return function();

            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                _loop.Post(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        TrackApplication();
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        /// <summary>
        /// Starts the asynchronous function on the main loop (so its awaits resume there); the task
        /// returned ends with it, and its continuations do not run on the main loop.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<Task<T>> function)
        {
            Init();
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _loop.Post(async () =>
            {
                try
                {
                    completion.SetResult(await function());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            });
            return completion.Task;
        }

        /// <summary>As RunAsync&lt;T&gt;, for a function without a result.</summary>
        public static Task RunAsync(Func<Task> function)
        {
            return RunAsync<object>(async () =>
            {
                await function();
                return null;
            });
        }

        /// <summary>
        /// Evaluates the condition on the main loop every 10 ms until it is true (returns true) or
        /// the time is up (returns false). Blocks, so it must not be called on the main loop.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            if (IsMainThread)
                throw new InvalidOperationException("WaitUntil would block the main loop it waits for.");

            var watch = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                if (watch.Elapsed >= timeout)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Shows a view that is in no shown page (as a test of a single view needs): it and everything
        /// in it count as platform-enabled, then it is laid out in the bounds. Call it on the main loop.
        /// </summary>
        public static void Show(VisualElement view, Rectangle bounds)
        {
            Enable(view);
            view.Layout(bounds);
        }

        /// <summary>Shows an alert of the phone's own, of no page of the app's; the task ends with the button pressed.</summary>
        public static Task<string> Prompt(string title, string message, params string[] buttons)
        {
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Show(new Alert(null, title, message, buttons, answer.SetResult));
            return answer.Task;
        }

        /// <summary>
        /// Moves the scroll view to the position, kept within its content, as the native view does
        /// for a finger or a ScrollToAsync. Call it on the main loop.
        /// </summary>
        public static void Scroll(ScrollView view, double x, double y)
        {
            x = Math.Max(0, Math.Min(x, view.ContentSize.Width - view.Width));
            y = Math.Max(0, Math.Min(y, view.ContentSize.Height - view.Height));
            ((IScrollViewController)view).SetScrolledPosition(x, y);
        }

        /// <summary>Turns the phone a quarter: the screen's width and height swap, and the pages shown get its new size.</summary>
        public static void Rotate() => Invoke(() =>
        {
            var info = (PhoneDeviceInfo)Device.Info;
            info.CurrentOrientation = info.CurrentOrientation == DeviceOrientation.Portrait ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
            var page = Application.Current?.MainPage;
            if (page != null)
                foreach (var shown in new[] { page }.Concat(page.Navigation.ModalStack).Concat(new[] { CurrentPage }).Distinct())
                    LayOut(shown);
        });

        /// <summary>The alerts and action sheets shown and not answered yet, oldest first.</summary>
        public static IReadOnlyList<Alert> Alerts
        {
            get
            {
                lock (_alerts)
                {
                    return _alerts.ToArray();
                }
            }
        }

        /// <summary>
        /// The page on the screen: the top modal page or the main page, followed down through Shell,
        /// NavigationPage and tabbed pages to the page they show. Read it on the main loop.
        /// </summary>
        public static Page CurrentPage
        {
            get
            {
                var page = Application.Current?.MainPage;
                if (page == null)
                    return null;

                var modals = page.Navigation.ModalStack;
                if (modals.Count > 0)
                    page = modals[modals.Count - 1];

                while (page is IPageContainer<Page> container && container.CurrentPage != null && container.CurrentPage != page)
                    page = container.CurrentPage;
                return page;
            }
        }

        /// <summary>
        /// The element and everything under it, depth first: its logical children, the cells of a
        /// TableView and of a ListView (one per item, created as the platform would), and the view of
        /// a ViewCell. Read it on the main loop.
        /// </summary>
        public static IEnumerable<Element> Descendants(Element root)
        {
            yield return root;

            IEnumerable<Element> children;
            switch (root)
            {
                case ListView listView:
                    children = Rows(listView);
                    break;
                case TableView tableView:
                    children = tableView.Root.SelectMany(section => section);
                    break;
                case ViewCell viewCell:
                    children = viewCell.View != null ? new Element[] { viewCell.View } : new Element[0];
                    break;
                default:
                    children = ((IElementController)root).LogicalChildren;
                    break;
            }

            foreach (var child in children.ToList())
                foreach (var element in Descendants(child))
                    yield return element;
        }

        /// <summary>
        /// The cells of a ListView's rows, one per item of its ItemsSource, made from its ItemTemplate
        /// (or DataTemplateSelector) and bound to the item. Row i is the one NotifyRowTapped(i, cell)
        /// taps. Read it on the main loop.
        /// </summary>
        public static IReadOnlyList<Cell> Rows(ListView listView)
        {
            var items = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
            var rows = new List<Cell>(items.Count);
            for (int i = 0; i < items.Count; i++)
                rows.Add(items[i]);
            return rows;
        }

        static void Show(Alert alert)
        {
            lock (_alerts)
            {
                _alerts.Add(alert);
            }
            AlertShown?.Invoke(alert);
        }

        internal static bool Answer(Alert alert, Action complete)
        {
            lock (_alerts)
            {
                if (!_alerts.Remove(alert))
                    return false;
            }
            Invoke(complete);
            return true;
        }

        internal static void ReportUnhandled(Exception e)
        {
            var handler = UnhandledException;
            if (handler != null)
                handler(e);
            else
                Console.Error.WriteLine($"[main loop] unhandled: {e}");
        }

        /// <summary>
        /// Follows Application.Current and the page on the screen, after each main-loop callback:
        /// what is shown is platform-enabled (the application's tree as far as it is logical
        /// children, each element added to it later, and the current page with its content), and the
        /// pages shown whole get the screen's size.
        /// </summary>
        internal static void TrackApplication()
        {
            var application = Application.Current;
            if (application != _application)
            {
                if (_application != null)
                    _application.DescendantAdded -= OnDescendantAdded;
                _application = application;
                _shownPage = null;
                if (application != null)
                {
                    application.DescendantAdded += OnDescendantAdded;
                    Enable(application);
                }
            }

            // Shell keeps the root page of each ShellContent out of its logical children.
            var page = CurrentPage;
            if (page != _shownPage)
            {
                _shownPage = page;
                if (page != null)
                    Enable(page);
                // A page shown again after the screen was turned gets its new size.
                if (page != null && page.Bounds.Size != Device.Info.ScaledScreenSize)
                    LayOut(page);
            }
        }

        static void OnDescendantAdded(object sender, ElementEventArgs e)
        {
            Enable(e.Element);
        }

        /// <summary>Enables the element and its logical descendants, then lays out the pages among them that fill the screen.</summary>
        static void Enable(Element element)
        {
            var pages = new List<Page>();
            Enable(element, pages);
            foreach (var page in pages)
                LayOut(page);
        }

        /// <summary>Lays out a page that fills the screen (the main page, a modal page, a page of a Shell) at the screen's size.</summary>
        static void LayOut(Page page)
        {
            if (page == null || page.Parent is VisualElement)
                return;
            try
            {
                page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            }
            catch (Exception e)
            {
                ReportUnhandled(e);
            }
        }

        static void Enable(Element element, List<Page> pages)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;

                // The main page, modal pages and the pages of a Shell fill the screen; pages inside a
                // NavigationPage or tabbed page are laid out by it.
                if (visual is Page page && !(page.Parent is VisualElement))
                    pages.Add(page);

                // The native scroll view answers ScrollToAsync after the layout pass, on a later turn
                // of the main loop: it moves to the position last asked, then tells that it is done.
                if (visual is ScrollView scroll)
                {
                    ScrollToRequestedEventArgs asked = null;
                    ((IScrollViewController)scroll).ScrollToRequested += (sender, e) =>
                    {
                        if (asked == null)
                            _loop.Post(() =>
                            {
                                Scroll(scroll, asked.ScrollX, asked.ScrollY);
                                asked = null;
                                ((IScrollViewController)scroll).SendScrollFinished();
                            });
                        asked = e;
                    };
                }

                // The native table lays out the view of each of its cells across its width.
                if (visual is TableView table)
                    table.SizeChanged += (sender, e) => LayOutCells(table);
            }

            var children = ((IElementController)element).LogicalChildren.ToList();
            if (element is TableView cells)
                children.AddRange(ViewsOfCells(cells));
            foreach (var child in children)
                Enable(child, pages);
        }

        static IEnumerable<View> ViewsOfCells(TableView table) =>
            table.Root.SelectMany(section => section).OfType<ViewCell>().Select(cell => cell.View).Where(view => view != null);

        /// <summary>Each cell's view gets the table's width and the cell's height, or else the height it asks for.</summary>
        static void LayOutCells(TableView table)
        {
            foreach (var view in ViewsOfCells(table))
            {
                var height = ((ViewCell)view.Parent).Height;
                if (height <= 0)
                    height = view.Measure(table.Width, double.PositiveInfinity).Request.Height;
                view.Layout(new Rectangle(0, 0, table.Width, height));
            }
        }
    }

    /// <summary>An alert or action sheet on the screen, waiting for one of its buttons.</summary>
    public sealed class Alert
    {
        readonly Action<string> _answer;

        internal Alert(Page page, string title, string message, IEnumerable<string> buttons, Action<string> answer)
        {
            Page = page;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToArray();
            _answer = answer;
        }

        /// <summary>The page that showed it; null for a prompt of the phone's own.</summary>
        public Page Page { get; }

        public string Title { get; }

        /// <summary>The text of an alert; null for an action sheet.</summary>
        public string Message { get; }

        /// <summary>Accept then cancel for an alert (only cancel for a one-button alert); the
        /// choices, destruction and cancel for an action sheet.</summary>
        public IReadOnlyList<string> Buttons { get; }

        /// <summary>
        /// Presses the button with this text (ignoring case) on the main loop, which completes the
        /// awaiting DisplayAlert/DisplayActionSheet. False if it has no such button or was answered.
        /// </summary>
        public bool Answer(string button)
        {
            var pressed = Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            if (pressed == null)
                return false;
            return Platform.Answer(this, () => _answer(pressed));
        }

        public override string ToString() => $"{Title}: {Message} [{string.Join("] [", Buttons)}]";
    }

    /// <summary>
    /// The main loop: one thread running posted callbacks and due timers in order, with itself as
    /// the SynchronizationContext there so that awaits resume on it.
    /// </summary>
    sealed class MainLoop : SynchronizationContext
    {
        readonly object _gate = new object();
        readonly Queue<Action> _queue = new Queue<Action>();
        readonly List<KeyValuePair<TimeSpan, Action>> _timers = new List<KeyValuePair<TimeSpan, Action>>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly Thread _thread;

        public MainLoop()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Forms main loop" };
            _thread.Start();
        }

        public bool IsCurrentThread => Thread.CurrentThread == _thread;

        public void Post(Action action)
        {
            lock (_gate)
            {
                _queue.Enqueue(action);
                Monitor.Pulse(_gate);
            }
        }

        /// <summary>Calls back after each interval (real time) for as long as the callback returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (_gate)
            {
                _timers.Add(new KeyValuePair<TimeSpan, Action>(_clock.Elapsed + interval, () =>
                {
                    if (callback())
                        StartTimer(interval, callback);
                }));
                Monitor.Pulse(_gate);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Platform.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        void Run()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action next;
                lock (_gate)
                {
                    while (true)
                    {
                        // Due timers join the queue in the order they fall due.
                        var now = _clock.Elapsed;
                        foreach (var timer in _timers.Where(t => t.Key <= now).OrderBy(t => t.Key).ToList())
                        {
                            _timers.Remove(timer);
                            _queue.Enqueue(timer.Value);
                        }
                        if (_queue.Count > 0)
                        {
                            next = _queue.Dequeue();
                            break;
                        }
                        if (_timers.Count == 0)
                            Monitor.Wait(_gate);
                        else
                            Monitor.Wait(_gate, _timers.Min(t => t.Key) - now);
                    }
                }

                try
                {
                    next();
                    Platform.TrackApplication();
                }
                catch (Exception e)
                {
                    Platform.ReportUnhandled(e);
                }
            }
        }
    }
}
