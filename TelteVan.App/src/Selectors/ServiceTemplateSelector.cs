/*
 * Chooses a filled or an empty template for each service list item, based on the item's IsUsed
 * flag.
 */
using System.Windows;
using System.Windows.Controls;
using Telsavex.Core.Services;

namespace TelteVan.App.Selectors
{
    public class ServiceTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ServiceItemTemplate { get; set; }
        public DataTemplate ServiceEmptyItemTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement element && item is ServiceItemModel service)
            {
                if (service.IsUsed)
                {
                    // A template set on the property wins. Otherwise the resource is looked up by
                    // key through FindResource, which throws if no resource has that key.
                    return ServiceItemTemplate ?? element.FindResource("ServiceItemTemplate") as DataTemplate;
                }

                return ServiceEmptyItemTemplate ?? element.FindResource("ServiceEmptyItemTemplate") as DataTemplate;
            }

            // Anything other than a ServiceItemModel inside a FrameworkElement falls back to the
            // base selector.
            return base.SelectTemplate(item, container);
        }
    }
}
