/*
 * Picks a data template by using the item's runtime class name as a resource key, searching the
 * container's resources first and then each parent's, so the nearest match wins, otherwise null.
 */
using Xamarin.Forms;

namespace MivaRa.Helpers
{
    internal class TypedTemplateSelector : DataTemplateSelector
    {
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            string type = item.GetType().Name;

            for (Element e = container as Element; e != null; e = e.Parent)
            {
                // A key whose value is not a DataTemplate is skipped, and the search goes on
                // upward.
                if (e is VisualElement ve)
                    if (ve.Resources is ResourceDictionary dict)
                        if (dict.TryGetValue(type, out var obj))
                            if (obj is DataTemplate dt)
                                return dt;
            }

            return null;
        }
    }
}
