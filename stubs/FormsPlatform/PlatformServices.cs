// Stand-in for the Xamarin.Forms platform services of a phone (Xamarin.Forms.Platform.Android and
// the like, whose renderers are not rebuilt here): Device.PlatformServices, Device.Info (a phone
// held upright) and the system resources. Text is measured by a plain estimate, animations tick
// on the main loop in real time, timers and main-thread calls run on the main loop.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    /// <summary>
    /// Answers Xamarin.Forms' Device calls for a phone that has no native views. Main-thread calls,
    /// timers and animation ticks go to the main loop. Sizes, colours and the theme come from fixed
    /// values, and opening links or quitting only prints a line.
    /// </summary>
    sealed class PlatformServices : IPlatformServices
    {
        static readonly HttpClient _http = new HttpClient();

        readonly MainLoop _loop;

        public PlatformServices(MainLoop loop)
        {
            _loop = loop;
        }

        public bool IsInvokeRequired => !_loop.IsCurrentThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This is always Light here, whereas on Android it follows the system's dark or light
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _loop.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => _loop.StartTimer(interval, callback);

        public Ticker CreateTicker() => new LoopTicker(_loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 18;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here, while the Android platform looks the name up among
        /// the system's colours.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// The cancellation token is ignored here, so a cancelled request still runs to its end;
        /// Android passes the token on to the download.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => _http.GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => new UserStore();

        /// <summary>
        /// This only prints to the console; on Android the link is opened by an intent.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[open] {uri}");

        /// <summary>
        /// This only prints; on Android the app's activity is closed.
        /// </summary>
        public void QuitApplication() => Console.WriteLine("[quit]");

        /// <summary>
        /// A plain estimate in place of the native views: a character is 0.6 of the font size wide and
        /// a line 1.2 of it high; labels and editors wrap at the width given.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text;
            double fontSize;
            double padding = 0;
            bool wraps = false;
            switch (view)
            {
                case Label label:
                    text = label.FormattedText?.ToString() ?? label.Text;
                    fontSize = label.FontSize;
                    wraps = label.LineBreakMode == LineBreakMode.WordWrap || label.LineBreakMode == LineBreakMode.CharacterWrap;
                    break;
                case Button button:
                    text = button.Text;
                    fontSize = button.FontSize;
                    padding = 20;
                    break;
                case Entry entry:
                    text = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text;
                    fontSize = entry.FontSize;
                    padding = 20;
                    break;
                case Editor editor:
                    text = editor.Text;
                    fontSize = editor.FontSize;
                    padding = 20;
                    wraps = true;
                    break;
                case Picker picker:
                    text = picker.SelectedItem?.ToString() ?? picker.Title;
                    fontSize = picker.FontSize;
                    padding = 20;
                    break;
                case Switch _:
                    return new SizeRequest(new Size(50, 30));
                default:
                    return new SizeRequest(new Size(40, 40));
            }

            double charWidth = fontSize * 0.6;
            double lineHeight = fontSize * 1.2;
            double width = 0;
            int lines = 0;
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                double lineWidth = line.Length * charWidth;
                double room = widthConstraint - padding;
                if (wraps && room > charWidth && lineWidth > room)
                {
                    lines += (int)Math.Ceiling(lineWidth / room);
                    lineWidth = room;
                }
                else
                {
                    lines++;
                }
                width = Math.Max(width, lineWidth);
            }
            var size = new Size(width + padding, Math.Max(lines * lineHeight + padding, padding > 0 ? 40 : 0));
            return new SizeRequest(size, new Size(Math.Min(size.Width, fontSize + padding), size.Height));
        }

        /// <summary>The app's own files, in a folder under the temporary folder.</summary>
        sealed class UserStore : IIsolatedStorageFile
        {
            static readonly string _root = Path.Combine(Path.GetTempPath(), "FormsPlatform.UserStore");

            static string Full(string path) => Path.Combine(_root, path);

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }

    /// <summary>A phone held upright: 360 x 640 units on a 1080 x 1920 pixel screen; turned, width and height swap.</summary>
    sealed class PhoneDeviceInfo : DeviceInfo
    {
        public PhoneDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        bool Turned => CurrentOrientation == DeviceOrientation.Landscape;

        /// <summary>
        /// These are fixed sizes here, not the device's display metrics as on Android.
        /// </summary>
        public override Size PixelScreenSize => Turned ? new Size(1920, 1080) : new Size(1080, 1920);

        public override Size ScaledScreenSize => Turned ? new Size(640, 360) : new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    /// <summary>No theme styles of its own: an empty dictionary (Application needs one).</summary>
    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Animation frames every 16 ms on the main loop while any animation runs.</summary>
    sealed class LoopTicker : Ticker
    {
        readonly MainLoop _loop;
        int _generation;
        bool _enabled;

        public LoopTicker(MainLoop loop)
        {
            _loop = loop;
        }

        protected override void EnableTimer()
        {
            _loop.Post(() =>
            {
                if (_enabled)
                    return;
                _enabled = true;
                int generation = ++_generation;
                _loop.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (!_enabled || generation != _generation)
                        return false;
                    SendSignals();
                    return _enabled && generation == _generation;
                });
            });
        }

        protected override void DisableTimer()
        {
            _loop.Post(() => _enabled = false);
        }
    }
}
