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
        public LayoutTable(DesignerTableBase table, Rect rect)
        {
            Table = table;
            Rect = rect;
            ColumnYs = new List<double>();
        }

        public DesignerTableBase Table { get; private set; }

        public Rect Rect { get; set; }

        /// <summary>
        /// In the order of the table's ColumnsBase.
        /// </summary>
        public List<double> ColumnYs { get; private set; }

        public void AddColumnY(double y)
        {
            ColumnYs.Add(y);
        }

        /// <summary>
        /// Canvas height at which a reference meets the column; the table's middle for an unknown column.
        /// </summary>
        public double GetColumnY(DesignerColumnBase column)
        {
            int index = column == null ? -1 : Table.ColumnsBase.IndexOf(column);
            if (index < 0 || index >= ColumnYs.Count)
                return Rect.Top + Rect.Height / 2;
            return Rect.Top + ColumnYs[index];
        }
    }
}
