using System.Collections.Generic;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// Merge dialog of a local table: the checked value columns are filled from the checked source
    /// tables, matching rows on the checked key columns.
    /// </summary>
    public class MergeDataFromOtherTablesDialogModel : ViewModelBase
    {
        public List<CheckableItemModel> KeyColumns { get; set; }
        public List<CheckableItemModel> ValueColumns { get; set; }
        public List<CheckableItemModel> Tables { get; set; }
    }
}
