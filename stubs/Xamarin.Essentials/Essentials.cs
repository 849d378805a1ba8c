// Stand-in for Xamarin.Essentials, whose real work is the phone's (its netstandard build throws
// off-phone): Preferences kept in a JSON file named by the environment variable
// MIVARA_PREFERENCES (in memory when unset), the display orientation of the Forms platform
// stand-in's screen, Share and Launcher
// printing what they are given, AppInfo read from the running app's assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Imitates Xamarin.Essentials off the phone: preferences live in the JSON file named by
    /// MIVARA_PREFERENCES, read once on first use and written whole on every Set, or only in memory
    /// when the variable is unset, where the real Preferences class uses the platform's own
    /// settings store.
    /// </summary>
    public static class Preferences
    {
        static readonly object s_lock = new object();
        static Dictionary<string, JToken> s_values;

        static string FilePath => Environment.GetEnvironmentVariable("MIVARA_PREFERENCES");

        static Dictionary<string, JToken> Values
        {
            get
            {
                if (s_values == null)
                {
                    var path = FilePath;
                    s_values = !string.IsNullOrEmpty(path) && File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path)) ?? new Dictionary<string, JToken>()
                        : new Dictionary<string, JToken>();
                }
                return s_values;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (s_lock)
                return Values.TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue;
        }

        static void Set<T>(string key, T value)
        {
            lock (s_lock)
            {
                Values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                var path = FilePath;
                if (!string.IsNullOrEmpty(path))
                    File.WriteAllText(path, JsonConvert.SerializeObject(Values, Formatting.Indented));
            }
        }

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static long Get(string key, long defaultValue) => Get<long>(key, defaultValue);
        public static float Get(string key, float defaultValue) => Get<float>(key, defaultValue);
        public static double Get(string key, double defaultValue) => Get<double>(key, defaultValue);

        public static void Set(string key, string value) => Set<string>(key, value);
        public static void Set(string key, bool value) => Set<bool>(key, value);
        public static void Set(string key, int value) => Set<int>(key, value);
        public static void Set(string key, long value) => Set<long>(key, value);
        public static void Set(string key, float value) => Set<float>(key, value);
        public static void Set(string key, double value) => Set<double>(key, value);
    }

    public enum DisplayOrientation
    {
        Unknown,
        Portrait,
        Landscape
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(DisplayOrientation orientation) => Orientation = orientation;

        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>The orientation of the Forms platform stand-in's screen.</summary>
        public static DisplayInfo MainDisplayInfo =>
            new DisplayInfo(Xamarin.Forms.Device.Info?.CurrentOrientation == Xamarin.Forms.Internals.DeviceOrientation.Landscape ? DisplayOrientation.Landscape : DisplayOrientation.Portrait);
    }

    public static class Share
    {
        public static Task RequestAsync(string text, string title)
        {
            Console.WriteLine($"[share] {title}");
            Console.WriteLine(text);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// Unlike Xamarin.Essentials, which asks the platform to open the URI and reports whether
        /// it could, this stub only prints the URI and always returns true.
        /// </summary>
        public static Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine($"[launcher] {uri}");
            return Task.FromResult(true);
        }
    }

    public static class AppInfo
    {
        static Version AppVersion => (Xamarin.Forms.Application.Current?.GetType().Assembly.GetName().Version) ?? new Version(0, 0);

        public static string VersionString => AppVersion.ToString(3);

        public static string BuildString => Math.Max(AppVersion.Revision, 0).ToString();
    }
}
