/*
 * Provides a pane titled "Processes" that exposes the main window's own ObservableCollection
 * instance, so changes made there reach bindings here without any copying.
 */
using System.Collections.ObjectModel;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.ListModels
{
    public class ProcessesViewModel : TeldaVan.Core.ContentModels.ToolViewModel
    {
        public override string HeaderText
        {
            get
            {
                return "Processes";
            }
        }

        public override string Image
        {
            get
            {
                return "/Images/process_small.png";
            }
        }

        public ObservableCollection<ProcessViewModel> Collection => MainWindowModel.Instance.Processes;
    }
}
