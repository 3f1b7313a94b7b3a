using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Tell viewmodel that it must close itself
    /// </summary>
    public class CloseTimeIntervalDropDown
    {
        /// <summary>
        /// Only the drop-down holding this model should close itself.
        /// </summary>
        public TimeIntervalEditorModel Model;
    }
}
