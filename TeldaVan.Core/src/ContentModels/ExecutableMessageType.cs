/*
 * Message categories: application, error, output, and a finish marker.
 */
namespace TeldaVan.Core.ContentModels
{
	public enum ExecutableMessageType
	{
		Application,
		Error,
		Output,
		Finish,
	}
}
