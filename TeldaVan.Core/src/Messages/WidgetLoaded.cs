/*
 * Sent by DetachedWidgetModel once its widget is installed, with Model set to it.
 */
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Messages
{
    public class WidgetLoaded
    {
        public WidgetModel Model;
    }
}
