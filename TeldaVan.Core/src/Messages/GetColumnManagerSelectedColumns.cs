using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Send message asking for currently selected column manager items
    /// </summary>
    public class GetColumnManagerSelectedColumns
    {
        /// <summary>
        /// The receiver appends to SelectedColumns; it starts empty and is never null.
        /// </summary>
        public TableDataViewModelBase Model;

        public List<DisplayColumnModel> SelectedColumns = new List<DisplayColumnModel>();
    }
}
