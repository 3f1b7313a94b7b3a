// Stand-in for DbShell's expression-valued data source or target: a script attribute such as Source="${data}" that names a
// variable or expression, evaluated in the running context each time the data is used.
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core.Utility
{
	public class TabularDataExpression : ITabularDataSource, ITabularDataTarget
	{
		/// <summary>The expression inside ${...}, e.g. "data".</summary>
		public string Expression { get; set; }

		object Evaluate(IShellContext context)
		{
			return context.Evaluate(Expression);
		}

		public TableInfo GetRowFormat(IShellContext context)
		{
			var value = Evaluate(context);
			var source = value as ITabularDataSource;
			return source != null ? source.GetRowFormat(context) : ((ITabularDataTarget)value).GetRowFormat(context);
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			return ((ITabularDataSource)Evaluate(context)).CreateReader(context);
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			((ITabularDataTarget)Evaluate(context)).WriteRows(reader, context, cleanTarget, allowBulkCopy);
		}

		public override string ToString()
		{
			return "${" + Expression + "}";
		}
	}
}
