/*
 * Chooses the container style for each item on the query design surface. Tables get
 * "designerItemStyle" and references get "connectorItemStyle", both looked up from the owning
 * ItemsControl's resources. Any other item gets null, which leaves the default style. One shared
 * instance is exposed through Instance.
 */
namespace TeldaVan.QueryDesign
{
    using System.Windows;
    using System.Windows.Controls;
	using Core.QueryDesign;

    public class QueryDesignItemsControlItemStyleSelector : StyleSelector
    {
        public static QueryDesignItemsControlItemStyleSelector Instance
            { get; private set; }

        static QueryDesignItemsControlItemStyleSelector()
        {
            Instance = new QueryDesignItemsControlItemStyleSelector();
        }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            ItemsControl itemsControl = ItemsControl.ItemsControlFromItemContainer(container);
            // The resources are resolved from the owning ItemsControl, so a container without one
            // cannot be styled.
            if (itemsControl == null)
            {
                throw new System.InvalidOperationException(
                    "QueryDesignItemsControlItemStyleSelector : Could not find ItemsControl");
            }

            if (item is QueryDesignTable)
            {
                // FindResource throws if no resource with this key is in scope.
                return (Style) itemsControl.FindResource("designerItemStyle");
            }

            if (item is QueryDesignReference)
            {
                return (Style) itemsControl.FindResource("connectorItemStyle");
            }

            return null;
        }
    }
}
