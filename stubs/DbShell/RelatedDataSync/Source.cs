// Stand-in for DbShell's related-data-sync sources and parameters: the tables or row sources the targets are filled from.
using System.Collections.Generic;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.RelatedDataSync
{
	/// <summary>
	/// A source of a sync. SQL reachable from the target connection is given by TableName/TableSchema (with LinkedInfo) or Query;
	/// otherwise DataSource is read (a table or view of the same server is referenced directly, other rows are embedded in the script).
	/// </summary>
	public class Source
	{
		/// <summary>The name targets use (Target.PrimarySource).</summary>
		public string Alias { get; set; }
		public string TableName { get; set; }
		public string TableSchema { get; set; }
		public LinkedDatabaseInfo LinkedInfo { get; set; }
		/// <summary>SQL SELECT giving the rows.</summary>
		public string Query { get; set; }
		public ITabularDataSource DataSource { get; set; }
		/// <summary>Copies the rows to a temporary table once, before the targets read them.</summary>
		public bool Materialize { get; set; }
		/// <summary>The columns offered to targets; empty = all columns of the source under their own names.</summary>
		public List<SourceColumn> Columns { get; set; } = new List<SourceColumn>();
	}

	public class SourceColumn
	{
		public string Name { get; set; }
		/// <summary>The name targets use; null = Name.</summary>
		public string Alias { get; set; }
		/// <summary>Filter expression limiting the source rows (filter-parser syntax).</summary>
		public string Filter { get; set; }
		public FilterParserTool.ExpressionType FilterType { get; set; }

		internal string AliasOrName
		{
			get { return string.IsNullOrEmpty(Alias) ? Name : Alias; }
		}
	}

	/// <summary>A parameter of the sync: a procedure argument, or a declared variable when the sync is run.</summary>
	public class Parameter
	{
		public string Name { get; set; }
		/// <summary>SQL type, e.g. int or nvarchar(100).</summary>
		public string DataType { get; set; }
		/// <summary>SQL expression used when no value is given.</summary>
		public string DefaultValue { get; set; }

		internal string VariableName
		{
			get { return Name.StartsWith("@") ? Name : "@" + Name; }
		}
	}

	/// <summary>The value of a parameter for one run, as a SQL expression (e.g. a quoted literal).</summary>
	public class ParameterValue
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
