// Stand-in for DbShell's DataSetModel: a set of related rows of several tables, grown by loading marked keys and references from a database.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.DataSet.DataSetModels
{
	public partial class DataSetModel
	{
		DatabaseInfo _structure;
		IDatabaseFactory _factory;
		volatile bool _stopped;
		HashSet<LoadReferencesDefinition> _loadedReferences = new HashSet<LoadReferencesDefinition>();
		HashSet<LoadReferencesDefinition> _markedReferences = new HashSet<LoadReferencesDefinition>();
		const int ChunkSize = 500;

		public Dictionary<NameWithSchema, DataSetClass> Classes { get; } = new Dictionary<NameWithSchema, DataSetClass>();

		/// <summary>References to rows outside the data set keep their values (else they are written as NULL).</summary>
		internal bool KeepUndefinedReferences { get; set; }

		/// <summary>structure: the database the rows are loaded from (tables, keys, references); factory: its SQL dialect.</summary>
		public DataSetModel(DatabaseInfo structure, IDatabaseFactory factory)
		{
			_structure = structure;
			_factory = factory;
		}

		/// <summary>The class of a table, created when missing (its structure from the given one or the database structure).</summary>
		internal DataSetClass GetClass(NameWithSchema table, TableInfo structure = null)
		{
			DataSetClass res;
			if (!Classes.TryGetValue(table, out res))
			{
				res = new DataSetClass(this, table, structure ?? _structure?.FindTable(table));
				Classes[table] = res;
			}
			else if (structure != null && res.Structure == null)
			{
				res.SetStructure(structure);
			}
			return res;
		}

		/// <summary>Makes sure every table referenced by a class has its class, so its missing keys are listed.</summary>
		void EnsureReferencedClasses()
		{
			foreach (var r in Classes.Values.ToList().SelectMany(c => c.References))
				GetClass(r.RefTable);
		}

		/// <summary>Marks the row of the table with the given primary key value to be loaded.</summary>
		public void AddRowsByPk(NameWithSchema table, string pkValue)
		{
			if (pkValue == null)
				return;
			GetClass(table).MarkedKeys.Add(pkValue);
		}

		public DataSetModel CloneData()
		{
			var res = new DataSetModel(_structure, _factory) { KeepUndefinedReferences = KeepUndefinedReferences };
			foreach (var pair in Classes)
				res.Classes[pair.Key] = pair.Value.Clone(res);
			res._loadedReferences.UnionWith(_loadedReferences);
			res._markedReferences.UnionWith(_markedReferences);
			return res;
		}

		/// <summary>References from tables of the database to loaded rows, not followed yet.</summary>
		public IEnumerable<LoadReferencesDefinition> GetAvailableReferences()
		{
			if (_structure == null)
				yield break;
			foreach (var table in _structure.Tables)
			{
				foreach (var fk in table.ForeignKeys.Where(f => f.Columns.Count == 1 && f.RefTableFullName != null))
				{
					DataSetClass refcls;
					if (!Classes.TryGetValue(fk.RefTableFullName, out refcls) || refcls.AllInstances.Count == 0 || refcls.SimplePkColIndex < 0)
						continue;
					var def = new LoadReferencesDefinition { Table = table.FullName, Column = fk.Columns[0].RefColumnName, RefTable = fk.RefTableFullName };
					if (!_loadedReferences.Contains(def))
						yield return def;
				}
			}
		}

		public void LoadMissing(NameWithSchema table)
		{
			DataSetClass cls;
			if (Classes.TryGetValue(table, out cls))
				cls.MarkedKeys.UnionWith(cls.GetMissingKeys());
		}

		public void LoadAllMissing()
		{
			foreach (var cls in Classes.Values.ToList())
				cls.MarkedKeys.UnionWith(cls.GetMissingKeys());
		}

		public void LoadReference(LoadReferencesDefinition def)
		{
			_markedReferences.Add(def);
		}

		/// <summary>Stops a running LoadMarkedData after its current query.</summary>
		public void StopLoading()
		{
			_stopped = true;
		}

		ISqlDumper CreateDumper(StringWriter sw)
		{
			var factory = _factory ?? Driver.SqlServer.SqlServerDatabaseFactory.Instance;
			return factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, null), new SqlFormatProperties());
		}

		/// <summary>SELECT * FROM table WHERE column IN (values); the rows are added to the class (already loaded keys skipped).</summary>
		void LoadRows(DbConnection conn, DataSetClass cls, string column, List<string> values)
		{
			for (int i = 0; i < values.Count && !_stopped; i += ChunkSize)
			{
				var sw = new StringWriter();
				CreateDumper(sw).Put("^select * ^from %f ^where %i ^in (%,v)", cls.TableName, column, values.Skip(i).Take(ChunkSize).ToList());
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = sw.ToString();
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							var row = new object[reader.FieldCount];
							reader.GetValues(row);
							for (int j = 0; j < row.Length; j++)
							{
								if (row[j] is DBNull)
									row[j] = null;
							}
							cls.AddRow(row);
						}
					}
				}
			}
		}

		/// <summary>Loads the marked keys and references (the keys first), then clears the marks.</summary>
		public void LoadMarkedData(DbConnection conn)
		{
			_stopped = false;
			foreach (var cls in Classes.Values.ToList())
			{
				if (_stopped)
					return;
				if (cls.MarkedKeys.Count == 0 || cls.Structure == null || cls.SimplePkColIndex < 0)
					continue;
				var keys = cls.MarkedKeys.Where(k => !cls.ContainsKey(k)).ToList();
				cls.MarkedKeys.Clear();
				LoadRows(conn, cls, cls.Structure.Columns[cls.SimplePkColIndex].Name, keys);
			}
			foreach (var def in _markedReferences.ToList())
			{
				if (_stopped)
					return;
				_markedReferences.Remove(def);
				DataSetClass refcls;
				if (!Classes.TryGetValue(def.RefTable, out refcls))
					continue;
				var cls = GetClass(def.Table);
				if (cls.Structure == null)
					continue;
				LoadRows(conn, cls, def.Column, refcls.AllInstances.Select(x => x.KeyString).Where(x => x != null).ToList());
				_loadedReferences.Add(def);
			}
			EnsureReferencedClasses();
		}
	}
}
