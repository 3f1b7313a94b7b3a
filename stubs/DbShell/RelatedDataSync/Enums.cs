// Stand-in for DbShell's related-data-sync enums: where a target column's value comes from, special values, grouping and relive modes.
namespace DbShell.RelatedDataSync
{
	public enum TargetColumnValueType
	{
		/// <summary>The source column whose alias equals the target column name.</summary>
		Column,
		/// <summary>The source column named by Source (its alias).</summary>
		Source,
		/// <summary>A SQL expression over the source column aliases (written [alias]).</summary>
		Expresion,
		/// <summary>A constant, written as a quoted literal.</summary>
		Value,
		/// <summary>A text with $(variable) placeholders, replaced by the shell context and written as a literal.</summary>
		Template,
		/// <summary>One of TargetColumnSpecialValue.</summary>
		SpecialValue,
	}

	public enum TargetColumnSpecialValue
	{
		Null,
		CurrentDateTime,
		CurrentUtcDateTime,
		ImportDateTime,
		NewGuid,
	}

	public enum TargetGroupMode
	{
		/// <summary>Groups when the target takes only part of its sources' columns, so source rows can repeat.</summary>
		AutoDetect,
		Group,
		NoGroup,
	}

	public enum ReliveModeEnum
	{
		/// <summary>A row marked deleted that appears in the source again is unmarked.</summary>
		MarkRelive,
		/// <summary>A row marked deleted stays so; a new row is inserted.</summary>
		InsertNew,
	}
}
