/*
 * Status of one diff span: unchanged, replaced, deleted, or added.
 */
namespace TeldaVan.Core.TextDiff
{
	public enum DiffResultSpanStatus
	{
		NoChange,
		Replace,
		DeleteSource,
		AddDestination
	}
}
