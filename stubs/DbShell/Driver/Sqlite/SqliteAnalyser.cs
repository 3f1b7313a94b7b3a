// Stand-in for DbShell's SQLite analyser: reads sqlite_master and the table_info / foreign_key_list / index_list / index_xinfo pragmas into DatabaseInfo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Sqlite
{
	public class SqliteAnalyser : DatabaseAnalyser
	{
		class MasterRow
		{
			public string Type, Name, TableName, Sql;
		}

		List<MasterRow> ReadMaster()
		{
			var res = new List<MasterRow>();
			Query("SELECT type, name, tbl_name, sql FROM sqlite_master WHERE name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name",
				r => res.Add(new MasterRow { Type = Str(r, 0), Name = Str(r, 1), TableName = Str(r, 2), Sql = Str(r, 3) }));
			return res;
		}

		/// <summary>Stable fingerprint of an object's SQL, kept in ObjectId to notice changes.</summary>
		static string Fingerprint(string sql)
		{
			uint hash = 2166136261;
			foreach (char c in sql ?? "")
			{
				hash = (hash ^ c) * 16777619;
			}
			return hash.ToString("x8", CultureInfo.InvariantCulture);
		}

		protected override void DoFullAnalysis()
		{
			var master = ReadMaster();
			foreach (var row in master)
			{
				var name = new NameWithSchema(null, row.Name);
				switch (row.Type)
				{
					case "table":
						var table = new TableInfo(Structure) { FullName = name, ObjectId = Fingerprint(row.Sql) };
						LoadTable(table, row.Sql);
						Structure.Tables.Add(table);
						break;
					case "view":
						var view = new ViewInfo(Structure) { FullName = name, ObjectId = Fingerprint(row.Sql), CreateSql = row.Sql, QueryInfo = new QueryResultInfo() };
						Query("SELECT name, type, \"notnull\" FROM pragma_table_info(@p0) ORDER BY cid",
							r => view.QueryInfo.Columns.Add(new QueryResultColumnInfo { Name = Str(r, 0), DataType = Str(r, 1), NotNull = Bool(r, 2) }), row.Name);
						Structure.Views.Add(view);
						break;
					case "trigger":
						Structure.Triggers.Add(new TriggerInfo(Structure) { FullName = name, ObjectId = Fingerprint(row.Sql), CreateSql = row.Sql, RelatedObjectName = new NameWithSchema(null, row.TableName) });
						break;
				}
			}
			// foreign keys that name no columns point to the referenced table's primary key
			foreach (var fk in Structure.Tables.SelectMany(x => x.ForeignKeys).Where(x => x.RefColumns.Any(c => c.RefColumnName == null)))
			{
				var pk = Structure.FindTable(fk.RefTableFullName)?.PrimaryKey;
				for (int i = 0; i < fk.RefColumns.Count; i++)
				{
					if (pk != null && i < pk.Columns.Count) fk.RefColumns[i].RefColumnName = pk.Columns[i].RefColumnName;
				}
			}
		}

		void LoadTable(TableInfo table, string sql)
		{
			var pkCols = new SortedDictionary<int, string>();
			Query("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0) ORDER BY cid",
				r =>
				{
					// a primary key column is NOT NULL (pragma_table_info reports notnull=0 for INTEGER PRIMARY KEY)
					var col = new ColumnInfo(table) { Name = Str(r, 0), NotNull = Bool(r, 2) || Int(r, 4) > 0, DefaultValue = Str(r, 3) };
					SetColumnType(col, Str(r, 1));
					// SQLite's text affinity (CHAR, CLOB, TEXT, not INT) is its ordinary, comparable string type
					string t = (col.DataType ?? "").ToUpperInvariant();
					if (!t.Contains("INT") && (t.Contains("CHAR") || t.Contains("CLOB") || t.Contains("TEXT"))) col.CommonType = new DbTypeString();
					if (Int(r, 4) > 0) pkCols[Int(r, 4)] = col.Name;
					table.Columns.Add(col);
				}, table.Name);
			if (pkCols.Count > 0)
			{
				var pk = new PrimaryKeyInfo(table) { ConstraintName = "PK_" + table.Name };
				pk.Columns.AddRange(pkCols.Values.Select(x => new ColumnReference { RefColumnName = x }));
				table.AddConstraint(pk, false);
				// an INTEGER PRIMARY KEY column is the rowid: SQLite numbers it itself
				var col = table.FindColumn(pkCols.Values.First());
				if (pkCols.Count == 1 && String.Equals(col.DataType, "integer", StringComparison.OrdinalIgnoreCase)) col.AutoIncrement = true;
			}

			var fks = new Dictionary<int, ForeignKeyInfo>();
			Query("SELECT id, \"table\", \"from\", \"to\", on_update, on_delete FROM pragma_foreign_key_list(@p0) ORDER BY id, seq",
				r =>
				{
					if (!fks.TryGetValue(Int(r, 0), out var fk))
					{
						fk = new ForeignKeyInfo(table)
						{
							ConstraintName = "FK_" + table.Name + "_" + Int(r, 0),
							RefTableFullName = new NameWithSchema(null, Str(r, 1)),
							OnUpdateAction = MapAction(Str(r, 4)),
							OnDeleteAction = MapAction(Str(r, 5)),
						};
						fks[Int(r, 0)] = fk;
					}
					fk.Columns.Add(new ColumnReference { RefColumnName = Str(r, 2) });
					fk.RefColumns.Add(new ColumnReference { RefColumnName = Str(r, 3) });
				}, table.Name);
			foreach (var fk in fks.OrderBy(x => x.Key).Select(x => x.Value)) table.AddConstraint(fk, false);

			var indexes = new List<Tuple<string, bool, string>>();
			Query("SELECT name, \"unique\", origin FROM pragma_index_list(@p0) ORDER BY seq DESC", r => indexes.Add(Tuple.Create(Str(r, 0), Bool(r, 1), Str(r, 2))), table.Name);
			int uniqueNo = 0;
			foreach (var ix in indexes.Where(x => x.Item3 != "pk"))
			{
				ColumnsConstraintInfo cnt = ix.Item3 == "u"
					? new UniqueInfo(table) { ConstraintName = "UQ_" + table.Name + "_" + (++uniqueNo) }
					: (ColumnsConstraintInfo)new IndexInfo(table) { ConstraintName = ix.Item1, IsUnique = ix.Item2 };
				bool expression = false;
				Query("SELECT name, \"desc\" FROM pragma_index_xinfo(@p0) WHERE \"key\" = 1 ORDER BY seqno",
					r =>
					{
						if (r.IsDBNull(0)) expression = true;
						else cnt.Columns.Add(new ColumnReference { RefColumnName = Str(r, 0), IsDescending = Bool(r, 1) });
					}, ix.Item1);
				// indexes on expressions cannot be described by column lists
				if (!expression && cnt.Columns.Count > 0) table.AddConstraint(cnt, false);
			}
		}

		static ForeignKeyAction MapAction(string action)
		{
			switch ((action ?? "").ToUpperInvariant())
			{
				case "CASCADE": return ForeignKeyAction.Cascade;
				case "SET NULL": return ForeignKeyAction.SetNull;
				case "SET DEFAULT": return ForeignKeyAction.SetDefault;
				default: return ForeignKeyAction.NONE;
			}
		}

		IEnumerable<NamedObjectInfo> AllObjects(DatabaseInfo db)
		{
			return db.Tables.Cast<NamedObjectInfo>().Concat(db.Views).Concat(db.Triggers);
		}

		protected override void DoGetModifications()
		{
			var master = ReadMaster().Where(x => x.Type == "table" || x.Type == "view" || x.Type == "trigger").ToList();
			var known = AllObjects(Structure ?? new DatabaseInfo()).ToList();
			foreach (var row in master)
			{
				var old = known.FirstOrDefault(x => x.Name == row.Name && x.ObjectType.ToString().ToLowerInvariant() == row.Type);
				if (old != null && old.ObjectId == Fingerprint(row.Sql)) continue;
				ChangeSet.Items.Add(new DatabaseChangeItem { Action = old == null ? DatabaseChangeAction.Added : DatabaseChangeAction.Changed, ObjectType = row.Type, Name = row.Name, ObjectId = row.Name });
			}
			foreach (var obj in known.Where(x => !master.Any(y => y.Name == x.Name)))
			{
				ChangeSet.Items.Add(new DatabaseChangeItem { Action = DatabaseChangeAction.Removed, ObjectType = obj.ObjectType.ToString().ToLowerInvariant(), Name = obj.Name, ObjectId = obj.Name });
			}
		}

		/// <summary>A local file is cheap to read whole: the changed objects are taken from a fresh analysis.</summary>
		protected override void DoIncrementalAnalysis()
		{
			var old = Structure;
			FullAnalysis();
			foreach (var obj in AllObjects(Structure))
			{
				var prev = AllObjects(old).FirstOrDefault(x => x.FullName == obj.FullName && x.ObjectType == obj.ObjectType);
				if (prev != null) obj.GroupId = prev.GroupId;
			}
		}
	}
}
