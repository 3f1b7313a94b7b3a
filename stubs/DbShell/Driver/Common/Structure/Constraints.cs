// Stand-in for DbShell's table constraints: primary key, unique, index, foreign key and check, with their column references.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DbShell.Driver.Common.Structure
{
	public enum DbIndexType
	{
		NONCLUSTERED,
		CLUSTERED,
		NONCLUSTERED_COLUMNSTORE,
		CLUSTERED_COLUMNSTORE,
		HASH,
	}

	public enum ForeignKeyAction
	{
		/// <summary>No ON DELETE/UPDATE clause.</summary>
		NONE,
		NoAction,
		Cascade,
		SetNull,
		SetDefault,
	}

	/// <summary>A column of a constraint or index (by name; RefColumn is the linked column object).</summary>
	public class ColumnReference
	{
		ColumnInfo _refColumn;

		public string RefColumnName { get; set; }

		/// <summary>Same as RefColumnName.</summary>
		public string Name
		{
			get { return RefColumnName; }
			set { RefColumnName = value; }
		}

		public bool IsDescending { get; set; }
		public bool IsIncluded { get; set; }

		public ColumnInfo RefColumn
		{
			get { return _refColumn; }
			set
			{
				_refColumn = value;
				if (value != null) RefColumnName = value.Name;
			}
		}

		internal void Link(TableInfo table)
		{
			var col = table?.FindColumn(RefColumnName);
			if (col != null) _refColumn = col;
		}

		public override string ToString()
		{
			return RefColumnName;
		}
	}

	public abstract class ConstraintInfo : DatabaseObjectInfo
	{
		protected ConstraintInfo(TableInfo table)
		{
			OwnerTable = table;
		}

		public TableInfo OwnerTable { get; set; }
		public string ConstraintName { get; set; }

		/// <summary>Copy of this constraint owned by the given table, columns linked to it.</summary>
		public ConstraintInfo CloneConstraint(TableInfo owner)
		{
			var res = Create(ObjectType, owner);
			var xml = XmlHelper.NewDocument().DocumentElement;
			Save(xml);
			res.Load(xml);
			res.LinkColumns();
			return res;
		}

		internal static ConstraintInfo Create(DatabaseObjectType type, TableInfo owner)
		{
			switch (type)
			{
				case DatabaseObjectType.Pk: return new PrimaryKeyInfo(owner);
				case DatabaseObjectType.Unique: return new UniqueInfo(owner);
				case DatabaseObjectType.Index: return new IndexInfo(owner);
				case DatabaseObjectType.ForeignKey: return new ForeignKeyInfo(owner);
				default: return new CheckInfo(owner);
			}
		}

		internal virtual void LinkColumns()
		{
		}

		public override string ToString()
		{
			return ConstraintName;
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "Name", ConstraintName);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			ConstraintName = XmlHelper.Get(xml, "Name");
		}
	}

	public abstract class ColumnsConstraintInfo : ConstraintInfo
	{
		protected ColumnsConstraintInfo(TableInfo table)
			: base(table)
		{
		}

		public List<ColumnReference> Columns { get; } = new List<ColumnReference>();

		internal override void LinkColumns()
		{
			foreach (var col in Columns) col.Link(OwnerTable);
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			SaveColumns(xml, "Column", Columns);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			LoadColumns(xml, "Column", Columns);
		}

		internal static void SaveColumns(XmlElement xml, string name, List<ColumnReference> cols)
		{
			foreach (var col in cols)
			{
				var x = XmlHelper.Add(xml, name);
				XmlHelper.Set(x, "Name", col.RefColumnName);
				XmlHelper.Set(x, "Descending", col.IsDescending);
				XmlHelper.Set(x, "Included", col.IsIncluded);
			}
		}

		internal static void LoadColumns(XmlElement xml, string name, List<ColumnReference> cols)
		{
			cols.Clear();
			foreach (XmlElement x in xml.SelectNodes(name))
			{
				cols.Add(new ColumnReference { RefColumnName = XmlHelper.Get(x, "Name"), IsDescending = XmlHelper.GetBool(x, "Descending"), IsIncluded = XmlHelper.GetBool(x, "Included") });
			}
		}
	}

	public class PrimaryKeyInfo : ColumnsConstraintInfo
	{
		public PrimaryKeyInfo(TableInfo table)
			: base(table)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Pk;
	}

	public class UniqueInfo : ColumnsConstraintInfo
	{
		public UniqueInfo(TableInfo table)
			: base(table)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Unique;
	}

	public class IndexInfo : ColumnsConstraintInfo
	{
		public IndexInfo(TableInfo table)
			: base(table)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Index;
		public bool IsUnique { get; set; }
		public DbIndexType IndexType { get; set; }

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "IsUnique", IsUnique);
			xml.SetAttribute("IndexType", IndexType.ToString());
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			IsUnique = XmlHelper.GetBool(xml, "IsUnique");
			IndexType = XmlHelper.GetEnum<DbIndexType>(xml, "IndexType");
		}
	}

	public class ForeignKeyInfo : ColumnsConstraintInfo
	{
		TableInfo _refTable;

		public ForeignKeyInfo(TableInfo table)
			: base(table)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.ForeignKey;
		/// <summary>Columns of the referenced table, in the order of Columns.</summary>
		public List<ColumnReference> RefColumns { get; } = new List<ColumnReference>();
		public NameWithSchema RefTableFullName { get; set; }
		public ForeignKeyAction OnDeleteAction { get; set; }
		public ForeignKeyAction OnUpdateAction { get; set; }

		/// <summary>The referenced table, found by RefTableFullName in the owner's database (or set directly).</summary>
		public TableInfo RefTable
		{
			get
			{
				if (_refTable == null && RefTableFullName != null)
				{
					_refTable = OwnerTable?.OwnerDatabase?.FindTable(RefTableFullName);
					if (_refTable != null) foreach (var col in RefColumns) col.Link(_refTable);
				}
				return _refTable;
			}
			set
			{
				_refTable = value;
				if (value != null) RefTableFullName = value.FullName;
			}
		}

		public ForeignKeyInfo CloneForeignKey(TableInfo owner)
		{
			return (ForeignKeyInfo)CloneConstraint(owner);
		}

		internal override void LinkColumns()
		{
			base.LinkColumns();
			_refTable = null;
			var rt = RefTable;
			if (rt != null) foreach (var col in RefColumns) col.Link(rt);
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "RefSchema", RefTableFullName?.Schema);
			XmlHelper.Set(xml, "RefName", RefTableFullName?.Name);
			xml.SetAttribute("OnDelete", OnDeleteAction.ToString());
			xml.SetAttribute("OnUpdate", OnUpdateAction.ToString());
			SaveColumns(xml, "RefColumn", RefColumns);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			RefTableFullName = new NameWithSchema(XmlHelper.Get(xml, "RefSchema"), XmlHelper.Get(xml, "RefName"));
			OnDeleteAction = XmlHelper.GetEnum<ForeignKeyAction>(xml, "OnDelete");
			OnUpdateAction = XmlHelper.GetEnum<ForeignKeyAction>(xml, "OnUpdate");
			LoadColumns(xml, "RefColumn", RefColumns);
		}
	}

	public class CheckInfo : ConstraintInfo
	{
		public CheckInfo(TableInfo table)
			: base(table)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Check;
		public string Definition { get; set; }

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.SetText(xml, "Definition", Definition);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			Definition = XmlHelper.GetText(xml, "Definition");
		}
	}
}
