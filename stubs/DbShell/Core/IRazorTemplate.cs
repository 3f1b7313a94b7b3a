// Stand-in for DbShell's IRazorTemplate: what a Razor template knows of the object it is rendered for (name and rows).
using DbShell.Common;

namespace DbShell.Core
{
	public interface IRazorTemplate
	{
		string Name { get; set; }
		string Schema { get; set; }
		ITabularDataSource TabularData { get; set; }
	}
}
