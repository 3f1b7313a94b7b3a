/*
 * Represents a SQLite database file as a project database connection. The constructor turns the
 * file name into a provider string, and every operation opens a new connection through that
 * provider and disposes it when the operation is done. RequestAnalysis reads the file's structure
 * on a worker thread and replaces the cached DatabaseInfo that Structure returns. Until an
 * analysis finishes, Structure returns an empty DatabaseInfo. RunDumperCommand and ExecuteScalar
 * wrap their synchronous Do counterparts in Task.Run.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using System.IO;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Sqlite
{
    public class SqliteLocalDatabase : TeldaVan.Core.Project.DatabaseConnectionBase
    {
        string _filename;
        DbShell.Core.ConnectionProvider _provider;

        public SqliteLocalDatabase(string filename)
        {
            _filename = filename;
            _provider = DbShell.Core.ConnectionProvider.FromString(GetProviderString(_filename));
        }

        public string FileName
        {
            get
            {
                return _filename;
            }
        }

        public static string GetProviderString(string filename)
        {
            return "sqlite://Synchronous=Full;Data Source=" + filename;
        }

        public override String ProviderString
        {
            get { return _provider.ProviderString; }
        }

        /// <summary>
        /// Starts empty and is replaced as a whole by each finished analysis, never merged.
        /// </summary>
        DatabaseInfo _db = new DatabaseInfo();

        void DoLoadStructure()
        {
            var analyser = DatabaseFactory.CreateAnalyser();

            using (DbConnection conn = _provider.Connect())
            {
                analyser.Connection = conn;
                analyser.FullAnalysis();
                _db = analyser.Structure;
            }
        }

        public override ISqlDumper CreateDumper(TextWriter tw, DbShell.Driver.Common.AbstractDb.SqlFormatProperties props = null)
        {
            var stream = new SqlOutputStream(DatabaseFactory.CreateDialect(), tw, props ?? new SqlFormatProperties());
            // When props is null, the ?? is evaluated twice, so the output stream and the dumper
            // each get their own default SqlFormatProperties instance.
            return DatabaseFactory.CreateDumper(stream, props ?? new SqlFormatProperties());
        }

        public override DbConnection OpenConnection()
        {
            return _provider.Connect();
        }

        public override IDatabaseFactory DatabaseFactory
        {
            get { return SqliteDatabaseFactory.Instance; }
        }

        /// <summary>
        /// requireFull is not read, so every request runs a full analysis.
        /// </summary>
        public override Task RequestAnalysis(bool requireFull = false)
        {
            return Task.Run(() => DoLoadStructure());
        }

        public override DatabaseInfo Structure
        {
            get { return _db; }
        }

        public Task RunDumperCommand(Action<ISqlDumper> proc)
        {
            return Task.Run(() => { DoRunDumperCommand(proc); });
        }

        public void DoRunDumperCommand(Action<ISqlDumper> proc)
        {
            using (var conn = OpenConnection())
            {
                var target = new ConnectionSqlOutputStream(conn, null, DatabaseFactory.CreateDialect());
                var dumper = DatabaseFactory.CreateDumper(target, new SqlFormatProperties());

                // proc runs while the connection is open, and the dumper writes to it through the
                // stream; the connection is disposed when proc returns, so proc must not keep the
                // dumper for later use.
                proc(dumper);
            }
        }

        public object DoExecuteScalar(string sql)
        {
            using (var conn = OpenConnection())
            {
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Gives the first column of the first row; the command and the connection are
                    // disposed before the caller receives the value.
                    return cmd.ExecuteScalar();
                }
            }
        }

        public Task<object> ExecuteScalar(string sql)
        {
            return Task.Run(() => DoExecuteScalar(sql));
        }
    }
}
