/*
 * How a popup menu command treats several selected objects.
 */
namespace TeldaVan.Core.Interfaces
{
	public enum MultipleMode
	{
		NativeMulti,
		Sequencable,
		SingleOnly
	}
}
