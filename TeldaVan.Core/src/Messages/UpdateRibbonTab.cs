using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Update ribbon tab after text change
    /// </summary>
    public class UpdateRibbonTab
    {
        /// <summary>
        /// Carries no data; receivers just refresh the ribbon tab.
        /// </summary>
        public UpdateRibbonTab()
        {
        }


    }
}
