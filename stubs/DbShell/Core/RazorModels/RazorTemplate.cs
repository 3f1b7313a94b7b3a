// Stand-in for DbShell's RazorTemplate<TModel>: base class of the script's Razor templates (rendered by RazorLight), with the object's data.
using System.Threading.Tasks;
using DbShell.Common;
using RazorLight;

namespace DbShell.Core.RazorModels
{
	public class RazorTemplate<TModel> : TemplatePage<TModel>, IRazorTemplate
	{
		public string Name { get; set; }
		public string Schema { get; set; }
		public ITabularDataSource TabularData { get; set; }

		/// <summary>Overridden by the class that RazorLight generates from the template text.</summary>
		public override Task ExecuteAsync()
		{
			return Task.CompletedTask;
		}
	}
}
