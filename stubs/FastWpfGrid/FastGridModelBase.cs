// Stand-in for FastWpfGrid's FastGridModelBase: a text-cell model that keeps its attached grids and tells them of changes.
using System.Collections.Generic;

namespace FastWpfGrid
{
	public abstract class FastGridModelBase : IFastGridModel
	{
		readonly List<IFastGridView> _views = new List<IFastGridView>();

		public abstract int ColumnCount { get; }

		public abstract int RowCount { get; }

		public abstract string GetCellText(int row, int column);

		public virtual string GetRowHeaderText(int row)
		{
			return (row + 1).ToString();
		}

		public virtual string GetColumnHeaderText(int column)
		{
			return (column + 1).ToString();
		}

		public virtual IFastGridCell GetCell(IFastGridView view, int row, int column)
		{
			var cell = new FastGridCellImpl();
			cell.AddTextBlock(GetCellText(row, column));
			return cell;
		}

		public virtual IFastGridCell GetRowHeader(IFastGridView view, int row)
		{
			var cell = new FastGridCellImpl();
			cell.AddTextBlock(GetRowHeaderText(row));
			return cell;
		}

		public virtual IFastGridCell GetColumnHeader(IFastGridView view, int column)
		{
			var cell = new FastGridCellImpl();
			cell.AddTextBlock(GetColumnHeaderText(column));
			return cell;
		}

		public virtual void AttachView(IFastGridView view)
		{
			if (!_views.Contains(view))
				_views.Add(view);
		}

		public virtual void DetachView(IFastGridView view)
		{
			_views.Remove(view);
		}

		/// <summary>
		/// The base model has no commands of its own, so it leaves the command unhandled.
		/// </summary>
		public virtual void HandleCommand(IFastGridView view, FastGridCellAddress address, object commandParameter, ref bool handled)
		{
		}

		public void NotifyRefresh()
		{
			foreach (var view in _views.ToArray())
				view.NotifyRefresh();
		}

		public void NotifyAddedRows()
		{
			foreach (var view in _views.ToArray())
				view.NotifyAddedRows();
		}
	}
}
