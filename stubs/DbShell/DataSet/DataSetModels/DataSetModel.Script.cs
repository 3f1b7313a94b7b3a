// Stand-in for DbShell's data duplicator script writer: writes the rows of a DataSetModel into a target database as T-SQL,
// remapping references through a key map (new identity values, looked-up rows, conditional inserts).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.DataSet.DataSetModels
{
	public partial class DataSetModel
	{
		const string MapTable = "#dsmap";
		Dictionary<NameWithSchema, NameWithSchema> _targetNames = new Dictionary<NameWithSchema, NameWithSchema>();

		/// <summary>
		/// Reads the keys, identity columns and single-column references of the target database (SQL Server) and applies them
		/// to the classes of the same table names; without a target the structure of the loaded rows is kept.
		/// </summary>
		internal void LoadTargetStructure(DbConnection conn)
		{
			const string sql = @"SELECT 'P', s.name, t.name, c.name, NULL, NULL FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
JOIN sys.tables t ON t.object_id = i.object_id JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE i.is_primary_key = 1
UNION ALL SELECT 'I', s.name, t.name, c.name, NULL, NULL FROM sys.identity_columns c
JOIN sys.tables t ON t.object_id = c.object_id JOIN sys.schemas s ON s.schema_id = t.schema_id
UNION ALL SELECT 'F', OBJECT_SCHEMA_NAME(fk.parent_object_id), OBJECT_NAME(fk.parent_object_id), COL_NAME(fkc.parent_object_id, fkc.parent_column_id),
OBJECT_SCHEMA_NAME(fk.referenced_object_id), OBJECT_NAME(fk.referenced_object_id) FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
WHERE (SELECT COUNT(*) FROM sys.foreign_key_columns x WHERE x.constraint_object_id = fk.object_id) = 1";
			var rows = new List<string[]>();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						rows.Add(Enumerable.Range(0, 6).Select(i => reader.IsDBNull(i) ? null : reader.GetString(i)).ToList().ToArray());
				}
			}
			foreach (var cls in Classes.Values)
			{
				if (cls.Structure == null)
					continue;
				bool Match(string schema, string name) => String.Equals(name, cls.TableName.Name, StringComparison.OrdinalIgnoreCase)
					&& (cls.TableName.Schema == null || String.Equals(schema, cls.TableName.Schema, StringComparison.OrdinalIgnoreCase));
				var mine = rows.Where(r => Match(r[1], r[2])).ToList();
				if (mine.Count == 0)
					continue;
				_targetNames[cls.TableName] = new NameWithSchema(mine[0][1], mine[0][2]);
				int ColIndex(string col) => cls.Structure.Columns.FindIndex(c => String.Equals(c.Name, col, StringComparison.OrdinalIgnoreCase));
				var pk = mine.Where(r => r[0] == "P").ToList();
				cls.SimplePkColIndex = pk.Count == 1 ? ColIndex(pk[0][3]) : -1;
				cls.IsIdentityKey = cls.SimplePkColIndex >= 0 && mine.Any(r => r[0] == "I" && ColIndex(r[3]) == cls.SimplePkColIndex);
				cls.References.Clear();
				foreach (var fk in mine.Where(r => r[0] == "F"))
				{
					int index = ColIndex(fk[3]);
					var refcls = Classes.Keys.FirstOrDefault(k => String.Equals(k.Name, fk[5], StringComparison.OrdinalIgnoreCase) && (k.Schema == null || String.Equals(k.Schema, fk[4], StringComparison.OrdinalIgnoreCase)));
					if (index >= 0)
						cls.References.Add(new DataSetReference { ColumnIndex = index, Column = fk[3], RefTable = refcls ?? new NameWithSchema(fk[4], fk[5]) });
				}
			}
		}

		NameWithSchema TargetName(DataSetClass cls)
		{
			NameWithSchema res;
			return _targetNames.TryGetValue(cls.TableName, out res) ? res : cls.TableName;
		}

		/// <summary>Classes with referenced classes first.</summary>
		List<DataSetClass> OrderClasses()
		{
			var res = new List<DataSetClass>();
			var visiting = new HashSet<DataSetClass>();
			void Visit(DataSetClass cls)
			{
				if (res.Contains(cls) || !visiting.Add(cls))
					return;
				foreach (var r in cls.References)
				{
					DataSetClass refcls;
					if (Classes.TryGetValue(r.RefTable, out refcls) && refcls != cls)
						Visit(refcls);
				}
				res.Add(cls);
			}
			foreach (var cls in Classes.Values.OrderBy(c => c.TableName))
				Visit(cls);
			return res;
		}

		/// <summary>Rows referencing rows of the same class come after them.</summary>
		List<DataSetInstance> OrderInstances(DataSetClass cls)
		{
			var selfRefs = cls.References.Where(r => r.RefTable == cls.TableName).ToList();
			if (selfRefs.Count == 0)
				return cls.AllInstances;
			var res = new List<DataSetInstance>();
			var done = new HashSet<DataSetInstance>();
			void Visit(DataSetInstance inst)
			{
				if (!done.Add(inst))
					return;
				foreach (var r in selfRefs)
				{
					var parent = cls.FindByKey(DataSetClass.KeyToString(inst.Values[r.ColumnIndex]));
					if (parent != null)
						Visit(parent);
				}
				res.Add(inst);
			}
			foreach (var inst in cls.AllInstances)
				Visit(inst);
			return res;
		}

		/// <summary>The value written for a column: a reference to a row of the set is looked up in the key map.</summary>
		string ValueSql(ISqlDumper dmp, DataSetClass cls, DataSetInstance inst, int index)
		{
			object value = inst.Values[index];
			var r = cls.References.FirstOrDefault(x => x.ColumnIndex == index);
			if (value == null || r == null)
				return Format(dmp, "%v", value);
			DataSetClass refcls;
			string key = DataSetClass.KeyToString(value);
			if (Classes.TryGetValue(r.RefTable, out refcls) && refcls.ContainsKey(key))
				return Format(dmp, "(^select ^top 1 newkey ^from %i ^where tbl = %v ^and oldkey = %v)", MapTable, refcls.TableName.ToString(), key);
			return KeepUndefinedReferences ? Format(dmp, "%v", value) : "NULL";
		}

		static string Format(ISqlDumper dmp, string format, params object[] args)
		{
			return Driver.Common.Sql.SqlDumper.Format(dmp.Factory, format, args);
		}

		void PutInsert(ISqlDumper dmp, DataSetClass cls, DataSetInstance inst)
		{
			var indexes = Enumerable.Range(0, cls.Structure.Columns.Count).Where(i => !(cls.IsIdentityKey && i == cls.SimplePkColIndex)).ToList();
			dmp.Put("^insert ^into %f (%,i) ^values (%,s);&n", TargetName(cls), indexes.Select(i => cls.Structure.Columns[i].Name).ToList(), indexes.Select(i => ValueSql(dmp, cls, inst, i)).ToList());
			if (cls.SimplePkColIndex < 0)
				return;
			if (cls.IsIdentityKey)
				dmp.Put("^insert ^into %i (tbl, oldkey, newkey) ^values (%v, %v, ^cast(SCOPE_IDENTITY() ^as ^nvarchar(400)));&n", MapTable, cls.TableName.ToString(), inst.KeyString);
			else
				dmp.Put("^insert ^into %i (tbl, oldkey, newkey) ^values (%v, %v, ^cast(%s ^as ^nvarchar(400)));&n", MapTable, cls.TableName.ToString(), inst.KeyString, ValueSql(dmp, cls, inst, cls.SimplePkColIndex));
		}

		string LookupCondition(ISqlDumper dmp, DataSetClass cls, DataSetInstance inst)
		{
			int index = cls.Structure.Columns.FindIndex(c => String.Equals(c.Name, cls.LookupColumn, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				throw new Exception($"DBSH-00000 Lookup column {cls.LookupColumn} not found in {cls.TableName}");
			object value = inst.Values[index];
			return value == null ? Format(dmp, "%i ^is ^null", cls.LookupColumn) : Format(dmp, "%i = %s", cls.LookupColumn, ValueSql(dmp, cls, inst, index));
		}

		void PutLookup(ISqlDumper dmp, DataSetClass cls, DataSetInstance inst)
		{
			dmp.Put("^insert ^into %i (tbl, oldkey, newkey) ^select ^top 1 %v, %v, ^cast(%i ^as ^nvarchar(400)) ^from %f ^where %s;&n",
				MapTable, cls.TableName.ToString(), inst.KeyString, cls.Structure.Columns[cls.SimplePkColIndex].Name, TargetName(cls), LookupCondition(dmp, cls, inst));
		}

		/// <summary>
		/// Writes the whole data set: a temporary key map, then per table (referenced first) each row as its own command:
		/// an INSERT (Copy), a key lookup (Lookup) or an INSERT when no row with the lookup value exists (ConditionalInsert).
		/// </summary>
		internal void WriteScript(ISqlDumper dmp)
		{
			dmp.Put("^if OBJECT_ID('tempdb..%s') ^is ^not ^null ^drop ^table %i;&n", MapTable, MapTable);
			dmp.PutCmd("^create ^table %i (tbl ^nvarchar(300), oldkey ^nvarchar(400), newkey ^nvarchar(400))", MapTable);
			foreach (var cls in OrderClasses())
			{
				if (cls.Structure == null || cls.AllInstances.Count == 0)
					continue;
				bool hasLookup = !String.IsNullOrEmpty(cls.LookupColumn);
				if (cls.Mode == DataSetClassMode.Lookup && (!hasLookup || cls.SimplePkColIndex < 0))
					continue;
				foreach (var inst in OrderInstances(cls))
				{
					if (cls.Mode == DataSetClassMode.Copy || !hasLookup)
					{
						PutInsert(dmp, cls, inst);
					}
					else if (cls.Mode == DataSetClassMode.Lookup)
					{
						PutLookup(dmp, cls, inst);
					}
					else
					{
						dmp.Put("^if ^not ^exists (^select * ^from %f ^where %s)&n^begin&n&>", TargetName(cls), LookupCondition(dmp, cls, inst));
						PutInsert(dmp, cls, inst);
						dmp.Put("&<^end");
						if (cls.SimplePkColIndex >= 0)
						{
							dmp.Put("&n^else&n^begin&n&>");
							PutLookup(dmp, cls, inst);
							dmp.Put("&<^end");
						}
					}
					dmp.EndCommand();
				}
			}
			dmp.PutCmd("^drop ^table %i", MapTable);
		}
	}
}
