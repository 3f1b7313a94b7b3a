using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Tell viewmodel that it must close itself
    /// </summary>
    public class CloseRelatedDataDialogModel
    {
        /// <summary>
        /// Only the dialog holding this model should close itself.
        /// </summary>
        public RelatedDataDialogModel Model;
    }
}
