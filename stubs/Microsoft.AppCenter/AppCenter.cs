// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes (an analytics service, not served
// here and not rebuilt): Start records nothing, TrackError writes one line to stderr.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            var props = properties == null ? "" : " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Console.Error.WriteLine($"[crashes] {exception.GetType().Name}: {exception.Message}{props}");
        }
    }
}
