/*
 * Holds one TableDataViewModelBase reference in Model and nothing else.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Messages
{
    public class MasterDetailVisibilityChanged
    {
        public TableDataViewModelBase Model;
    }
}
