/*
 * Condition operators for query design, covering equality, ranges, patterns, null checks, list
 * membership and text containment.
 */
namespace TeldaVan.Core.QueryDesign
{
	public enum OperatorType
	{
		Equal,
		NotEqual,
		Greater,
		GreaterOrEqual,
		Less,
		LessOrEqual,
		Like,
		NotLike,
		In,
		NotIn,
		IsNull,
		IsNotNull,
		Between,
		NotBetween,
		Constains,
		DoesNotContain,
		IsOneOf,
		IsNotOneOf,
		ContainsOneOf,
		DoesNotContainOneOf
	}
}
