/*
 * Computed column condition kinds: none, simple, complex, or join.
 */
namespace TeldaVan.Core.QueryDesign
{
	public enum QueryComputedColumnConditionType
	{
		None,
		Simple,
		Complex,
		Join
	}
}
