using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;


namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Finish dialog and dispatch dialog result value to view model.
    /// If it is result with some model, then it is dispatched only to client with same model
    /// </summary>
    public class DispatchDialogResult
    {
        /// <summary>
        /// Null sends the result to any listener; otherwise only the client whose model matches
        /// this one should act.
        /// </summary>
        public ViewModelBase Model;

        public bool? Result;
    }
}
