// Stand-in for DbShell's FilterParser: the filter parser as the UI names it (same expression types and parsing as FilterParserTool).
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.FilterParser
{
	/// <summary>How the lines of a filter edited as a value list become a filter; same members as Utility.FilterLineTransformation.</summary>
	public enum FilterLineTransformation
	{
		Custom,
		Equals,
		NotEquals,
		Contains,
		NotContains,
		BeginsWith,
		EndsWith,
		NotEmpty,
	}

	public class FilterParser : FilterParserTool
	{
		protected FilterParser()
		{
		}

		public static string GetTrasformExpression(FilterLineTransformation op, string text)
		{
			return FilterParserTool.GetTrasformExpression((DbShell.Driver.Common.Utility.FilterLineTransformation)op, text);
		}

		public static new FilterLineTransformation GetExpressionTransformation(string expression)
		{
			return (FilterLineTransformation)FilterParserTool.GetExpressionTransformation(expression);
		}
	}
}
