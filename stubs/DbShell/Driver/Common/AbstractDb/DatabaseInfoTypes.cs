// Stand-in for DbShell's analysis results: server version, analyser errors and the change set of an incremental analysis.
using System;
using System.Collections.Generic;

namespace DbShell.Driver.Common.AbstractDb
{
	public class DatabaseServerVersion
	{
		/// <summary>Version text as the server reports it.</summary>
		public string VersionText;
		public Version Version;

		public override string ToString()
		{
			return VersionText ?? Version?.ToString();
		}
	}

	public class DatabaseAnalyserError
	{
		public string Message;
		public string Detail;
	}

	public enum DatabaseChangeAction
	{
		Added,
		Changed,
		Removed,
	}

	public class DatabaseChangeItem
	{
		public DatabaseChangeAction Action;
		/// <summary>Object kind, e.g. "table", "view", "procedure".</summary>
		public string ObjectType;
		public string Schema;
		public string Name;
		public string ObjectId;
	}

	public class DatabaseChangeSet
	{
		public List<DatabaseChangeItem> Items = new List<DatabaseChangeItem>();
	}
}
