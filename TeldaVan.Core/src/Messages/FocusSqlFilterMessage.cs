/*
 * Holds a single TableDataViewModelBase reference in the public Model field.
 */
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Messages
{
    public class FocusSqlFilterMessage
    {
        public TableDataViewModelBase Model;
    }
}
