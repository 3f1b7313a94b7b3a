// Stand-in for DbShell's related-data-sync target definitions: a target table, its columns, filters and references between targets.
using System.Collections.Generic;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.RelatedDataSync
{
	public class Target
	{
		public string TableName { get; set; }
		public string TableSchema { get; set; }
		/// <summary>Distinguishes two targets on one table; references name a target by alias, else by table name.</summary>
		public string Alias { get; set; }
		public TargetGroupMode GroupMode { get; set; }
		/// <summary>Alias of the source the other sources are left-joined to; null = full outer join of the sources.</summary>
		public string PrimarySource { get; set; }
		/// <summary>Provider string of the target database; null = the sync's connection.</summary>
		public string Connection { get; set; }
		public LinkedDatabaseInfo LinkedInfo { get; set; }
		public LifetimeHandlerBase LifetimeHandler { get; set; } = new LifetimeHandlerBase();
		public List<TargetColumn> Columns { get; set; } = new List<TargetColumn>();
		public List<AdditionalFilter> AdditionalFilters { get; set; } = new List<AdditionalFilter>();

		internal NameWithSchema FullName
		{
			get { return new NameWithSchema(TableSchema, TableName); }
		}

		/// <summary>The name references use for this target.</summary>
		internal string UniqueName
		{
			get { return Alias ?? FullName.ToString(); }
		}

		/// <summary>The name before ReplaceTargetSchemaByTemplate, still accepted in references.</summary>
		internal string OriginalUniqueName;

		internal string DisplayName
		{
			get { return OriginalUniqueName ?? UniqueName; }
		}

		public override string ToString()
		{
			return UniqueName;
		}
	}

	public class TargetColumn
	{
		public string Name { get; set; }
		public TargetColumnValueType ValueType { get; set; }
		public string Source { get; set; }
		public string Expression { get; set; }
		public string Value { get; set; }
		public string Template { get; set; }
		public TargetColumnSpecialValue SpecialValue { get; set; }
		public bool IsKey { get; set; }
		/// <summary>Limits the synchronized part of the target to the values present in the source.</summary>
		public bool IsRestriction { get; set; }
		public bool IsUpdateRestriction { get; set; }
		public bool IsDeleteRestriction { get; set; }
		public bool Insert { get; set; }
		public bool Update { get; set; }
		public bool Compare { get; set; }
		/// <summary>SQL function applied to both sides when comparing (e.g. LTRIM).</summary>
		public string CompareSelectorFunction { get; set; }
	}

	/// <summary>A filter on a source column (by alias) that limits the source rows of a target.</summary>
	public class AdditionalFilter
	{
		public string Column { get; set; }
		public string Filter { get; set; }
		public FilterParserTool.ExpressionType FilterType { get; set; }
	}

	/// <summary>Fills columns of the Source target from the Target target, found by the Target's key columns.</summary>
	public class TargetReference
	{
		public string Source { get; set; }
		public string Target { get; set; }
		public List<TargetReferenceColumn> Columns { get; set; } = new List<TargetReferenceColumn>();
		public bool IsKey { get; set; }
		public bool IsRestriction { get; set; }
		public bool Insert { get; set; } = true;
		public bool Update { get; set; } = true;
		public bool Compare { get; set; } = true;
	}

	public class TargetReferenceColumn
	{
		/// <summary>Column of the referencing (Source) target.</summary>
		public string BaseName { get; set; }
		/// <summary>Column of the referenced (Target) target.</summary>
		public string RefName { get; set; }
	}
}
