// Stand-in for DbShell's SQL Server analyser: reads tables, columns, keys, indexes, checks, views and routines from the catalog views.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.SqlServer
{
	public class SqlServerAnalyser : DatabaseAnalyser
	{
		const string FunctionTypes = "'FN','IF','TF','FS','FT'";
		const string ProcedureTypes = "'P','PC'";

		/// <summary>Object ids to load (incremental analysis); null = all.</summary>
		HashSet<int> _ids;
		DatabaseInfo _db;
		Dictionary<int, TableInfo> _tables;
		Dictionary<int, ViewInfo> _views;
		Dictionary<int, ProgrammableInfo> _routines;

		static string Quote(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>Prefix of the catalog views: "[server].[db]." for a linked server, "[db]." for an explicit database.</summary>
		internal static string CatalogPrefix(string linkedServer, string database)
		{
			if (!String.IsNullOrEmpty(linkedServer)) return Quote(linkedServer) + "." + (String.IsNullOrEmpty(database) ? "" : Quote(database)) + ".";
			if (!String.IsNullOrEmpty(database)) return Quote(database) + ".";
			return "";
		}

		string P
		{
			get { return CatalogPrefix(LinkedServerName, DatabaseName); }
		}

		/// <summary>" AND column IN (ids)" when loading only some objects; the ids are integers read from the server.</summary>
		string IdFilter(string column)
		{
			if (_ids == null) return "";
			if (_ids.Count == 0) return " AND 1 = 0";
			return " AND " + column + " IN (" + String.Join(",", _ids.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ")";
		}

		/// <summary>The server's object id and modification time, kept in NamedObjectInfo.ObjectId as "id/yyyyMMddHHmmssfff".</summary>
		static string MakeObjectId(int id, DateTime modified)
		{
			return id.ToString(CultureInfo.InvariantCulture) + "/" + modified.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
		}

		static int ParseObjectId(string objectId, out string stamp)
		{
			stamp = null;
			if (objectId == null) return 0;
			int p = objectId.IndexOf('/');
			if (p >= 0) stamp = objectId.Substring(p + 1);
			Int32.TryParse(p >= 0 ? objectId.Substring(0, p) : objectId, out int res);
			return res;
		}

		protected override void DoFullAnalysis()
		{
			_ids = null;
			Load(Structure);
		}

		void Load(DatabaseInfo db)
		{
			_db = db;
			_tables = new Dictionary<int, TableInfo>();
			_views = new Dictionary<int, ViewInfo>();
			_routines = new Dictionary<int, ProgrammableInfo>();
			bool names = WantPhase(DatabaseAnalysePhase.BasicObjectNames);
			bool columns = WantPhase(DatabaseAnalysePhase.ObjectColumnList);
			bool parameters = WantPhase(DatabaseAnalysePhase.ProcedureParameters);
			bool generated = WantPhase(DatabaseAnalysePhase.GeneratedObjects);

			if (names && _ids == null)
			{
				Query("SELECT name FROM " + P + "sys.schemas WHERE schema_id < 16384 AND name NOT IN ('sys', 'INFORMATION_SCHEMA', 'guest') ORDER BY name",
					r => db.Schemas.Add(new SchemaInfo { Name = Str(r, 0) }));
				if (String.IsNullOrEmpty(LinkedServerName)) Query("SELECT SCHEMA_NAME()", r => db.DefaultSchema = Str(r, 0));
				else db.DefaultSchema = "dbo";
			}
			if (names || columns || generated)
			{
				LoadObjects("sys.tables", "", r => { var t = new TableInfo(db); db.Tables.Add(t); _tables[Int(r, 0)] = t; return t; });
			}
			if (names || columns)
			{
				LoadObjects("sys.views", "", r => { var v = new ViewInfo(db); db.Views.Add(v); _views[Int(r, 0)] = v; return v; });
			}
			if (names || parameters)
			{
				LoadObjects("sys.objects", " AND o.type IN (" + ProcedureTypes + ")", r => { var p = new StoredProcedureInfo(db); db.StoredProcedures.Add(p); _routines[Int(r, 0)] = p; return p; });
				LoadObjects("sys.objects", " AND o.type IN (" + FunctionTypes + ")", r =>
				{
					var f = new FunctionInfo(db) { HasTableResult = Str(r, 4) != "FN" && Str(r, 4) != "FS" };
					db.Functions.Add(f);
					_routines[Int(r, 0)] = f;
					return f;
				});
				LoadTriggers();
			}
			if (columns)
			{
				LoadColumns();
				LoadViewColumns();
				LoadModules("'V'");
			}
			if (columns || generated) LoadIndexes(generated);
			if (generated)
			{
				LoadForeignKeys();
				LoadChecks();
			}
			if (parameters)
			{
				LoadParameters();
				LoadModules(ProcedureTypes + "," + FunctionTypes + ",'TR'");
			}
		}

		void LoadObjects(string catalog, string condition, Func<System.Data.IDataRecord, NamedObjectInfo> create)
		{
			Query("SELECT o.object_id, s.name, o.name, o.modify_date, RTRIM(o.type) FROM " + P + catalog + " o JOIN " + P + "sys.schemas s ON s.schema_id = o.schema_id " +
				"WHERE o.is_ms_shipped = 0" + condition + IdFilter("o.object_id") + " ORDER BY s.name, o.name",
				r =>
				{
					var obj = create(r);
					obj.FullName = new NameWithSchema(Str(r, 1), Str(r, 2));
					obj.ObjectId = MakeObjectId(Int(r, 0), r.GetDateTime(3));
				});
		}

		void LoadTriggers()
		{
			Query("SELECT o.object_id, s.name, o.name, o.modify_date, ps.name, p.name FROM " + P + "sys.triggers t " +
				"JOIN " + P + "sys.objects o ON o.object_id = t.object_id JOIN " + P + "sys.schemas s ON s.schema_id = o.schema_id " +
				"JOIN " + P + "sys.objects p ON p.object_id = t.parent_id JOIN " + P + "sys.schemas ps ON ps.schema_id = p.schema_id " +
				"WHERE t.parent_class = 1 AND t.is_ms_shipped = 0" + IdFilter("o.object_id") + " ORDER BY s.name, o.name",
				r =>
				{
					var t = new TriggerInfo(_db)
					{
						FullName = new NameWithSchema(Str(r, 1), Str(r, 2)),
						ObjectId = MakeObjectId(Int(r, 0), r.GetDateTime(3)),
						RelatedObjectName = new NameWithSchema(Str(r, 4), Str(r, 5)),
					};
					_db.Triggers.Add(t);
					_routines[Int(r, 0)] = t;
				});
		}

		/// <summary>Bare type name of a column or parameter: the system type behind an alias type.</summary>
		const string TypeName = "CASE WHEN t.is_user_defined = 0 THEN t.name ELSE ISNULL(bt.name, t.name) END";
		const string TypeJoin = "JOIN {0}sys.types t ON t.user_type_id = {1}.user_type_id LEFT JOIN {0}sys.types bt ON bt.user_type_id = t.system_type_id ";

		static void SetLengths(ColumnInfo col, int maxLength, int precision, int scale)
		{
			string t = (col.DataType ?? "").ToLowerInvariant();
			if (t.Contains("char") || t.Contains("binary"))
			{
				col.Length = maxLength == -1 ? -1 : (t == "nchar" || t == "nvarchar" ? maxLength / 2 : maxLength);
			}
			else if (t == "decimal" || t == "numeric")
			{
				col.Precision = precision;
				col.Scale = scale;
			}
			else if (t == "datetime2" || t == "time" || t == "datetimeoffset")
			{
				col.Scale = scale;
			}
		}

		void LoadColumns()
		{
			Query("SELECT c.object_id, c.name, " + TypeName + ", c.max_length, c.[precision], c.scale, c.is_nullable, c.is_identity, cc.definition, dc.name, dc.definition " +
				"FROM " + P + "sys.columns c JOIN " + P + "sys.tables o ON o.object_id = c.object_id " + String.Format(TypeJoin, P, "c") +
				"LEFT JOIN " + P + "sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
				"LEFT JOIN " + P + "sys.default_constraints dc ON dc.object_id = c.default_object_id " +
				"WHERE o.is_ms_shipped = 0" + IdFilter("o.object_id") + " ORDER BY c.object_id, c.column_id",
				r =>
				{
					if (!_tables.TryGetValue(Int(r, 0), out var table)) return;
					var col = new ColumnInfo(table)
					{
						Name = Str(r, 1),
						DataType = Str(r, 2),
						NotNull = !Bool(r, 6),
						AutoIncrement = Bool(r, 7),
						ComputedExpression = Str(r, 8),
						DefaultConstraint = Str(r, 9),
						DefaultValue = Str(r, 10),
					};
					SetLengths(col, Int(r, 3), Int(r, 4), Int(r, 5));
					table.Columns.Add(col);
				});
		}

		void LoadViewColumns()
		{
			Query("SELECT c.object_id, c.name, " + TypeName + ", c.max_length, c.is_nullable, c.is_identity " +
				"FROM " + P + "sys.columns c JOIN " + P + "sys.views o ON o.object_id = c.object_id " + String.Format(TypeJoin, P, "c") +
				"WHERE o.is_ms_shipped = 0" + IdFilter("o.object_id") + " ORDER BY c.object_id, c.column_id",
				r =>
				{
					if (!_views.TryGetValue(Int(r, 0), out var view)) return;
					if (view.QueryInfo == null) view.QueryInfo = new QueryResultInfo();
					view.QueryInfo.Columns.Add(new QueryResultColumnInfo
					{
						Name = Str(r, 1),
						DataType = Str(r, 2),
						Length = Int(r, 3),
						NotNull = !Bool(r, 4),
						AutoIncrement = Bool(r, 5),
					});
				});
		}

		void LoadModules(string types)
		{
			Query("SELECT m.object_id, m.definition FROM " + P + "sys.sql_modules m JOIN " + P + "sys.objects o ON o.object_id = m.object_id " +
				"WHERE o.type IN (" + types + ")" + IdFilter("o.object_id"),
				r =>
				{
					int id = Int(r, 0);
					if (_views.TryGetValue(id, out var view)) view.CreateSql = Str(r, 1);
					else if (_routines.TryGetValue(id, out var prg)) prg.CreateSql = Str(r, 1);
				});
		}

		/// <summary>Primary keys, unique constraints and indexes; with all=false only primary keys.</summary>
		void LoadIndexes(bool all)
		{
			ColumnsConstraintInfo current = null;
			string currentKey = null;
			Query("SELECT i.object_id, i.index_id, ISNULL(k.name, i.name), i.type_desc, i.is_unique, i.is_primary_key, i.is_unique_constraint, c.name, ic.is_descending_key, ic.is_included_column " +
				"FROM " + P + "sys.indexes i JOIN " + P + "sys.tables o ON o.object_id = i.object_id " +
				"JOIN " + P + "sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
				"JOIN " + P + "sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
				"LEFT JOIN " + P + "sys.key_constraints k ON k.parent_object_id = i.object_id AND k.unique_index_id = i.index_id " +
				"WHERE o.is_ms_shipped = 0 AND i.type IN (1, 2, 5, 6, 7) AND i.is_hypothetical = 0" + (all ? "" : " AND i.is_primary_key = 1") + IdFilter("o.object_id") +
				" ORDER BY i.object_id, i.index_id, ic.is_included_column, ic.key_ordinal, ic.index_column_id",
				r =>
				{
					if (!_tables.TryGetValue(Int(r, 0), out var table)) return;
					string key = Int(r, 0) + "/" + Int(r, 1);
					if (key != currentKey)
					{
						currentKey = key;
						if (Bool(r, 5)) current = new PrimaryKeyInfo(table);
						else if (Bool(r, 6)) current = new UniqueInfo(table);
						else
						{
							Enum.TryParse((Str(r, 3) ?? "").Replace("NONCLUSTERED HASH", "HASH").Replace(' ', '_'), true, out DbIndexType type);
							current = new IndexInfo(table) { IsUnique = Bool(r, 4), IndexType = type };
						}
						current.ConstraintName = Str(r, 2);
						table.AddConstraint(current, false);
					}
					current.Columns.Add(new ColumnReference { RefColumnName = Str(r, 7), IsDescending = Bool(r, 8), IsIncluded = Bool(r, 9) });
				});
		}

		static ForeignKeyAction MapAction(int action)
		{
			switch (action)
			{
				case 1: return ForeignKeyAction.Cascade;
				case 2: return ForeignKeyAction.SetNull;
				case 3: return ForeignKeyAction.SetDefault;
				default: return ForeignKeyAction.NONE;
			}
		}

		void LoadForeignKeys()
		{
			ForeignKeyInfo current = null;
			int currentId = 0;
			Query("SELECT fk.parent_object_id, fk.object_id, fk.name, rs.name, rt.name, fk.delete_referential_action, fk.update_referential_action, pc.name, rc.name " +
				"FROM " + P + "sys.foreign_keys fk JOIN " + P + "sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id " +
				"JOIN " + P + "sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
				"JOIN " + P + "sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
				"JOIN " + P + "sys.objects rt ON rt.object_id = fk.referenced_object_id JOIN " + P + "sys.schemas rs ON rs.schema_id = rt.schema_id " +
				"WHERE fk.is_ms_shipped = 0" + IdFilter("fk.parent_object_id") + " ORDER BY fk.parent_object_id, fk.object_id, fkc.constraint_column_id",
				r =>
				{
					if (!_tables.TryGetValue(Int(r, 0), out var table)) return;
					if (Int(r, 1) != currentId)
					{
						currentId = Int(r, 1);
						current = new ForeignKeyInfo(table)
						{
							ConstraintName = Str(r, 2),
							RefTableFullName = new NameWithSchema(Str(r, 3), Str(r, 4)),
							OnDeleteAction = MapAction(Int(r, 5)),
							OnUpdateAction = MapAction(Int(r, 6)),
						};
						table.AddConstraint(current, false);
					}
					current.Columns.Add(new ColumnReference { RefColumnName = Str(r, 7) });
					current.RefColumns.Add(new ColumnReference { RefColumnName = Str(r, 8) });
				});
		}

		void LoadChecks()
		{
			Query("SELECT cc.parent_object_id, cc.name, cc.definition FROM " + P + "sys.check_constraints cc WHERE cc.is_ms_shipped = 0" + IdFilter("cc.parent_object_id") +
				" ORDER BY cc.parent_object_id, cc.name",
				r =>
				{
					if (!_tables.TryGetValue(Int(r, 0), out var table)) return;
					table.AddConstraint(new CheckInfo(table) { ConstraintName = Str(r, 1), Definition = Str(r, 2) }, false);
				});
		}

		/// <summary>Type as written in SQL, with its length: "nvarchar(50)", "decimal(10,2)".</summary>
		static string FormatType(string type, int maxLength, int precision, int scale)
		{
			var col = new ColumnInfo(null) { DataType = type };
			SetLengths(col, maxLength, precision, scale);
			string len = col.LengthDisplay;
			return len == "" ? type : type + "(" + len + ")";
		}

		void LoadParameters()
		{
			Query("SELECT p.object_id, p.parameter_id, p.name, " + TypeName + ", p.max_length, p.[precision], p.scale, p.is_output " +
				"FROM " + P + "sys.parameters p JOIN " + P + "sys.objects o ON o.object_id = p.object_id " + String.Format(TypeJoin, P, "p") +
				"WHERE o.type IN (" + ProcedureTypes + "," + FunctionTypes + ")" + IdFilter("o.object_id") + " ORDER BY p.object_id, p.parameter_id",
				r =>
				{
					if (!_routines.TryGetValue(Int(r, 0), out var prg)) return;
					string type = FormatType(Str(r, 3), Int(r, 4), Int(r, 5), Int(r, 6));
					if (Int(r, 1) == 0)
					{
						if (prg is FunctionInfo f) f.ResultType = type;
						return;
					}
					prg.Parameters.Add(new ParameterInfo { Name = Str(r, 2), DataType = type, IsOutput = Bool(r, 7) });
				});
		}

		static string ObjectTypeName(string type)
		{
			switch (type)
			{
				case "U": return "table";
				case "V": return "view";
				case "P": case "PC": return "procedure";
				case "TR": return "trigger";
				default: return "function";
			}
		}

		protected override void DoGetModifications()
		{
			var known = new Dictionary<int, Tuple<NamedObjectInfo, string>>();
			if (Structure != null)
			{
				foreach (var obj in Structure.Tables.Cast<NamedObjectInfo>().Concat(Structure.Views).Concat(Structure.StoredProcedures).Concat(Structure.Functions).Concat(Structure.Triggers))
				{
					int id = ParseObjectId(obj.ObjectId, out string stamp);
					if (id != 0) known[id] = Tuple.Create(obj, stamp);
				}
			}
			var seen = new HashSet<int>();
			int errors = Errors.Count;
			Query("SELECT o.object_id, s.name, o.name, RTRIM(o.type), o.modify_date FROM " + P + "sys.objects o JOIN " + P + "sys.schemas s ON s.schema_id = o.schema_id " +
				"WHERE o.is_ms_shipped = 0 AND o.type IN ('U','V','TR'," + ProcedureTypes + "," + FunctionTypes + ")",
				r =>
				{
					int id = Int(r, 0);
					seen.Add(id);
					var item = new DatabaseChangeItem { ObjectType = ObjectTypeName(Str(r, 3)), Schema = Str(r, 1), Name = Str(r, 2), ObjectId = id.ToString(CultureInfo.InvariantCulture) };
					if (!known.TryGetValue(id, out var old))
					{
						item.Action = DatabaseChangeAction.Added;
						ChangeSet.Items.Add(item);
					}
					else if (old.Item2 != r.GetDateTime(4).ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) || old.Item1.FullName != new NameWithSchema(item.Schema, item.Name))
					{
						item.Action = DatabaseChangeAction.Changed;
						ChangeSet.Items.Add(item);
					}
				});
			if (Errors.Count > errors)
			{
				// without the object list nothing can be compared: the caller reports the failure
				throw new Exception(Errors[Errors.Count - 1].Message);
			}
			foreach (var pair in known.Where(x => !seen.Contains(x.Key)))
			{
				var obj = pair.Value.Item1;
				ChangeSet.Items.Add(new DatabaseChangeItem
				{
					Action = DatabaseChangeAction.Removed,
					ObjectType = obj.ObjectType.ToString().ToLowerInvariant().Replace("storedprocedure", "procedure"),
					Schema = obj.Schema,
					Name = obj.Name,
					ObjectId = pair.Key.ToString(CultureInfo.InvariantCulture),
				});
			}
		}

		protected override void DoIncrementalAnalysis()
		{
			var removed = new HashSet<int>();
			_ids = new HashSet<int>();
			foreach (var item in ChangeSet.Items)
			{
				if (!Int32.TryParse(item.ObjectId, out int id)) continue;
				removed.Add(id);
				if (item.Action != DatabaseChangeAction.Removed) _ids.Add(id);
			}
			var loaded = new DatabaseInfo();
			Phase = DatabaseAnalysePhase.All;
			Load(loaded);
			Replace(Structure.Tables, loaded.Tables, removed);
			Replace(Structure.Views, loaded.Views, removed);
			Replace(Structure.StoredProcedures, loaded.StoredProcedures, removed);
			Replace(Structure.Functions, loaded.Functions, removed);
			Replace(Structure.Triggers, loaded.Triggers, removed);
		}

		void Replace<T>(List<T> mine, List<T> loaded, HashSet<int> removed) where T : NamedObjectInfo
		{
			foreach (var obj in loaded)
			{
				var old = mine.FirstOrDefault(x => x.FullName == obj.FullName);
				if (old != null) obj.GroupId = old.GroupId;
			}
			mine.RemoveAll(x => removed.Contains(ParseObjectId(x.ObjectId, out _)) || loaded.Any(y => y.FullName == x.FullName));
			foreach (var obj in loaded)
			{
				obj.OwnerDatabase = Structure;
				mine.Add(obj);
			}
		}
	}
}
