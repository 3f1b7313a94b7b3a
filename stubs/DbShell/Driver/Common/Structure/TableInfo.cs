// Stand-in for DbShell's TableInfo: a table with columns, primary key, foreign keys, indexes, uniques and checks; cloned and persisted as XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.Structure
{
	public class TableInfo : NamedObjectInfo, IExplicitXmlPersistent
	{
		public TableInfo(DatabaseInfo database)
			: base(database)
		{
		}

		public override DatabaseObjectType ObjectType => DatabaseObjectType.Table;
		public List<ColumnInfo> Columns { get; } = new List<ColumnInfo>();
		public int ColumnCount => Columns.Count;
		public PrimaryKeyInfo PrimaryKey { get; set; }
		public List<ForeignKeyInfo> ForeignKeys { get; } = new List<ForeignKeyInfo>();
		public List<IndexInfo> Indexes { get; } = new List<IndexInfo>();
		public List<UniqueInfo> Uniques { get; } = new List<UniqueInfo>();
		public List<CheckInfo> Checks { get; } = new List<CheckInfo>();

		/// <summary>Column by name, exact match first, then case-insensitive.</summary>
		public ColumnInfo FindColumn(string name)
		{
			return Columns.FirstOrDefault(x => x.Name == name) ?? Columns.FirstOrDefault(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The column of that name, or a copy of the given column added to this table.</summary>
		public ColumnInfo FindOrCreateColumn(ColumnInfo column)
		{
			if (column == null) return null;
			var res = FindColumn(column.Name);
			if (res == null)
			{
				res = column.CloneColumn(this);
				Columns.Add(res);
			}
			return res;
		}

		/// <summary>Foreign keys of the database's tables that reference this table.</summary>
		public List<ForeignKeyInfo> GetReferences()
		{
			if (OwnerDatabase == null) return new List<ForeignKeyInfo>();
			return OwnerDatabase.Tables.SelectMany(t => t.ForeignKeys).Where(fk => fk.RefTableFullName == FullName).ToList();
		}

		/// <summary>Puts a key, index, foreign key or check into its collection (a primary key replaces the old one).</summary>
		public void AddConstraint(ConstraintInfo constraint, bool keepGroupId)
		{
			if (constraint == null) return;
			constraint.OwnerTable = this;
			if (!keepGroupId) constraint.GroupId = Guid.NewGuid().ToString();
			if (constraint is PrimaryKeyInfo pk) PrimaryKey = pk;
			else if (constraint is UniqueInfo uq) Uniques.Add(uq);
			else if (constraint is IndexInfo ix) Indexes.Add(ix);
			else if (constraint is ForeignKeyInfo fk) ForeignKeys.Add(fk);
			else if (constraint is CheckInfo ck) Checks.Add(ck);
			constraint.LinkColumns();
		}

		public IEnumerable<ConstraintInfo> Constraints
		{
			get
			{
				if (PrimaryKey != null) yield return PrimaryKey;
				foreach (var x in Uniques) yield return x;
				foreach (var x in Indexes) yield return x;
				foreach (var x in ForeignKeys) yield return x;
				foreach (var x in Checks) yield return x;
			}
		}

		/// <summary>Deep copy owned by the given database (may be null); keeps names and GroupIds.</summary>
		public TableInfo CloneTable(DatabaseInfo owner)
		{
			var xml = XmlHelper.NewDocument().DocumentElement;
			Save(xml);
			var res = new TableInfo(owner);
			res.Load(xml);
			return res;
		}

		/// <summary>Sets the back links (columns' and constraints' OwnerTable) and resolves constraint columns.</summary>
		public void AfterLoadLink()
		{
			foreach (var col in Columns) col.OwnerTable = this;
			foreach (var cnt in Constraints)
			{
				cnt.OwnerTable = this;
				cnt.LinkColumns();
			}
		}

		public void SaveToXml(XmlElement xml)
		{
			Save(xml);
		}

		public void LoadFromXml(XmlElement xml)
		{
			Load(xml);
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			foreach (var col in Columns) col.Save(XmlHelper.Add(xml, "Column"));
			foreach (var cnt in Constraints) cnt.Save(XmlHelper.Add(xml, cnt.ObjectType.ToString()));
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			Columns.Clear();
			PrimaryKey = null;
			ForeignKeys.Clear();
			Indexes.Clear();
			Uniques.Clear();
			Checks.Clear();
			foreach (XmlElement child in xml.ChildNodes.OfType<XmlElement>())
			{
				if (child.Name == "Column")
				{
					var col = new ColumnInfo(this);
					col.Load(child);
					Columns.Add(col);
				}
				else if (Enum.TryParse(child.Name, out DatabaseObjectType type))
				{
					var cnt = ConstraintInfo.Create(type, this);
					cnt.Load(child);
					AddConstraint(cnt, true);
				}
			}
		}
	}
}
