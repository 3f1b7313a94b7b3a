/*
 * File output targets; FixedFile is an alias sharing File's value.
 */
namespace TeldaVan.Core.Jobs
{
	public enum FileTargetOutputMethod
	{
		File,
		ShowInWizard,
		FixedFile = File
	}
}
