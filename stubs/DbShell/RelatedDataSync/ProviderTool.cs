// Stand-in for DbShell's provider lookup of its sync and data-set commands: the database factory and an open connection for a provider string.
using System;
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.SqlServer;

namespace DbShell.RelatedDataSync
{
	internal static class ProviderTool
	{
		/// <summary>The engine of the provider string; SQL Server when none is given.</summary>
		public static IDatabaseFactory GetFactory(string provider)
		{
			if (String.IsNullOrEmpty(provider))
				return SqlServerDatabaseFactory.Instance;
			return DbShell.Core.ConnectionProvider.FromString(provider).Factory;
		}

		public static DbConnection Connect(string provider)
		{
			if (String.IsNullOrEmpty(provider))
				throw new Exception("DBSH-00000 No connection is defined");
			return DbShell.Core.ConnectionProvider.FromString(provider).Connect();
		}
	}
}
