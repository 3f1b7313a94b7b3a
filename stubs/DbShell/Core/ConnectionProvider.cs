// Stand-in for DbShell's ConnectionProvider: a provider string ("sqlserver://...", "sqlite://...") resolved to its engine's factory and an open connection.
using System;
using System.Data.Common;
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Sqlite;
using DbShell.Driver.SqlServer;

namespace DbShell.Core
{
	public class ConnectionProvider
	{
		static readonly IDatabaseFactory[] Factories = { SqlServerDatabaseFactory.Instance, SqliteDatabaseFactory.Instance };

		string _providerName;
		string _connectionString;

		public ConnectionProvider(string providerName, string connectionString)
		{
			_providerName = providerName;
			_connectionString = connectionString;
			Factory = Factories.FirstOrDefault(f => f.Identifiers.Contains(providerName, StringComparer.OrdinalIgnoreCase));
			if (Factory == null)
				throw new Exception("DBSH-00000 Unknown database provider: " + providerName);
		}

		/// <summary>Parses "provider://connection string".</summary>
		public static ConnectionProvider FromString(string providerString)
		{
			if (String.IsNullOrEmpty(providerString))
				throw new Exception("DBSH-00000 Connection is not defined");
			int pos = providerString.IndexOf("://", StringComparison.Ordinal);
			if (pos < 0)
				throw new Exception("DBSH-00000 Invalid connection, expected provider://connection_string: " + providerString);
			return new ConnectionProvider(providerString.Substring(0, pos), providerString.Substring(pos + 3));
		}

		/// <summary>The given connection (variables replaced), or the context's default connection.</summary>
		internal static ConnectionProvider Resolve(IShellContext context, string connection)
		{
			string conn = connection != null ? context.Replace(connection) : context.GetDefaultConnection();
			return FromString(conn);
		}

		public string ProviderString
		{
			get { return _providerName + "://" + _connectionString; }
		}

		internal IDatabaseFactory Factory { get; private set; }

		/// <summary>A new open connection; the caller disposes it.</summary>
		public DbConnection Connect()
		{
			var conn = Factory.CreateConnection(_connectionString);
			conn.Open();
			return conn;
		}
	}
}
