using System.Collections.Generic;
using System.Collections.ObjectModel;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// A list of columns, parameters, indexes and similar items, one row each; the objects fill it
    /// in AppObject.GetColumnsLikeItems and set the headers of the info columns they use.
    /// </summary>
    public class ColumnsLikeGridWidgetModel : WidgetModel
    {
        public ColumnsLikeGridWidgetModel(WidgetMinerBase widgetMiner, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Collection = new ObservableCollection<ColumnsLikeGridRow>();
            Config = new ColumnsLikeGridConfig();
        }

        public ObservableCollection<ColumnsLikeGridRow> Collection { get; private set; }

        public ColumnsLikeGridConfig Config { get; private set; }

        /// <summary>
        /// A row per column: data type, length, base table, owner (table, view...) and, for table
        /// columns, the reference (the owner otherwise). The objects set the headers they show.
        /// </summary>
        public void FillColumns(IEnumerable<ColumnAppObject> columns)
        {
            foreach (var col in columns)
            {
                Collection.Add(new ColumnsLikeGridRow
                {
                    MenuObject = col,
                    Image = col.Image,
                    Ordinal = col.Ordinal,
                    Name = col.ColumnName,
                    Info1 = col.TypeName,
                    Info2 = col.LengthDisplay,
                    Info3 = col.TableColumn?.OwnerTable?.Name ?? col.OwnerName,
                    Info4 = col.OwnerName,
                    Info5 = col is TableColumnAppObject ? col.ReferenceText : col.OwnerName,
                });
            }
        }
    }

    /// <summary>
    /// Which columns the grid shows: an info column is shown when its header is set.
    /// </summary>
    public class ColumnsLikeGridConfig
    {
        public bool OrdinalVisible { get; set; }
        public string Info1Header { get; set; }
        public string Info2Header { get; set; }
        public string Info3Header { get; set; }
        public string Info4Header { get; set; }
        public string Info5Header { get; set; }
    }
}
