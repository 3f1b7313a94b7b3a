/*
 * Common base for the tables and references held in a designer's Items.
 */
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DesignerTools
{
    public abstract class DesignerItemBase: ViewModelBase
    {
    }
}
