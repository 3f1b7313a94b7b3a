/*
 * Chooses where a script runs: source, target, or current one.
 */
namespace TeldaVan.Core.DialogModels
{
	public enum RunScriptMode
	{
		Source,
		Target,
		Current
	}
}
