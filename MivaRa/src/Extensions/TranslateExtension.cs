/*
 * Looks up localized strings in the Strings resources of the App assembly. XAML reaches them
 * through the markup extension and code through the static Translate methods.
 */
using System.Resources;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MivaRa.Extensions
{
    /// <summary>
    /// Lets XAML give the key as the extension's positional argument.
    /// </summary>
    [ContentProperty("Key")]
    public class TranslateExtension : IMarkupExtension<string>
    {
        public string Key { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            return Translate(Key);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => Translate(Key);

        internal static ResourceManager rm = new ResourceManager("MivaRa.Resources.Strings", typeof(App).Assembly);
        public static string Translate(string key)
        {
            // The lookup uses the current UI culture. A missing key yields the key in angle
            // brackets, e.g. "<Save>", so untranslated text stays visible.
            return rm.GetString(key) ?? $"<{key}>";
        }
        public static string Translate(string key, string fallback)
        {
            return rm.GetString(key) ?? fallback;
        }
    }
}
