/*
 * Presents a SQLite database file as a project database connection. The constructor builds a
 * provider string for the file with full synchronous writes. Each operation opens its own
 * connection through that provider and disposes it when finished. RequestAnalysis loads the schema
 * on a thread-pool task and then replaces Structure. The Task-returning methods run their
 * synchronous Do counterparts on the thread pool.
 */
using System;
using System.Threading.Tasks;
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Sqlite;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Sql;
using TeldaVan.Core.Project;

namespace TeldaVan.Core
{
    public class SqliteLocalDatabase : DatabaseConnectionBase
    {
        private string _filename;
        private DbShell.Core.ConnectionProvider _provider;
        /// <summary>
        /// This starts empty, so Structure returns an empty DatabaseInfo rather than null until the
        /// first analysis finishes.
        /// </summary>
        private DatabaseInfo _db = new DatabaseInfo();

        public SqliteLocalDatabase(string filename)
        {
            _filename = filename;
            _provider = DbShell.Core.ConnectionProvider.FromString(GetProviderString(_filename));
        }

        public string FileName { get { return _filename; } }

        public static string GetProviderString(string filename)
        {
            return String.Format("sqlite://Synchronous=Full;Data Source={0}", filename);
        }

        public override string ProviderString { get { return _provider.ProviderString; } }

        void DoLoadStructure()
        {
            var analyser = DatabaseFactory.CreateAnalyser();
            using (var conn = _provider.Connect())
            {
                analyser.Connection = conn;
                analyser.FullAnalysis();
                _db = analyser.Structure;
            }
        }

        /// <summary>
        /// A null props is replaced by a new default instance, created separately for the output
        /// stream and for the dumper.
        /// </summary>
        public override ISqlDumper CreateDumper(System.IO.TextWriter tw, SqlFormatProperties props = null)
        {
            var os = new SqlOutputStream(DatabaseFactory.CreateDialect(), tw, props ?? new SqlFormatProperties());
            return DatabaseFactory.CreateDumper(os, props ?? new SqlFormatProperties());
        }

        public override DbConnection OpenConnection()
        {
            return _provider.Connect();
        }

        public override IDatabaseFactory DatabaseFactory { get { return SqliteDatabaseFactory.Instance; } }

        /// <summary>
        /// Every request runs a full analysis. Structure changes only when the returned task
        /// completes.
        /// </summary>
        public override Task RequestAnalysis(bool requireFull = false)
        {
            return Task.Run((Action)DoLoadStructure);
        }
        public override DatabaseInfo Structure { get { return _db; } }

        public Task RunDumperCommand(Action<ISqlDumper> proc)
        {
            return Task.Run(() => { DoRunDumperCommand(proc); });
        }
        /// <summary>
        /// The dumper writes to a connection that is disposed when proc returns, so proc must
        /// finish all of its work synchronously.
        /// </summary>
        public void DoRunDumperCommand(Action<ISqlDumper> proc)
        {
            using (var conn = OpenConnection())
            {
                var os = new ConnectionSqlOutputStream(conn, null, DatabaseFactory.CreateDialect());
                var dmp = DatabaseFactory.CreateDumper(os, new SqlFormatProperties());
                proc(dmp);
            }
        }

        /// <summary>
        /// The connection and the command are both disposed after the single scalar result is read.
        /// </summary>
        public object DoExecuteScalar(string sql)
        {
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }
        public Task<object> ExecuteScalar(string sql)
        {
            return Task.Run<object>(() => {
                return DoExecuteScalar(sql);
            });
        }

        /// <summary>
        /// Shows only the file name without its directory, or "(LocalDB)" when there is no file
        /// name.
        /// </summary>
        public override string ToString()
        {
            if (FileName != null)
                return System.IO.Path.GetFileName(FileName);
            else
                return "(LocalDB)";
        }
    }
}
