/*
 * Chooses whether the operation splits data or merges it.
 */
namespace TeldaVan.Core.LocalDb
{
	public enum SplitOrMergeMode
	{
		Split, Merge
	}
}
