/*
 * Holds one TableDataViewModelBase reference in Model and declares nothing else.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Messages
{
    public class ColumnVisibilityBatchFinished
    {
        public TableDataViewModelBase Model;
    }
}
