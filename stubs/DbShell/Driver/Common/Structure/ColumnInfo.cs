// Stand-in for DbShell's ColumnInfo: a table column with its SQL type, common type, nullability, identity, computed and default expressions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.CommonTypeSystem;

namespace DbShell.Driver.Common.Structure
{
	public class ColumnInfo : DatabaseObjectInfo
	{
		DbTypeBase _commonType;

		public ColumnInfo(TableInfo table)
		{
			OwnerTable = table;
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Column;
		public TableInfo OwnerTable { get; set; }
		public string Name { get; set; }
		/// <summary>SQL type name without length, e.g. "nvarchar".</summary>
		public string DataType { get; set; }
		/// <summary>Character or byte length; -1 = max.</summary>
		/// <summary>Position of the column in its table, from 0; -1 without a table.</summary>
		public int ColumnOrder
		{
			get { return OwnerTable != null ? OwnerTable.Columns.IndexOf(this) : -1; }
		}

		public int Length { get; set; }
		public int Precision { get; set; }
		public int Scale { get; set; }
		public bool NotNull { get; set; }
		public bool AutoIncrement { get; set; }
		public string ComputedExpression { get; set; }
		public string DefaultValue { get; set; }
		public string DefaultConstraint { get; set; }

		/// <summary>Database-neutral type; derived from DataType when not set explicitly.</summary>
		public DbTypeBase CommonType
		{
			get { return _commonType ?? (DataType != null ? DbTypeBase.FromSqlType(DataType) : null); }
			set { _commonType = value; }
		}

		/// <summary>Length part of the type as written in SQL: "50", "max", "18,2"; empty when the type has none.</summary>
		public string LengthDisplay
		{
			get
			{
				string t = (DataType ?? "").ToLowerInvariant();
				if (t.Contains("char") || t.Contains("binary"))
				{
					if (Length == -1) return "max";
					if (Length > 0) return Length.ToString();
					return "";
				}
				if (t == "decimal" || t == "numeric")
				{
					return Scale > 0 ? Precision + "," + Scale : (Precision > 0 ? Precision.ToString() : "");
				}
				if (t == "datetime2" || t == "time" || t == "datetimeoffset")
				{
					return Scale > 0 ? Scale.ToString() : "";
				}
				return "";
			}
		}

		/// <summary>Part of the table's primary key.</summary>
		public bool PrimaryKey
		{
			get { return OwnerTable?.PrimaryKey != null && OwnerTable.PrimaryKey.Columns.Any(x => x.RefColumnName == Name); }
		}

		/// <summary>Foreign keys of the owning table that contain this column.</summary>
		public List<ForeignKeyInfo> GetForeignKeys()
		{
			if (OwnerTable == null) return new List<ForeignKeyInfo>();
			return OwnerTable.ForeignKeys.Where(fk => fk.Columns.Any(x => x.RefColumnName == Name)).ToList();
		}

		public bool IsStringColumn()
		{
			return CommonType is DbTypeString;
		}

		public ColumnInfo CloneColumn(TableInfo owner)
		{
			var res = new ColumnInfo(owner);
			res.Load(Saved());
			return res;
		}

		internal XmlElement Saved()
		{
			var xml = XmlHelper.NewDocument().DocumentElement;
			Save(xml);
			return xml;
		}

		public override string ToString()
		{
			return Name;
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "Name", Name);
			XmlHelper.Set(xml, "DataType", DataType);
			XmlHelper.Set(xml, "Length", Length);
			XmlHelper.Set(xml, "Precision", Precision);
			XmlHelper.Set(xml, "Scale", Scale);
			XmlHelper.Set(xml, "NotNull", NotNull);
			XmlHelper.Set(xml, "AutoIncrement", AutoIncrement);
			XmlHelper.Set(xml, "DefaultConstraint", DefaultConstraint);
			if (_commonType != null) xml.SetAttribute("CommonType", _commonType.Code);
			XmlHelper.SetText(xml, "ComputedExpression", ComputedExpression);
			XmlHelper.SetText(xml, "DefaultValue", DefaultValue);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			Name = XmlHelper.Get(xml, "Name");
			DataType = XmlHelper.Get(xml, "DataType");
			Length = XmlHelper.GetInt(xml, "Length");
			Precision = XmlHelper.GetInt(xml, "Precision");
			Scale = XmlHelper.GetInt(xml, "Scale");
			NotNull = XmlHelper.GetBool(xml, "NotNull");
			AutoIncrement = XmlHelper.GetBool(xml, "AutoIncrement");
			DefaultConstraint = XmlHelper.Get(xml, "DefaultConstraint");
			_commonType = xml.HasAttribute("CommonType") ? DbTypeBase.FromCode(xml.GetAttribute("CommonType")) : null;
			ComputedExpression = XmlHelper.GetText(xml, "ComputedExpression");
			DefaultValue = XmlHelper.GetText(xml, "DefaultValue");
		}
	}
}
