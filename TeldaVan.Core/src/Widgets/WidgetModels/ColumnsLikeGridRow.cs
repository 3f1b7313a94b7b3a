using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// One row of a ColumnsLikeGridWidgetModel; MenuObject is the object whose context menu the
    /// row offers.
    /// </summary>
    public class ColumnsLikeGridRow
    {
        public AppObject MenuObject { get; set; }
        public string Image { get; set; }
        public int Ordinal { get; set; }
        public string Name { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }
        public string Info3 { get; set; }
        public string Info4 { get; set; }
        public string Info5 { get; set; }
    }
}
