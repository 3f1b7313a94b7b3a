/*
 * Map layer origins: grid data, native, or project.
 */
namespace TeldaVan.Core.Maps
{
	public enum LayerType
	{
		Grid,
		Native,
		Project
	}
}
