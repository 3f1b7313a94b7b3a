/*
 * Adds a menu entry that sends the global selection to a widget designer as preview data and
 * switches the main window to that designer, taking its title and image from it.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class SendToDesignerWidgetMiner : WidgetMinerBase
    {
        WidgetDesignerModel _designer;

        public SendToDesignerWidgetMiner(WidgetDesignerModel designer)
        {
            _designer = designer;
        }

        public override string GroupName => "User widgets";
        public override string Title => "Send to " + _designer.HeaderText;
        public override string Image => _designer.Image;

        public override void OpenDetail()
        {
            // The preview objects are set before the refresh so that the preview shows the current
            // selection; the document switch comes last.
            _designer.PreviewAppObjects = GlobalAppObjectSelection.Items;
            _designer.RefreshPreview();
            MainWindowModel.Instance.SwitchDocoument(_designer, false);
        }
    }
}
