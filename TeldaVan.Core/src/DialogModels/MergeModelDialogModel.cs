/*
 * Models a dialog that chooses a merge target from a list the caller fills. Each entry wraps a
 * project item or a text file view model, and OK is enabled once an item is selected.
 */
using TeldaVan.Core.Utility;
using System.Collections.Generic;

namespace TeldaVan.Core.DialogModels
{
    public class MergeModelItem
    {
        public TeldaVan.Core.ProjectItems.ContentBasedProjectItem ProjectItem;
        public TeldaVan.Core.ContentModels.TextFileViewModel ViewModel;

        /// <summary>
        /// Prefers the project item's name, then the view model's header text, and uses a fixed
        /// placeholder when both are null.
        /// </summary>
        public override string ToString()
        {
            if (ProjectItem != null)
            {
                return ProjectItem.Name;
            }
            if (ViewModel != null)
            {
                return ViewModel.HeaderText;
            }
            return "???";
        }
    }

    public class MergeModelDialogModel : ViewModelBase
    {
        public List<MergeModelItem> Items { get; private set; }

        MergeModelItem _selectedItem;

        public MergeModelItem SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; NotifyChanged("OkEnabled"); }
        }

        /// <summary>
        /// DiscardSource and DiscardSourceEnabled raise no change notifications when they are set.
        /// </summary>
        public bool DiscardSource { get; set; }

        public bool DiscardSourceEnabled { get; set; }

        public bool OkEnabled
        {
            get
            {
                return SelectedItem != null;
            }
        }

        public MergeModelDialogModel()
        {
            Items = new List<MergeModelItem>();
        }
    }
}
