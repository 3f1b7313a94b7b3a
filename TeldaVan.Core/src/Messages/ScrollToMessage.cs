/*
 * Pairs an ExecutableMessageItemModel collection with a single item; the constructor fills both
 * public fields and does not check that Message belongs to Model.
 */
using System.Collections.ObjectModel;
using TeldaVan.Core.ContentModels;

namespace TeldaVan.Core.Messages
{
    public class ScrollToMessage
    {
        public ObservableCollection<ExecutableMessageItemModel> Model;

        public ExecutableMessageItemModel Message;

        public ScrollToMessage(ObservableCollection<ExecutableMessageItemModel> model, ExecutableMessageItemModel message)
        {
            Model = model;
            Message = message;
        }
    }
}
