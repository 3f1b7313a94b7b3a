/*
 * Replacement choices: none, the current value, or a template name.
 */
namespace TeldaVan.Core.RelatedDataSync
{
	public enum RdsReplacementMode
	{
		None, CurrentValue, TemplateName
	}
}
