using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DesignerTools;


namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Request teling that parameter edit needs to be finished.
    /// If model is specified, then we can finish and dispose edit related to that model only
    /// </summary>
    public class EndEditParameters
    {
        /// <summary>
        /// Null asks every open parameter edit to finish; otherwise only the edit for this model.
        /// </summary>
        public DesignerParametersViewModel Model;
    }
}
