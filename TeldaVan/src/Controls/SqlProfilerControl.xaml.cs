using System.Linq;
using System.Windows.Controls;
using FastWpfGrid;
using TeldaVan.Core.SqlProfiler;

namespace TeldaVan.Controls
{
    /// <summary>
    /// The SQL profiler document (SqlProfilerViewModel): the live trace and the monitor as grids,
    /// the command of the selected rows below each, and the trace history.
    /// </summary>
    public partial class SqlProfilerControl : UserControl
    {
        public SqlProfilerControl()
        {
            InitializeComponent();
        }

        private SqlProfilerViewModel Model { get { return DataContext as SqlProfilerViewModel; } }

        private void gridTrace_SelectedCellsChanged(object sender, FastWpfGrid.SelectionChangedEventArgs e)
        {
            if (Model != null)
                Model.SetOnlineTraceSelection(SelectedRows(gridTrace));
        }

        private void gridMonitor_SelectedCellsChanged(object sender, FastWpfGrid.SelectionChangedEventArgs e)
        {
            if (Model != null)
                Model.SetOnlineMonitorSelection(SelectedRows(gridMonitor));
        }

        private static System.Collections.Generic.List<int> SelectedRows(FastGridControl grid)
        {
            return grid.GetSelectedModelCells().Where(x => x.Row.HasValue).Select(x => x.Row.Value).Distinct().OrderBy(x => x).ToList();
        }
    }
}
