// Stand-in for DbShell's IDatabaseFactory: creates the dialect, dumpers, connections and helper services of one database engine.
using System.Collections.Generic;
using System.Data.Common;
using DbShell.Driver.Common.Statistics;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.AbstractDb
{
	public interface IDatabaseFactory
	{
		/// <summary>Provider names used in connection strings ("sqlserver://...").</summary>
		string[] Identifiers { get; }
		SqlDialectCaps DialectCaps { get; }
		SqlDumperCaps DumperCaps { get; }
		ISqlDialect CreateDialect();
		ISqlDumper CreateDumper(ISqlOutputStream stream, SqlFormatProperties props);
		IDatabaseServerInterface CreateDatabaseServerInterface();
		IStatisticsProvider CreateStatisticsProvider();
		DatabaseAnalyser CreateAnalyser();
		IBulkInserter CreateBulkInserter();
		IDialectDataAdapter CreateDataAdapter();
		ISqlParsingService CreateParsingService();
		/// <summary>A new, closed connection of the engine's ADO.NET provider.</summary>
		DbConnection CreateConnection(string connectionString);
	}

	/// <summary>Server-level queries on an open connection.</summary>
	public interface IDatabaseServerInterface
	{
		DbConnection Connection { get; set; }
		DatabaseServerVersion GetVersion();
		List<string> GetDatabaseList();
	}

	public interface IStatisticsProvider
	{
		TableSizes GetTableSizes(DbConnection conn, LinkedDatabaseInfo linkedInfo);
	}

	public class SqlDialectCaps
	{
		/// <summary>Name of the implicit row identifier column, null when the dialect has none.</summary>
		public string RowId;
	}

	/// <summary>What a dialect's dumper can change in place; an alter plan rewrites the rest (e.g. recreates the table).</summary>
	public class SqlDumperCaps
	{
		public bool AddColumn = true;
		public bool DropColumn = true;
		public bool ChangeColumn = true;
		public bool RenameColumn = true;
		public bool RenameTable = true;
		public bool ChangeTableSchema = true;
		public bool AddConstraint = true;
		public bool DropConstraint = true;
		public bool RenameConstraint = true;
		public bool AddIndex = true;
		public bool DropIndex = true;
		public bool RenameIndex = true;
		public bool RenameSqlObject = true;
		public bool ChangeSqlObjectSchema = true;
		public bool AllowIdentityInsert = true;
	}
}
