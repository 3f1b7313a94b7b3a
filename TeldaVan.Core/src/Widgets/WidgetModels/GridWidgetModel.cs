using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Rows returned by a user widget query, kept in a temporary SQLite store behind a paging grid
    /// model; the store is removed when the widget is disposed.
    /// </summary>
    public class GridWidgetModel : WidgetModel
    {
        public GridWidgetModel(WidgetMinerBase widgetMiner, SqliteStoragePagingModel grid, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Grid = grid;
        }

        public SqliteStoragePagingModel Grid { get; private set; }

        public override void Dispose()
        {
            if (Grid != null && Grid.FileData != null)
                Grid.FileData.Dispose();
            base.Dispose();
        }
    }
}
