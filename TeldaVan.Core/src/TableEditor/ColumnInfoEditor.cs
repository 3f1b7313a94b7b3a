using System.Linq;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// One row of the columns grid: the editable column properties, turned back into a ColumnInfo
	/// for the table that the alter plan compares with the loaded one.
	/// </summary>
	public class ColumnInfoEditor : ViewModelBase
	{
		ColumnInfo _source;
		string _name, _dataType, _length, _defaultValue, _computedExpression;
		int _scale;
		bool _notNull, _autoIncrement;

		/// <summary>
		/// The column made by the last GenerateColumnFor; key and foreign key editors link to it.
		/// </summary>
		internal ColumnInfo _lastGeneratedColumn;

		public TableEditorViewModel TableEditor { get; set; }

		public ColumnInfoEditor()
		{
			_dataType = "int";
		}

		public ColumnInfoEditor(ColumnInfo source, TableEditorViewModel editor)
		{
			_source = source;
			TableEditor = editor;
			_name = source.Name;
			_dataType = source.DataType;
			_notNull = source.NotNull;
			_autoIncrement = source.AutoIncrement;
			_defaultValue = source.DefaultValue;
			_computedExpression = source.ComputedExpression;
			// Numeric types keep their precision in the length cell, e.g. decimal(18,2) shows 18
			// and scale 2; -1 is shown as max.
			if (IsNumeric)
				_length = source.Precision > 0 ? source.Precision.ToString() : null;
			else if (source.Length == -1)
				_length = "max";
			else if (source.Length > 0)
				_length = source.Length.ToString();
			_scale = source.Scale;
		}

		void Set<T>(ref T field, T value, string name)
		{
			field = value;
			NotifyChanged(name);
			if (TableEditor != null)
				TableEditor.Modify();
		}

		public string Name
		{
			get { return _name; }
			set
			{
				Set(ref _name, value, "Name");
				if (TableEditor != null)
					TableEditor.NotifyChanged("ColumnNames");
			}
		}

		public string DataType
		{
			get { return _dataType; }
			set
			{
				Set(ref _dataType, value, "DataType");
				NotifyChanged("IsLengthEnabled");
				NotifyChanged("IsScaleEnabled");
			}
		}

		public string Length
		{
			get { return _length; }
			set { Set(ref _length, value, "Length"); }
		}

		public int Scale
		{
			get { return _scale; }
			set { Set(ref _scale, value, "Scale"); }
		}

		public bool NotNull
		{
			get { return _notNull; }
			set { Set(ref _notNull, value, "NotNull"); }
		}

		public bool AutoIncrement
		{
			get { return _autoIncrement; }
			set { Set(ref _autoIncrement, value, "AutoIncrement"); }
		}

		public string DefaultValue
		{
			get { return _defaultValue; }
			set { Set(ref _defaultValue, value, "DefaultValue"); }
		}

		public string ComputedExpression
		{
			get { return _computedExpression; }
			set
			{
				Set(ref _computedExpression, value, "ComputedExpression");
				NotifyChanged("IsComputed");
			}
		}

		public bool IsComputed
		{
			get { return !string.IsNullOrWhiteSpace(_computedExpression); }
		}

		string TypeLower
		{
			get { return (_dataType ?? "").Trim().ToLowerInvariant(); }
		}

		bool IsNumeric
		{
			get { return TypeLower == "decimal" || TypeLower == "numeric"; }
		}

		/// <summary>
		/// Length applies to character and binary types, and is the precision of decimal types.
		/// </summary>
		public bool IsLengthEnabled
		{
			get { return TypeLower.Contains("char") || TypeLower.Contains("binary") || IsNumeric; }
		}

		public bool IsScaleEnabled
		{
			get { return IsNumeric || TypeLower == "datetime2" || TypeLower == "time" || TypeLower == "datetimeoffset"; }
		}

		public bool IsPrimaryKey
		{
			get { return TableEditor?.PrimaryKey != null && TableEditor.PrimaryKey.Columns.Any(x => x._column == this); }
		}

		public ColumnInfo GenerateColumnFor(TableInfo table)
		{
			// A loaded column is cloned so it keeps its GroupId, which pairs it with the original
			// in the alter plan (a renamed column is renamed, not dropped and added).
			var col = _source != null ? _source.CloneColumn(table) : new ColumnInfo(table);
			// Sizes that the type does not use are kept from the loaded column, so an untouched
			// int column is not altered; a changed type starts from none.
			if (!string.Equals(col.DataType, _dataType, System.StringComparison.OrdinalIgnoreCase))
			{
				col.CommonType = null;
				col.Length = 0;
				col.Precision = 0;
				col.Scale = 0;
			}
			col.Name = _name;
			col.DataType = _dataType;
			int len;
			if (IsLengthEnabled)
			{
				if (string.Equals(_length?.Trim(), "max", System.StringComparison.OrdinalIgnoreCase))
					len = -1;
				else if (!int.TryParse(_length, out len))
					len = 0;
				if (IsNumeric)
					col.Precision = len;
				else
					col.Length = len;
			}
			if (IsScaleEnabled)
				col.Scale = _scale;
			col.NotNull = _notNull;
			col.AutoIncrement = _autoIncrement;
			col.DefaultValue = string.IsNullOrWhiteSpace(_defaultValue) ? null : _defaultValue;
			col.ComputedExpression = IsComputed ? _computedExpression : null;
			_lastGeneratedColumn = col;
			return col;
		}
	}
}
