/*
 * Message type with no data beyond its empty constructor.
 */
namespace TeldaVan.Core.MainWindow
{
    public class FocusQuickSearchMessage
    {
        public FocusQuickSearchMessage()
        {
        }
    }
}
