// Stand-in for DbShell's related-data-sync SQL model: compiles a SyncModel into per-target row sets and the T-SQL that merges them into the targets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.RelatedDataSync.SqlModel
{
	public class DataSyncSqlModel
	{
		internal const string NoQuotePrefix = "(@NOQUOTE)";
		string _providerString;
		bool _compileOnly;

		internal SyncModel Sync { get; private set; }
		internal IShellContext Context { get; private set; }
		internal IDatabaseFactory Factory { get; private set; }
		internal List<SourceEntitySqlModel> SourceEntities = new List<SourceEntitySqlModel>();
		internal List<string> AllSourceAliases = new List<string>();

		/// <summary>The targets in the order they are filled (referenced targets first).</summary>
		public List<TargetEntitySqlModel> Entities { get; } = new List<TargetEntitySqlModel>();

		/// <summary>
		/// compileOnly: the model only describes the sync (joins, grouping, required columns); sources that are not reachable by SQL
		/// are not read. providerString: the connection the sync runs on (null = SQL Server syntax, no connection).
		/// </summary>
		public DataSyncSqlModel(SyncModel sync, IShellContext context, bool compileOnly, string providerString)
		{
			Sync = sync;
			Context = context;
			_compileOnly = compileOnly;
			_providerString = providerString;
			Factory = ProviderTool.GetFactory(providerString);
			for (int i = 0; i < sync.Sources.Count; i++)
				SourceEntities.Add(CreateSourceEntity(sync.Sources[i], i + 1, compileOnly));
			AllSourceAliases = SourceEntities.SelectMany(s => s.Columns.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			int index = 0;
			foreach (var target in OrderTargets())
				Entities.Add(new TargetEntitySqlModel(this, target, ++index));
		}

		internal bool IsSqlite
		{
			get { return Factory.Identifiers.Contains("sqlite"); }
		}

		internal string NowSql
		{
			get { return IsSqlite ? "datetime('now')" : "@syncNow"; }
		}

		internal string CurrentDateSql
		{
			get { return IsSqlite ? "datetime('now')" : "GETDATE()"; }
		}

		internal string RowsVariable
		{
			get { return IsSqlite ? "changes()" : "@syncRows"; }
		}

		internal string Format(string format, params object[] args)
		{
			return SqlDumper.Format(Factory, format, args);
		}

		internal string GetSpecialValueSql(TargetColumnSpecialValue value)
		{
			switch (value)
			{
				case TargetColumnSpecialValue.CurrentDateTime:
					return CurrentDateSql;
				case TargetColumnSpecialValue.CurrentUtcDateTime:
					return IsSqlite ? "datetime('now')" : "GETUTCDATE()";
				case TargetColumnSpecialValue.ImportDateTime:
					return NowSql;
				case TargetColumnSpecialValue.NewGuid:
					return IsSqlite ? "lower(hex(randomblob(16)))" : "NEWID()";
			}
			return "NULL";
		}

		/// <summary>A reference names a target by alias, else by its table name (plain, schema.name or [schema].[name]).</summary>
		internal bool MatchesTarget(Target target, string name)
		{
			if (String.IsNullOrEmpty(name))
				return false;
			if (name == target.UniqueName || name == target.OriginalUniqueName)
				return true;
			if (target.Alias != null)
				return false;
			var parsed = NameWithSchema.Parse(name);
			if (parsed == null || !String.Equals(parsed.Name, target.TableName, StringComparison.OrdinalIgnoreCase))
				return false;
			var original = target.OriginalUniqueName != null ? NameWithSchema.Parse(target.OriginalUniqueName) : target.FullName;
			return parsed.Schema == null || String.Equals(parsed.Schema, original?.Schema, StringComparison.OrdinalIgnoreCase);
		}

		internal Target FindTarget(string name)
		{
			return Sync.Targets.FirstOrDefault(t => MatchesTarget(t, name));
		}

		/// <summary>Referenced targets before the targets referencing them (cycles keep the given order).</summary>
		List<Target> OrderTargets()
		{
			var res = new List<Target>();
			var visiting = new HashSet<Target>();
			void Visit(Target t)
			{
				if (res.Contains(t) || !visiting.Add(t))
					return;
				foreach (var r in Sync.TargetReferences.Where(r => MatchesTarget(t, r.Source)))
				{
					var rt = FindTarget(r.Target);
					if (rt != null && rt != t)
						Visit(rt);
				}
				res.Add(t);
			}
			foreach (var t in Sync.Targets)
				Visit(t);
			return res;
		}

		/// <summary>Writes schema.name; a schema starting with (@NOQUOTE) is a template written as it is.</summary>
		internal void PutName(ISqlDumper dmp, string schema, string name, LinkedDatabaseInfo linked)
		{
			DmlfSource.PutLinkedPrefix(dmp, linked);
			if (IsTemplate(schema))
				dmp.Put("%s.", schema.Substring(NoQuotePrefix.Length));
			else if (!String.IsNullOrEmpty(schema) && !IsSqlite)
				dmp.Put("%i.", schema);
			else if (linked != null && linked.IsLinkedServer)
				dmp.Put(".");
			dmp.Put("%i", name);
		}

		internal void PutTargetName(ISqlDumper dmp, Target target)
		{
			PutName(dmp, target.TableSchema, target.TableName, GetTargetLinkedInfo(target));
		}

		static bool IsTemplate(string schema)
		{
			return schema != null && schema.StartsWith(NoQuotePrefix);
		}

		/// <summary>
		/// False when an object of the given connection can't be read by SQL on the sync's connection (another server);
		/// else linked tells how it is named there: unchanged in the same database, else with its database, e.g. [db2].[dbo].[t].
		/// </summary>
		bool IsReachable(string connection, ref LinkedDatabaseInfo linked)
		{
			if (connection == null || connection == _providerString)
				return true;
			if (_providerString == null || IsSqlite)
				return false;
			var own = new NormalizedDatabaseConnectionInfo(new DatabaseConnectionInfoHolder { ConnectionString = _providerString });
			var other = new NormalizedDatabaseConnectionInfo(new DatabaseConnectionInfoHolder { ConnectionString = connection });
			if (own.ServerConnectionString != other.ServerConnectionString)
				return false;
			if ((linked == null || !linked.IsLinkedServer) && !String.Equals(own.DatabaseName, other.DatabaseName, StringComparison.OrdinalIgnoreCase))
				linked = new LinkedDatabaseInfo { ExplicitDatabaseName = other.DatabaseName };
			return true;
		}

		/// <summary>A template schema stands for the whole prefix (database included), so it takes no linked info.</summary>
		LinkedDatabaseInfo GetTargetLinkedInfo(Target target)
		{
			if (IsTemplate(target.TableSchema))
				return null;
			var linked = target.LinkedInfo;
			IsReachable(target.Connection, ref linked);
			return linked;
		}

		string NameToString(string schema, string name, LinkedDatabaseInfo linked)
		{
			var sw = new StringWriter();
			PutName(Factory.CreateDumper(new SqlOutputStream(Factory.CreateDialect(), sw, null), new SqlFormatProperties()), schema, name, linked);
			return sw.ToString();
		}

		/// <summary>The table of a target as a join source; template schemas are written through a subquery.</summary>
		internal DmlfSource CreateTargetSource(Target target, string alias)
		{
			var res = new DmlfSource { TableOrView = target.FullName, LinkedInfo = GetTargetLinkedInfo(target), Alias = alias };
			if (IsTemplate(target.TableSchema))
				res.SubQueryString = "SELECT * FROM " + NameToString(target.TableSchema, target.TableName, null);
			return res;
		}

		SourceEntitySqlModel CreateSourceEntity(Source src, int index, bool compileOnly)
		{
			var res = new SourceEntitySqlModel { Dbsh = src, SqlAlias = "src_" + index };
			var columns = src.Columns.Select(c => new { c.Name, Alias = c.AliasOrName }).ToList();
			TableInfo format = null;
			if (columns.Count == 0 && src.DataSource != null && !compileOnly)
			{
				try
				{
					format = src.DataSource.GetRowFormat(Context);
				}
				catch (Exception)
				{
					format = null;
				}
				if (format != null)
					columns = format.Columns.Select(c => new { c.Name, Alias = c.Name }).ToList();
			}
			foreach (var c in columns)
			{
				if (!String.IsNullOrEmpty(c.Name) && !res.Columns.ContainsKey(c.Alias))
					res.Columns[c.Alias] = c.Name;
			}

			// a table or view of the sync's server is read in place
			var dbobj = src.DataSource as DbShell.Core.TabularDatabaseObject;
			var objName = src.DataSource is DbShell.Core.Table t ? new NameWithSchema(t.Schema, t.Name) : src.DataSource is DbShell.Core.View v ? new NameWithSchema(v.Schema, v.Name) : null;
			var linked = dbobj?.LinkedInfo;
			string schema = Sync.SourceSchemaTemplate;
			if (src.TableName != null)
			{
				res.TableName = new NameWithSchema(src.TableSchema, src.TableName).ToString();
				res.Source = new DmlfSource { TableOrView = new NameWithSchema(schema ?? src.TableSchema, src.TableName), LinkedInfo = src.LinkedInfo };
			}
			else if (src.Query != null)
			{
				res.TableName = src.Alias ?? "query";
				res.Source = new DmlfSource { SubQueryString = Context != null ? Context.Replace(src.Query) : src.Query };
			}
			else if (objName != null && IsReachable(dbobj.Connection, ref linked))
			{
				res.TableName = objName.ToString();
				res.Source = new DmlfSource { TableOrView = new NameWithSchema(schema ?? objName.Schema, objName.Name), LinkedInfo = IsTemplate(schema) ? null : linked };
			}
			else
			{
				res.TableName = src.Alias ?? "data";
				res.Source = new DmlfSource { SubQueryString = _compileOnly || src.DataSource == null ? GetEmptyQuery(res.Columns.Values) : GetDataQuery(src.DataSource) };
			}
			if (IsTemplate(res.Source.TableOrView?.Schema))
				res.Source.SubQueryString = "SELECT * FROM " + NameToString(res.Source.TableOrView.Schema, res.Source.TableOrView.Name, res.Source.LinkedInfo);
			if (src.Materialize && !IsSqlite)
			{
				res.MaterializedTable = "#mat_" + index;
				var sw = new StringWriter();
				var dmp = Factory.CreateDumper(new SqlOutputStream(Factory.CreateDialect(), sw, null), new SqlFormatProperties());
				dmp.Put("^select * ^into %i ^from ", res.MaterializedTable);
				new DmlfSource { TableOrView = res.Source.TableOrView, LinkedInfo = res.Source.LinkedInfo, SubQueryString = res.Source.SubQueryString, Alias = "mat" }.GenSql(dmp);
				res.MaterializeSql = sw.ToString();
				res.Source = new DmlfSource { TableOrView = new NameWithSchema(res.MaterializedTable) };
			}
			return res;
		}

		string GetEmptyQuery(IEnumerable<string> columns)
		{
			var cols = columns.ToList();
			if (cols.Count == 0)
				return "SELECT NULL AS " + Format("%i", "__empty") + " WHERE 1=0";
			return "SELECT " + String.Join(", ", cols.Select(c => Format("NULL ^as %i", c))) + " WHERE 1=0";
		}

		/// <summary>The rows of a data source embedded in SQL: SELECT ... UNION ALL SELECT ... of quoted literals.</summary>
		string GetDataQuery(ITabularDataSource source)
		{
			var parts = new List<string>();
			List<string> names = null;
			using (var reader = source.CreateReader(Context))
			{
				names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
				while (reader.Read())
				{
					var values = new List<string>();
					for (int i = 0; i < reader.FieldCount; i++)
					{
						object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
						values.Add(parts.Count == 0 ? Format("%v ^as %i", value, names[i]) : Format("%v", value));
					}
					parts.Add("SELECT " + String.Join(", ", values));
				}
			}
			if (parts.Count == 0)
				return GetEmptyQuery(names);
			return String.Join("\nUNION ALL ", parts);
		}

		internal void PutOperationStart(ISqlDumper dmp)
		{
			if (Sync.LogHandlers.Count > 0 && !IsSqlite)
				dmp.Put("^set @syncOpStart = GETDATE();&n");
		}

		internal void PutLog(ISqlDumper dmp, string operation, TargetEntitySqlModel entity)
		{
			if (Sync.LogHandlers.Count == 0)
				return;
			if (!IsSqlite)
				dmp.Put("^set @syncRows = @@ROWCOUNT;&n");
			foreach (var log in Sync.LogHandlers)
				log.PutLog(this, dmp, operation, entity);
		}

		/// <summary>
		/// Writes the sync: variables, materialized sources, then per target (referenced first) its row set, updates and inserts,
		/// then the deletions in reverse order, and drops the temporary tables. No command end is written (one batch).
		/// </summary>
		internal void GenerateSql(ISqlDumper dmp)
		{
			if (!IsSqlite)
				dmp.Put("^declare @syncNow ^datetime = GETDATE();&n^declare @syncRows ^int;&n^declare @syncOpStart ^datetime = GETDATE();&n");
			foreach (var src in SourceEntities.Where(s => s.MaterializeSql != null))
			{
				dmp.WriteRaw(src.MaterializeSql);
				dmp.Put(";&n");
			}
			foreach (var entity in Entities)
			{
				dmp.Put("&n-- %s&n", entity.Dbsh.DisplayName.Replace("\n", " "));
				entity.PutFillRows(dmp);
				if (!entity.HasKey)
				{
					dmp.Put("-- no key columns, target is not synchronized&n");
					continue;
				}
				(entity.Dbsh.LifetimeHandler ?? new LifetimeHandlerBase()).PutInsertUpdate(entity, dmp);
			}
			foreach (var entity in Enumerable.Reverse(Entities))
			{
				if (entity.HasKey)
					(entity.Dbsh.LifetimeHandler ?? new LifetimeHandlerBase()).PutDelete(entity, dmp);
			}
			foreach (var entity in Entities)
				entity.PutDropRows(dmp);
			foreach (var src in SourceEntities.Where(s => s.MaterializedTable != null))
				dmp.Put("^drop ^table %i;&n", src.MaterializedTable);
		}
	}
}
