using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DesignerTools
{
    /// <summary>
    /// One pair of linked columns in a reference; either side may be null.
    /// </summary>
    public abstract class DesignerReferenceColumnBase : ViewModelBase
    {
        public abstract DesignerColumnBase ColumnBase1 { get; }
        public abstract DesignerColumnBase ColumnBase2 { get; }
    }
}
