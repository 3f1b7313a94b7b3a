namespace TeldaVan.DesignerTools
{
    using System.Collections.Generic;
    using System.Windows;
    using TeldaVan.Core.DesignerTools;

    /// <summary>
    /// A table of the diagram as the layout engine sees it: its bounds on the canvas and the height of
    /// each column's middle, measured from the table's top.
    /// </summary>
    public class LayoutTable
    {
        /// <summary>
        /// In the order of the table's ColumnsBase.
        /// </summary>
        private readonly List<double> _columnYs = new List<double>();

        public LayoutTable(DesignerTableBase table, Rect rect)
        {
            Table = table;
            Rect = rect;
        }

        public DesignerTableBase Table { get; private set; }

        public Rect Rect { get; set; }

        public void AddColumnY(double y)
        {
            _columnYs.Add(y);
        }

        /// <summary>
        /// Canvas height at which a reference meets the column; the table's middle for an unknown column.
        /// </summary>
        public double GetColumnY(DesignerColumnBase column)
        {
            int index = column == null ? -1 : Table.ColumnsBase.IndexOf(column);
            if (index < 0 || index >= _columnYs.Count)
                return Rect.Top + Rect.Height / 2;
            return Rect.Top + _columnYs[index];
        }
    }
}
