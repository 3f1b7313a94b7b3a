/*
 * Carries one TableDataViewModelBase in Model; declares no other state.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Messages
{
    public class RowsTextChanged
    {
        public TableDataViewModelBase Model;
    }
}
