// Stand-in for FastWpfGrid's DataTableGridModel and ExplicitColumnDefinition: shows a DataTable, optionally only chosen columns with their own titles.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace FastWpfGrid
{
	public class ExplicitColumnDefinition
	{
		public ExplicitColumnDefinition(string dataField, string title)
		{
			DataField = dataField;
			Title = title;
		}

		/// <summary>
		/// Name of the DataTable column shown.
		/// </summary>
		public string DataField { get; set; }

		public string Title { get; set; }
	}

	public class DataTableGridModel : FastGridModelBase
	{
		DataTable _dataSource;

		/// <summary>
		/// The shown table; setting it refreshes the attached grids.
		/// </summary>
		public DataTable DataSource
		{
			get { return _dataSource; }
			set
			{
				_dataSource = value;
				NotifyRefresh();
			}
		}

		/// <summary>
		/// When set, only these columns are shown, in this order; otherwise all columns of the table.
		/// </summary>
		public List<ExplicitColumnDefinition> ExplicitColumns { get; set; }

		public override int ColumnCount
		{
			get
			{
				if (ExplicitColumns != null)
					return ExplicitColumns.Count;
				return _dataSource == null ? 0 : _dataSource.Columns.Count;
			}
		}

		public override int RowCount
		{
			get { return _dataSource == null ? 0 : _dataSource.Rows.Count; }
		}

		public override string GetColumnHeaderText(int column)
		{
			if (ExplicitColumns != null)
				return ExplicitColumns[column].Title;
			return _dataSource.Columns[column].ColumnName;
		}

		/// <summary>
		/// Null values and explicit columns the table lacks show as empty text.
		/// </summary>
		public override string GetCellText(int row, int column)
		{
			var ds = _dataSource;
			if (ds == null || row < 0 || row >= ds.Rows.Count)
				return "";
			object value;
			if (ExplicitColumns != null)
			{
				var field = ExplicitColumns[column].DataField;
				if (!ds.Columns.Contains(field))
					return "";
				value = ds.Rows[row][field];
			}
			else
			{
				value = ds.Rows[row][column];
			}
			if (value == null || value == DBNull.Value)
				return "";
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}
	}
}
