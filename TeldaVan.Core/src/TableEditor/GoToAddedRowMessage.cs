/*
 * A message whose only content is the ItemsSource object it carries.
 */
namespace TeldaVan.Core.TableEditor
{
    public class GoToAddedRowMessage
    {
        public object ItemsSource;
    }
}
