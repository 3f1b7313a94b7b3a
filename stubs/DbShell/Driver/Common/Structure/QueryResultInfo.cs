// Stand-in for DbShell's QueryResultInfo: the column list of a query or view result, with the base table column of each result column.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.Structure
{
	public class QueryResultColumnInfo
	{
		public string Name { get; set; }
		/// <summary>SQL type name, e.g. "int".</summary>
		public string DataType { get; set; }
		public int Length { get; set; }
		public bool NotNull { get; set; }
		public bool IsKey { get; set; }
		public bool IsHidden { get; set; }
		public bool AutoIncrement { get; set; }
		public string BaseSchemaName { get; set; }
		public string BaseTableName { get; set; }
		public string BaseColumnName { get; set; }
		public DbTypeBase CommonType => DataType != null ? DbTypeBase.FromSqlType(DataType) : new DbTypeString();

		/// <summary>The table column this result column reads, found in the database by its base schema/table/column
		/// (a missing base schema is taken from the view, else the database default schema).</summary>
		public ColumnInfo FindOriginalColumn(DatabaseInfo db, NameWithSchema view)
		{
			if (db == null || BaseTableName == null || BaseColumnName == null) return null;
			var table = BaseSchemaName != null ? db.FindTableLike(BaseSchemaName, BaseTableName) : (db.FindTableLike(view?.Schema ?? db.DefaultSchema, BaseTableName) ?? db.FindTableLike(BaseTableName));
			return table?.FindColumn(BaseColumnName);
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class QueryResultInfo : IExplicitXmlPersistent
	{
		public List<QueryResultColumnInfo> Columns { get; } = new List<QueryResultColumnInfo>();

		/// <summary>A table made of the result columns (no owner database); withKey adds a primary key of the key columns.</summary>
		public TableInfo ToTableInfo(bool withKey)
		{
			var res = new TableInfo(null);
			foreach (var col in Columns)
			{
				res.Columns.Add(new ColumnInfo(res) { Name = col.Name, DataType = col.DataType, Length = col.Length, NotNull = col.NotNull, AutoIncrement = col.AutoIncrement, CommonType = col.CommonType });
			}
			if (withKey && Columns.Any(x => x.IsKey))
			{
				var pk = new PrimaryKeyInfo(res);
				pk.Columns.AddRange(Columns.Where(x => x.IsKey).Select(x => new ColumnReference { RefColumn = res.FindColumn(x.Name) }));
				res.PrimaryKey = pk;
			}
			return res;
		}

		public void SaveToXml(XmlElement xml)
		{
			foreach (var col in Columns)
			{
				var x = XmlHelper.Add(xml, "Column");
				XmlHelper.Set(x, "Name", col.Name);
				XmlHelper.Set(x, "DataType", col.DataType);
				XmlHelper.Set(x, "Length", col.Length);
				XmlHelper.Set(x, "NotNull", col.NotNull);
				XmlHelper.Set(x, "IsKey", col.IsKey);
				XmlHelper.Set(x, "IsHidden", col.IsHidden);
				XmlHelper.Set(x, "AutoIncrement", col.AutoIncrement);
				XmlHelper.Set(x, "BaseSchema", col.BaseSchemaName);
				XmlHelper.Set(x, "BaseTable", col.BaseTableName);
				XmlHelper.Set(x, "BaseColumn", col.BaseColumnName);
			}
		}

		public void LoadFromXml(XmlElement xml)
		{
			Columns.Clear();
			foreach (XmlElement x in xml.SelectNodes("Column"))
			{
				Columns.Add(new QueryResultColumnInfo
				{
					Name = XmlHelper.Get(x, "Name"),
					DataType = XmlHelper.Get(x, "DataType"),
					Length = XmlHelper.GetInt(x, "Length"),
					NotNull = XmlHelper.GetBool(x, "NotNull"),
					IsKey = XmlHelper.GetBool(x, "IsKey"),
					IsHidden = XmlHelper.GetBool(x, "IsHidden"),
					AutoIncrement = XmlHelper.GetBool(x, "AutoIncrement"),
					BaseSchemaName = XmlHelper.Get(x, "BaseSchema"),
					BaseTableName = XmlHelper.Get(x, "BaseTable"),
					BaseColumnName = XmlHelper.Get(x, "BaseColumn"),
				});
			}
		}
	}
}
