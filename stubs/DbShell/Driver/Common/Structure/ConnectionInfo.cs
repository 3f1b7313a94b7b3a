// Stand-in for DbShell's connection descriptors: linked-server/explicit database info and a normalized (comparable) connection description.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace DbShell.Driver.Common.Structure
{
	/// <summary>Where objects live relative to the connection: on a linked server ([server].[db].[schema]) or in another database ([db].[schema]).</summary>
	public class LinkedDatabaseInfo : IEquatable<LinkedDatabaseInfo>
	{
		public LinkedDatabaseInfo()
		{
		}

		public LinkedDatabaseInfo(string linkedServerName, string linkedDatabaseName)
		{
			LinkedServerName = String.IsNullOrEmpty(linkedServerName) ? null : linkedServerName;
			LinkedDatabaseName = String.IsNullOrEmpty(linkedDatabaseName) ? null : linkedDatabaseName;
		}

		public string LinkedServerName { get; set; }
		public string LinkedDatabaseName { get; set; }
		public string ExplicitDatabaseName { get; set; }
		public bool IsLinkedServer => !String.IsNullOrEmpty(LinkedServerName);
		public bool IsExplicitDatabase => !String.IsNullOrEmpty(ExplicitDatabaseName);

		public bool Equals(LinkedDatabaseInfo other)
		{
			return other != null && LinkedServerName == other.LinkedServerName && LinkedDatabaseName == other.LinkedDatabaseName && ExplicitDatabaseName == other.ExplicitDatabaseName;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as LinkedDatabaseInfo);
		}

		public override int GetHashCode()
		{
			return (LinkedServerName ?? "").GetHashCode() ^ (LinkedDatabaseName ?? "").GetHashCode() ^ (ExplicitDatabaseName ?? "").GetHashCode();
		}
	}

	public class DatabaseConnectionInfoHolder
	{
		/// <summary>"provider://connection string", e.g. "sqlserver://Data Source=.;Initial Catalog=db".</summary>
		public string ConnectionString { get; set; }
		public LinkedDatabaseInfo LinkedInfo { get; set; }
	}

	/// <summary>A connection split into its server part and the database it addresses, so two connections can be compared.</summary>
	public class NormalizedDatabaseConnectionInfo : IEquatable<NormalizedDatabaseConnectionInfo>
	{
		static readonly string[] DatabaseKeys = { "initial catalog", "database" };

		public NormalizedDatabaseConnectionInfo(DatabaseConnectionInfoHolder holder)
		{
			string cs = holder?.ConnectionString ?? "";
			string provider = "";
			int p = cs.IndexOf("://", StringComparison.Ordinal);
			if (p >= 0)
			{
				provider = cs.Substring(0, p + 3);
				cs = cs.Substring(p + 3);
			}
			var builder = new DbConnectionStringBuilder();
			try
			{
				builder.ConnectionString = cs;
			}
			catch (ArgumentException)
			{
				builder.Clear();
			}
			foreach (var key in builder.Keys.Cast<string>().ToList())
			{
				if (DatabaseKeys.Contains(key.ToLowerInvariant()))
				{
					DatabaseName = builder[key]?.ToString();
					builder.Remove(key);
				}
			}
			var parts = builder.Keys.Cast<string>().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => x.ToLowerInvariant() + "=" + builder[x]);
			ServerConnectionString = provider + String.Join(";", parts);
			if (holder?.LinkedInfo != null && holder.LinkedInfo.IsLinkedServer) LinkedInfo = holder.LinkedInfo;
			else if (holder?.LinkedInfo != null && holder.LinkedInfo.IsExplicitDatabase) DatabaseName = holder.LinkedInfo.ExplicitDatabaseName;
		}

		/// <summary>Provider and server settings without the database.</summary>
		public string ServerConnectionString { get; private set; }
		public string DatabaseName { get; private set; }
		public LinkedDatabaseInfo LinkedInfo { get; private set; }

		/// <summary>Linked-server info, or the database addressed explicitly ([db].[schema]).</summary>
		public LinkedDatabaseInfo GetLinkedInfo()
		{
			if (LinkedInfo != null) return LinkedInfo;
			return new LinkedDatabaseInfo { ExplicitDatabaseName = DatabaseName };
		}

		public bool Equals(NormalizedDatabaseConnectionInfo other)
		{
			return !ReferenceEquals(other, null) && ServerConnectionString == other.ServerConnectionString && String.Equals(DatabaseName, other.DatabaseName, StringComparison.OrdinalIgnoreCase) && Equals(LinkedInfo, other.LinkedInfo);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as NormalizedDatabaseConnectionInfo);
		}

		public override int GetHashCode()
		{
			return (ServerConnectionString ?? "").GetHashCode() ^ (DatabaseName ?? "").ToLowerInvariant().GetHashCode();
		}

		public static bool operator ==(NormalizedDatabaseConnectionInfo a, NormalizedDatabaseConnectionInfo b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(NormalizedDatabaseConnectionInfo a, NormalizedDatabaseConnectionInfo b)
		{
			return !(a == b);
		}
	}
}
